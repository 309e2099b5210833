namespace RTSPTools.Onvif;

/// <summary>
/// One region of a camera's region-based motion detection: a name, a
/// sensitivity and the points of its polygon.
/// </summary>
public sealed class MotionRegion
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Default sensitivity is 0.8, on a scale the code does not bound.
    /// </summary>
    public double Sensitivity { get; set; } = 0.8;
    public List<(double X, double Y)> Points { get; set; } = new();
}

/// <summary>
/// A camera's motion regions, with the limits it sets on how many regions there
/// may be and how many points each may have.
/// </summary>
public sealed class MotionRegionSet
{
    public List<MotionRegion> Regions { get; set; } = new();
    /// <summary>
    /// Defaults allow one region of 3 to 8 points until the camera's own limits are read.
    /// </summary>
    public int MaxRegions { get; init; } = 1;
    public int MinPoints { get; init; } = 3;
    public int MaxPoints { get; init; } = 8;
    public string ConfigurationToken { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
}
