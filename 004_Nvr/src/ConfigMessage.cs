/*
 * Positional record carrying cameras, users, recordings path and segment length; the trailing
 * members are optional and default to null or false.
 */
namespace Nvr;

public sealed record ConfigMessage(
    string Type,
    string Nvr,
    bool IsAdmin,
    List<CameraSettings> Cameras,
    List<UserSettings> Users,
    string RecordingsPath,
    int SegmentMinutes,
    List<RecordingSchedule>? Schedules = null,
    bool? KeepSlowSubstreams = null,
    string? NvrVersion = null,
    bool CanUpdate = false);
