namespace RTSP;

/// <summary>
/// Media for one registration: a whole video access unit (NAL units with Annex-B start codes, or
/// one MPEG-4 frame), or the audio frames of one RTP packet.
/// </summary>
public class SimpleDataEventArgs : EventArgs
{
    public SimpleDataEventArgs(IReadOnlyList<ReadOnlyMemory<byte>> data, DateTime timeStamp, uint rtpTimestamp, int baseClock, int payloadType)
    {
        Data = data;
        TimeStamp = timeStamp;
        RtpTimestamp = rtpTimestamp;
        BaseClock = baseClock;
        PayloadType = payloadType;
    }

    public IReadOnlyList<ReadOnlyMemory<byte>> Data { get; }
    /// <summary>When it arrived (UTC).</summary>
    public DateTime TimeStamp { get; }
    public uint RtpTimestamp { get; }
    /// <summary>The RTP clock rate of the stream.</summary>
    public int BaseClock { get; }
    public int PayloadType { get; }
}
