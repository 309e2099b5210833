namespace RTSPTools;

/// <summary>
/// Geometry and configuration of a video track, needed before any frame can be
/// decoded: QuickTime and MP4 will not render a track without its width and height.
/// </summary>
public sealed class VideoStreamInfo
{
    /// <summary>
    /// Display width in pixels after cropping, not the coded width.
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>ISO BMFF sample entry type: <c>avc1</c>, <c>hvc1</c> or <c>mp4v</c>.</summary>
    public required string SampleEntryType { get; init; }

    /// <summary>
    /// The <c>avcC</c>, <c>hvcC</c> or <c>esds</c> payload, ready to embed as a box.
    /// </summary>
    public required byte[] ConfigurationRecord { get; init; }

    /// <summary>
    /// Short form for logs, for example "avc1 1920x1080".
    /// </summary>
    public override string ToString() => $"{SampleEntryType} {Width}x{Height}";
}
