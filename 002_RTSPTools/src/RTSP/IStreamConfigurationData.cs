namespace RTSP;

/// <summary>What a stream's description says about how to decode it.</summary>
public interface IStreamConfigurationData
{
}
