namespace Nvr;

/// <summary>A camera's own retention, used in place of the NVR's when Override is set. 0 days keeps
/// recordings until room is needed.</summary>
public sealed class CameraRetention
{
    public bool Override { get; set; }
    public int DeleteScheduledAfterDays { get; set; }
    public int DeleteAllAfterDays { get; set; }
}
