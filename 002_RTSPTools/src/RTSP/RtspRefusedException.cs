using RTSPTools;

namespace RTSP;

/// <summary>The camera answered a request with a refusal; carries how the session should take it.</summary>
internal sealed class RtspRefusedException : Exception
{
    public RtspRefusedException(DisconnectReason reason, string message, bool retryable) : base(message)
    {
        Reason = reason;
        Retryable = retryable;
    }

    public DisconnectReason Reason { get; }
    public bool Retryable { get; }
}
