namespace RTSP;

/// <summary>The SPS and PPS an H.264 stream's description carries (sprop-parameter-sets).</summary>
public sealed class H264StreamConfigurationData : IStreamConfigurationData
{
    public List<byte[]> OutOfBandNal { get; init; } = new();
}
