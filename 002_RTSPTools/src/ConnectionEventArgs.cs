/*
 * Event data for a connection change: a reason, a message that is never null, the retry decision
 * passed in and an optional exception, plus two flags computed from the reason alone.
 */
namespace RTSPTools;

/// <summary>
/// 接続状態の変化 (接続・切断) を通知するイベント引数。
/// </summary>
public sealed class ConnectionEventArgs : EventArgs
{
    public ConnectionEventArgs(DisconnectReason reason, string message, bool isRetryable = false, Exception exception = null)
    {
        Reason = reason;
        Message = message ?? string.Empty;
        // WillRetry holds the value passed in, while IsRetryable below is computed only from
        // Reason, so the two can differ.
        WillRetry = isRetryable;
        Exception = exception;
    }

    public DisconnectReason Reason { get; }

    public string Message { get; }

    /// <summary>この後に再接続を試みるか。</summary>
    public bool WillRetry { get; }

    public Exception Exception { get; }

    /// <summary>正常な接続や呼び出し側による停止ではないか。</summary>
    public bool IsFailure
    {
        get
        {
            return Reason is not (DisconnectReason.None or DisconnectReason.StoppedByCaller);
        }
    }

    /// <summary>再接続で回復し得る理由か。</summary>
    public bool IsRetryable
    {
        get
        {
            // Every reason other than these four, None included, reads as retryable.
            return Reason is not (DisconnectReason.AuthenticationFailed
                or DisconnectReason.NotFound
                or DisconnectReason.NoSupportedMedia
                or DisconnectReason.StoppedByCaller);
        }
    }

    public static ConnectionEventArgs Connected(string message = "Connected")
    {
        // Reason None makes IsFailure false and makes ToString print only the message.
        return new ConnectionEventArgs(DisconnectReason.None, message, false, null);
    }

    public override string ToString()
    {
        if (Reason != DisconnectReason.None)
            return $"{Reason}: {Message}";

        return Message;
    }
}
