namespace Nvr;

/// <summary>
/// A camera as the administration window reads and saves it. The password is write-only: it is
/// never sent out, and a save with none keeps the one already stored.
/// </summary>
public sealed class CameraSettings
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Address { get; set; } = "";
    public int OnvifPort { get; set; } = 80;
    public int RtspPort { get; set; } = 554;
    public string ScheduleId { get; set; } = "always";
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    public List<ProfileSettings> Profiles { get; set; } = new();
    public CameraRetention? Retention { get; set; }
    public MotionSettings Motion { get; set; } = new();
    public List<AlarmRule> Alarms { get; set; } = new();
    public bool RecordAudio { get; set; }
}
