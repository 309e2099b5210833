namespace RTSP;

/// <summary>The VPS, SPS and PPS an H.265 stream's description carries (sprop-vps/sps/pps).</summary>
public sealed class H265StreamConfigurationData : IStreamConfigurationData
{
    public List<byte[]> OutOfBandNal { get; init; } = new();
}
