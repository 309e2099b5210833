using System.Net.Sockets;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using RTSPTools.Onvif;

namespace Nvr;

/// <summary>
/// Live state for one camera: its profile streams, its reachability, the ONVIF event
/// listener for its motion, and its share of moving it.
/// </summary>
public sealed class Camera
{
    /// <summary>
    /// How long after the last video arrives a recording stream is still not reported as down.
    /// </summary>
    static readonly TimeSpan StreamDownGrace = TimeSpan.FromSeconds(8);

    internal long MotionEventId;
    internal long MotionOffSinceTicks;

    internal OnvifEventListener? MotionListener;
    internal long WatchEventsUntilTicks;

    /// <summary>This camera's share of moving it, created on first use.</summary>
    internal CameraPtz? Ptz;

    /// <summary>Whether motion is reported by the camera itself or computed here.</summary>
    internal volatile bool UsesCameraMotion;

    /// <summary>The motion analysis done here, for a camera whose motion is not its own.</summary>
    internal NvrMotionAnalyzer NvrMotion = null!;

    internal readonly object MotionSync = new();
    internal readonly CameraAlarms Alarms = new();

    // ---------------- settings changed while running ----------------

    /// <summary>Whether any stream has settings the camera has not answered about. Read by the poll loop on its next pass.</summary>
    internal volatile bool ProfileCheckWanted;

    /// <summary>What a profile's notify is on to say has changed, or null when nothing has. Set once per wake, and taken once by the poll that asks the camera.</summary>
    internal string? PendingProfileChange;

    internal DateTime NextProfileCheckUtc = DateTime.MaxValue;
    internal DateTime LastProfileCheckUtc = DateTime.MinValue;

    // ---------------- camera motion ----------------

    volatile bool _cameraMotion;

    /// <summary>What the camera is last known to have said about motion.</summary>
    public bool MotionActive => _cameraMotion;

    /// <summary>Records what the camera says about motion. Returns whether that is a change.</summary>
    internal bool SetCameraMotion(bool on)
    {
        // Only a change returns true, so a camera repeating the same state is not reported again.
        if (_cameraMotion == on)
            return false;
        _cameraMotion = on;
        return true;
    }

    internal CancellationTokenSource Stop { get; } = new();
    public string Id => Config.Id;
    /// <summary>
    /// A blank name falls back to the id, so status lines always name the camera.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Config.Name) ? Config.Id : Config.Name;

    // ---------------- video ----------------

    readonly object _sync = new();
    List<ProfileStream> _profiles = [];

    public IReadOnlyList<ProfileStream> Profiles
    {
        // The whole list is replaced, never changed in place, so the list handed out stays as it
        // was while the caller walks it.
        get { lock (_sync) return _profiles; }
    }

    public ProfileStream? MainProfile => Profiles.FirstOrDefault(p => p.IsMain);

    /// <summary>Whether any stream is connected, or the camera was recently found reachable.</summary>
    public bool Online => Profiles.Any(p => p.Connected) || DateTime.UtcNow.Ticks < Volatile.Read(ref _reachableUntilTicks);

    public bool Recording => Profiles.Any(p => p.IsRecording);

    /// <summary>
    /// The first recording stream that should be delivering video and is not, as one line, or null
    /// when they all are.
    /// </summary>
    public string? StreamDown
    {
        get
        {
            var now = DateTime.UtcNow;
            foreach (var p in Profiles)
            {
                if (!p.Records)
                    continue;

                // The reason goes with the stream's name, because "disconnected" and "connected but
                // nothing is arriving" send an operator in different directions.
                var gap = now - p.LastVideoUtc;
                // Time since the last video, not the connection flag, decides, so a stream
                // connected but silent is also reported after 8 s.
                if (gap < StreamDownGrace)
                    continue;

                // A disconnected stream with no reported problem is shown as still connecting.
                string why = p.Connected ? "connected, but no video is arriving" : p.Problem ?? "connecting";
                return $"{p.Name}: {why} (no video for {Ago(gap)})";
            }
            return null;
        }
    }

    /// <summary>
    /// 75 seconds reads "1 min", 90 minutes "1 h 30 min", 50 hours "2 d 2 h".
    /// </summary>
    static string Ago(TimeSpan t) =>
        t.TotalMinutes < 1 ? $"{t.TotalSeconds:0} s"
        : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min"
        : t.TotalDays < 1 ? $"{(int)t.TotalHours} h {t.Minutes} min"
        : $"{(int)t.TotalDays} d {t.Hours} h";

    /// <summary>The camera's current status text.</summary>
    public string Status { get; internal set; } = "Starting";

    /// <summary>The schedule mode this camera is recording under now, '-' when none is active.</summary>
    public char ScheduleModeNow { get; internal set; } = '-';
    public string? MotionListenerState => MotionListener?.State;

    /// <summary>Until when the last reported event is still held open.</summary>
    public DateTime EventActiveUntilUtc => new(Volatile.Read(ref _eventUntilTicks), DateTimeKind.Utc);

    /// <summary>
    /// Records that an event was reported, holding it open for <paramref name="holdFor"/> from now.
    /// Never shortens a window already open further.
    /// </summary>
    public void ReportEvent(TimeSpan holdFor)
    {
        // The later of the two ends wins.
        long asked = (DateTime.UtcNow + holdFor).Ticks, was;
        // Retried until no other caller changed the end in between; a later end already stored
        // makes this return without writing.
        do
        {
            was = Volatile.Read(ref _eventUntilTicks);
            if (was >= asked) return;
        }
        while (Interlocked.CompareExchange(ref _eventUntilTicks, asked, was) != was);
    }
    long _eventUntilTicks;

    long _reachableUntilTicks;              // 0 when offline

    internal void MarkReachable(bool reachable, TimeSpan validFor) =>
        Volatile.Write(ref _reachableUntilTicks, reachable ? (DateTime.UtcNow + validFor).Ticks : 0);

    public Camera(CameraConfig config) => Config = config;

    public CameraConfig Config { get; }

    /// <summary>
    /// The profile of that name, ignoring case, or the main profile when no name is given.
    /// </summary>
    public ProfileStream? FindProfile(string? name) =>
        string.IsNullOrEmpty(name)
            ? MainProfile
            : Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    internal void SetProfiles(List<ProfileStream> profiles)
    {
        lock (_sync)
            _profiles = profiles;
    }
}
