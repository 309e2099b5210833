namespace Nvr;

/// <summary>Where a camera's motion comes from, and how much is recorded around it.</summary>
public sealed class MotionSettings
{
    /// <summary>One of <see cref="MotionSources"/>.</summary>
    public string Source { get; set; } = MotionSources.Camera;
    public int PreMotionSeconds { get; set; } = 5;
    public int PostMotionSeconds { get; set; } = 10;

    // For motion detected on the NVR ("server"):
    /// <summary>1 (only large changes) to 100.</summary>
    public int Sensitivity { get; set; } = 50;
    /// <summary>How much of the watched area must change to count as motion.</summary>
    public double MinimumAreaPercent { get; set; } = 2;
    public int Columns { get; set; } = 22;
    public int Rows { get; set; } = 15;
    /// <summary>The watched cells, row by row; null watches the whole picture.</summary>
    public bool[]? Cells { get; set; }
}
