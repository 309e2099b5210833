namespace Nvr;

/// <summary>Probe camera RTSP URLs.</summary>
public sealed record ProbeCameraRequest(
    string Type,
    string CameraId,
    string Address,
    int OnvifPort,
    string Username,
    string Password);

/// <summary>Save (add/update) a camera.</summary>
public sealed record SaveCameraRequest(
    string Type,
    CameraSettings Camera);

/// <summary>Delete a camera by ID.</summary>
public sealed record DeleteCameraRequest(
    string Type,
    string Id);

/// <summary>Save (add/update) a user.</summary>
public sealed record SaveUserRequest(
    string Type,
    UserSettings User);

/// <summary>Delete a user.</summary>
public sealed record DeleteUserRequest(
    string Type,
    string Name);

/// <summary>Decrypt and return a camera password.</summary>
public sealed record GetCameraPasswordRequest(
    string Type,
    string CameraId);

/// <summary>Response containing a decrypted password.</summary>
public sealed record CameraPasswordMessage(
    string Type,
    string CameraId,
    string Password);

/// <summary>Save (add/update) a recording schedule with its camera assignments.</summary>
public sealed record SaveScheduleRequest(
    string Type,
    RecordingSchedule Schedule,
    List<string> CameraIds);

/// <summary>Delete a recording schedule by ID.</summary>
public sealed record DeleteScheduleRequest(
    string Type,
    string Id);
