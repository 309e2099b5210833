namespace RTSPTools;

/// <summary>Describes a stream that the caller feeds into a session instead of a camera.</summary>
public sealed class ManualStreamOptions
{
    public string Name { get; init; } = "";
    public RecordingCodec Codec { get; init; } = RecordingCodec.H264;
    /// <summary>Frames a second, for the timestamps given to access units submitted without one.</summary>
    public double NominalFrameRate { get; init; } = 25;
    /// <summary>Parameter sets known before the stream starts; null relies on in-band ones.</summary>
    public IReadOnlyList<byte[]> ParameterSets { get; init; }
}
