using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nvr;

/// <summary>A pan/tilt/zoom request for one camera. <c>Action</c> names what to do; <c>Pan</c>,
/// <c>Tilt</c> and <c>Zoom</c> carry the move, <c>Preset</c> and <c>Name</c> address a preset.</summary>
public sealed record PtzRequest(
    [property: JsonPropertyName("type")]   string Type,
    [property: JsonPropertyName("camera")] string Camera,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("pan")]    double Pan    = 0,
    [property: JsonPropertyName("tilt")]   double Tilt   = 0,
    [property: JsonPropertyName("zoom")]   double Zoom   = 0,
    [property: JsonPropertyName("preset")] string? Preset = null,
    [property: JsonPropertyName("name")]   string? Name   = null);

/// <summary>A PTZ outcome/status message. <c>HeldBy</c> optionally names who holds
/// control of this camera.</summary>
public sealed record PtzMessage(
    [property: JsonPropertyName("type")]   string Type,
    [property: JsonPropertyName("camera")] string Camera,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("heldBy")] string? HeldBy = null);

/// <summary>One preset entry: <c>Token</c> is the preset's handle, <c>Name</c> is what
/// people see.</summary>
public sealed record PtzPresetInfo(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("name")]  string Name);

/// <summary>The preset list for one camera. <c>CanEdit</c> says whether the presets may be
/// changed.</summary>
/// <param name="MaxPresets">The camera's preset cap.</param>
public sealed record PtzPresetsMessage(
    [property: JsonPropertyName("type")]   string Type,
    [property: JsonPropertyName("camera")] string Camera,
    [property: JsonPropertyName("presets")] IReadOnlyList<PtzPresetInfo> Presets,
    [property: JsonPropertyName("canEdit")] bool CanEdit,
    [property: JsonPropertyName("maxPresets")] int MaxPresets);

/// <summary>A camera's PTZ capabilities + whether control is allowed right now
/// (<c>CanControl</c>).</summary>
public sealed record PtzInfo(
    [property: JsonPropertyName("panTilt")]    bool PanTilt,
    [property: JsonPropertyName("zoom")]       bool Zoom,
    [property: JsonPropertyName("home")]       bool Home,
    [property: JsonPropertyName("presets")]    bool Presets,
    [property: JsonPropertyName("canControl")] bool CanControl);
