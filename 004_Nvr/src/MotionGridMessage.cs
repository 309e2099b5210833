namespace Nvr;

/// <summary>
/// Optional parameters default, so a message that omits Kind, Regions or the limits still
/// deserializes as a plain grid with no region limits.
/// </summary>
public sealed record MotionGridMessage(
    string Type,
    string CameraId,
    bool Supported,
    string? Problem,
    int Columns,
    int Rows,
    int Sensitivity,
    int MinCount,
    int AlarmOnDelayMs,
    int AlarmOffDelayMs,
    string Cells,
    string Manufacturer,
    string Model,
    string? Snapshot,
    // The shape the camera draws: "cells" set/clear a fixed Columns x Rows
    // grid.  A message that does not say otherwise carries "cells".
    string Kind = MotionGridKinds.Cells,
    List<MotionRegionInfo>? Regions = null,
    int MaxRegions = 0,
    int MinPoints = 0,
    int MaxPoints = 0,
    string? Note = null,
    bool OnNvr = false
);
