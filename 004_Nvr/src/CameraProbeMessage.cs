namespace Nvr;

/// <summary>The reply to probeCamera: what the camera says it offers over ONVIF.</summary>
/// <param name="Profiles">Its media profiles, each with its stream address, ready to save with the camera.</param>
/// <param name="Note">What could not be asked, or null.</param>
public sealed record CameraProbeMessage(string Type, string CameraId, string Manufacturer, string Model,
    List<ProfileSettings> Profiles, PtzInfo? Ptz, SpeakerInfo? Speaker, string? Note);
