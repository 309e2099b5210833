namespace Nvr;

/// <summary>One stream of a camera; the first in a camera's list is its main profile.</summary>
public sealed class ProfileSettings
{
    public string Name { get; set; } = "";
    /// <summary>The RTSP path (or whole URL) of the stream.</summary>
    public string? Uri { get; set; }
    public string Encoding { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int FrameRate { get; set; }
    public string? AudioCodec { get; set; }
    /// <summary>Whether this stream is written to disk.</summary>
    public bool Record { get; set; }
    /// <summary>Whether viewers may watch this stream live.</summary>
    public bool Live { get; set; } = true;
}
