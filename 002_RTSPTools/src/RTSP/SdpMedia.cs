namespace RTSP;

/// <summary>One media section of a session description, with its first payload type.</summary>
internal sealed class SdpMedia
{
    /// <summary>"video", "audio", ...</summary>
    public string Kind { get; init; } = "";
    public int PayloadType { get; set; } = -1;
    /// <summary>The encoding name in upper case, as the rtpmap (or the static payload type) gives it.</summary>
    public string Encoding { get; set; } = "";
    public int ClockRate { get; set; }
    public int Channels { get; set; } = 1;
    public string Control { get; set; } = "";
    /// <summary>The fmtp parameters of the payload type.</summary>
    public Dictionary<string, string> Format { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The name payloads are registered under: AAC for MPEG4-GENERIC, otherwise the encoding.</summary>
    public string Name => Encoding == "MPEG4-GENERIC" ? "AAC" : Encoding;

    /// <summary>The media sections of an SDP, and the session-level control attribute.</summary>
    public static List<SdpMedia> Parse(string sdp, out string sessionControl)
    {
        sessionControl = "";
        var sections = new List<SdpMedia>();
        SdpMedia current = null;
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                var fields = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                current = new SdpMedia { Kind = fields.Length > 0 ? fields[0] : "" };
                if (fields.Length > 3 && int.TryParse(fields[3], out var pt))
                {
                    current.PayloadType = pt;
                    // The static payload types a camera may use without an rtpmap.
                    (current.Encoding, current.ClockRate) = pt switch
                    {
                        0 => ("PCMU", 8000),
                        8 => ("PCMA", 8000),
                        26 => ("JPEG", 90000),
                        _ => ("", 0)
                    };
                }
                sections.Add(current);
            }
            else if (line.StartsWith("a=control:", StringComparison.Ordinal))
            {
                if (current == null) sessionControl = line[10..].Trim();
                else current.Control = line[10..].Trim();
            }
            else if (current != null && line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
            {
                // a=rtpmap:96 H264/90000, a=rtpmap:97 MPEG4-GENERIC/16000/2
                var parts = line[9..].Split(' ', 2, StringSplitOptions.TrimEntries);
                if (parts.Length < 2 || !int.TryParse(parts[0], out var pt) || pt != current.PayloadType) continue;
                var map = parts[1].Split('/');
                current.Encoding = map[0].ToUpperInvariant();
                current.ClockRate = map.Length > 1 && int.TryParse(map[1], out var rate) ? rate : 0;
                current.Channels = map.Length > 2 && int.TryParse(map[2], out var channels) ? channels : 1;
            }
            else if (current != null && line.StartsWith("a=fmtp:", StringComparison.Ordinal))
            {
                var parts = line[7..].Split(' ', 2, StringSplitOptions.TrimEntries);
                if (parts.Length < 2 || !int.TryParse(parts[0], out var pt) || pt != current.PayloadType) continue;
                foreach (var item in parts[1].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    // Base64 values end in '=', so only the first one separates name and value.
                    var eq = item.IndexOf('=');
                    if (eq > 0) current.Format[item[..eq].Trim()] = item[(eq + 1)..].Trim();
                }
            }
        }
        return sections;
    }

    /// <summary>The configuration the stream's description carries, for NewVideoStream or NewAudioStream.</summary>
    public IStreamConfigurationData Configuration()
    {
        List<byte[]> Sets(params string[] names) => names
            .SelectMany(n => Format.TryGetValue(n, out var v) ? v.Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>())
            .Select(Decode).Where(b => b is { Length: > 0 }).ToList();
        return Name switch
        {
            "H264" => new H264StreamConfigurationData { OutOfBandNal = Sets("sprop-parameter-sets") },
            "H265" => new H265StreamConfigurationData { OutOfBandNal = Sets("sprop-vps", "sprop-sps", "sprop-pps") },
            "AAC" => Format.TryGetValue("config", out var hex) ? AacStreamConfigurationData.FromHex(hex) : null,
            _ => null
        };
    }

    private static byte[] Decode(string base64)
    {
        try { return Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { return null; }
    }
}
