using System;
using System.Collections.Generic;
using System.Linq;

namespace Nvr;

// ---- Server -> client messages ------------------------------------------

public sealed record CameraListMessage(
    string Type, int Version, string Nvr, string User,
    IReadOnlyList<CameraInfo> Cameras,
    bool PasswordChangeRequired = false,
    string? Role = null,
    string? SessionToken = null,
    string? ListStamp = null,
    bool Unchanged = false);

// One camera: its id and name, whether it is online and recording, its
// profiles, and the optional PTZ, event, continuous, audio and speaker details.
public sealed record CameraInfo(string Id, string Name, bool Online, bool Recording,
    IReadOnlyList<ProfileInfo> Profiles, PtzInfo? Ptz = null, bool NoEvents = false,
    bool Continuous = false, bool Audio = false, SpeakerInfo? Speaker = null);

// The camera's audio outputs, whether it has an ONVIF back channel, the
// back channel's codec list, and whether talk-down is possible.
public sealed record SpeakerInfo(int Outputs, bool BackChannel, string? Codecs, bool CanTalk)
{
    // One-line account of this speaker, e.g.
    // "1 audio output, talk-down over the ONVIF back channel (G.711 A-law at
    // 8 kHz)" or "2 audio outputs, no ONVIF back channel (talk-down needs
    // one)".
    public string Describe() =>
        $"{Outputs} audio output{(Outputs == 1 ? "" : "s")}" +
        (BackChannel
            ? $", talk-down over the ONVIF back channel ({CodecSummary()})"
            : ", no ONVIF back channel (talk-down needs one)");

    // The back-channel codecs grouped by display name in first-seen order
    // (A-law, mu-law, AAC, any G.726 variant, anything else verbatim),
    // followed by the distinct sample rates as one rate or a span:
    // "G.711 mu-law, G.726 at 8 kHz".
    public string CodecSummary()
    {
        List<(string Name, List<int> Rates)> groups = new();
        // Blank entries are dropped. A list with no entries, or none at all, yields an empty string.
        foreach (var codec in (Codecs ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = codec.Split('/');
            string name = parts[0].ToUpperInvariant() switch
            {
                "PCMA" => "G.711 A-law",
                "PCMU" => "G.711 mu-law",
                "MPEG4-GENERIC" => "AAC",
                var n when n.StartsWith("G726") => "G.726",
                _ => parts[0],
            };
            // A missing or non-numeric rate counts as 0. The codec still gets its group but adds
            // no rate.
            int rate = parts.Length > 1 && int.TryParse(parts[1], out int r) ? r : 0;
            // Groups are matched by display name. Unknown names keep their own casing, so "opus"
            // and "OPUS" form separate groups.
            int i = groups.FindIndex(x => x.Name == name);
            if (i < 0) groups.Add((name, new List<int>()));
            // A group added just now is the last one in the list, so its index is Count - 1.
            if (rate > 0) groups[(i < 0 ? groups.Count - 1 : i)].Rates.Add(rate);
        }
        // Rates are pooled across all codecs, so the summary gives one span for the whole list.
        // For example, "PCMU/8000, PCMA/16000" becomes "G.711 mu-law, G.711 A-law at 8-16 kHz".
        var rates = groups.SelectMany(x => x.Rates).Distinct().OrderBy(x => x).ToList();
        string codecs = string.Join(", ", groups.Select(x => x.Name));
        // The "0.#" format prints 44100 as "44.1" and 8000 as "8".
        return rates.Count switch
        {
            0 => codecs,
            1 => $"{codecs} at {rates[0] / 1000.0:0.#} kHz",
            _ => $"{codecs} at {rates[0] / 1000.0:0.#}-{rates[^1] / 1000.0:0.#} kHz",
        };
    }
}
