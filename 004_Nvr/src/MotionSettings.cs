namespace Nvr;

/// <summary>Where a camera's motion comes from, and how much is recorded around it.</summary>
public sealed class MotionSettings
{
    /// <summary>One of <see cref="MotionSources"/>.</summary>
    public string Source { get; set; } = MotionSources.Camera;
    public int PreMotionSeconds { get; set; } = 5;
    public int PostMotionSeconds { get; set; } = 10;
}
