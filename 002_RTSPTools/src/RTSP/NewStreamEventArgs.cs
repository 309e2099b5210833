namespace RTSP;

/// <summary>A stream the client is about to play: its registered encoding name and its configuration.</summary>
public class NewStreamEventArgs : EventArgs
{
    public NewStreamEventArgs(string streamType, IStreamConfigurationData streamConfigurationData)
    {
        StreamType = streamType;
        StreamConfigurationData = streamConfigurationData;
    }

    public string StreamType { get; }
    public IStreamConfigurationData StreamConfigurationData { get; }
}
