namespace RTSPTools;

/// <summary>The video codecs a stream can be recorded and relayed in. The name goes on the wire.</summary>
public enum RecordingCodec
{
    H264,
    H265,
    Mpeg4
}
