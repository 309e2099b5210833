namespace RTSPTools;

/// <summary>A point an access unit passes on its way through a session.</summary>
public enum TraceStage
{
    Arrived
}

/// <summary>
/// An optional probe on a session's frame path: each access unit is handed to the callback at each
/// stage it passes. The callback runs on the RTSP thread, so it must be quick.
/// </summary>
public sealed class PipelineTrace
{
    private readonly Action<TraceStage, uint, int, bool> _onMark;

    public PipelineTrace(Action<TraceStage, uint, int, bool> onMark) => _onMark = onMark;

    public bool Enabled { get; set; } = true;

    public void Mark(TraceStage stage, uint rtpTimestamp, int bytes, bool isKeyFrame)
        => _onMark(stage, rtpTimestamp, bytes, isKeyFrame);
}
