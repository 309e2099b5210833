namespace Nvr;

/// <summary>
/// Asks the server to probe a camera's stream URI at the given address and
/// RTSP port, using the supplied credentials.
/// </summary>
public sealed record TestProfileRequest(
    string Type,
    string CameraId,
    string Address,
    int RtspPort,
    string Username,
    string Password,
    string Uri);
