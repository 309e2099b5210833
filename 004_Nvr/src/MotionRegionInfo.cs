namespace Nvr;

/// <summary>
/// A motion zone with its own sensitivity and the points of its shape.
/// </summary>
public sealed record MotionRegionInfo(string? Name, double Sensitivity, List<double> Points);
