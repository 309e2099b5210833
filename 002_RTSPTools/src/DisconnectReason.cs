namespace RTSPTools;

/// <summary>Why a session is not (or no longer) receiving video; None means connected.</summary>
public enum DisconnectReason
{
    None,
    StoppedByCaller,
    AuthenticationFailed,
    NotFound,
    NoSupportedMedia,
    PlayRefused,
    ConnectFailed,
    SourceLost,
    Stalled
}
