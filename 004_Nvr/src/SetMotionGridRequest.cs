/*
 * Carries a camera's motion grid settings in one record; Cells may be null and Regions defaults to
 * null.
 */
namespace Nvr;

public sealed record SetMotionGridRequest(
    string Type,
    string CameraId,
    int Columns,
    int Rows,
    int Sensitivity,
    int MinCount,
    int AlarmOnDelayMs,
    int AlarmOffDelayMs,
    string? Cells,
    List<MotionRegionInfo>? Regions = null);
