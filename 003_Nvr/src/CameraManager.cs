using Microsoft.Extensions.Logging;
using RTSPTools.Onvif;

namespace Nvr;

/// <summary>
/// Owns the running cameras: makes a <see cref="Camera"/> and its <see cref="ProfileStream"/>s for
/// each configured camera the licence allows, keeps the recorded streams connected, and once a
/// second works out each camera's schedule slot and has every stream record, rotate or stop by it.
/// Events - the camera's own (ONVIF), motion found here, alarm rules - hold a camera's event window
/// open, which is what recording on events follows.
/// </summary>
public sealed class CameraManager : IDisposable
{
    /// <summary>Under the 3 s that an event is held open per pass (CameraAlarms relies on ticks more often than that).</summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);
    /// <summary>How long a camera found reachable counts as online while no stream of it is connected.</summary>
    private static readonly TimeSpan ReachableFor = TimeSpan.FromSeconds(60);
    /// <summary>How long one report of motion holds the event open; ongoing motion renews it every pass.</summary>
    private static readonly TimeSpan EventHold = TimeSpan.FromSeconds(3);

    private readonly NvrConfig _config;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _log;
    private readonly object _reconcileLock = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly AutoResetEvent _wake = new(false);
    private List<Camera> _cameras = [];
    /// <summary>When each camera with nothing connected may be probed again (poll thread only).</summary>
    private readonly Dictionary<Camera, DateTime> _nextProbeUtc = [];
    private Thread? _poll;

    public CameraManager(NvrConfig config, ILoggerFactory loggers)
    {
        _config = config;
        _loggers = loggers;
        _log = loggers.CreateLogger<CameraManager>();
    }

    public NvrJournal? Journal { get; set; }
    public StorageKeeper? Storage { get; set; }
    public EmailSender? Email { get; set; }
    public NvrLicensing? Licensing { get; set; }

    /// <summary>The running cameras, in the configuration's order. The list is replaced, never changed.</summary>
    public IReadOnlyList<Camera> Cameras => Volatile.Read(ref _cameras);

    /// <summary>The camera with this id (any case), or null.</summary>
    public Camera? Find(string? id)
        => id is null ? null : Cameras.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>A message as one line: its first line, trimmed.</summary>
    public static string OneLine(string text) => (text ?? "").Trim().Split('\n')[0].Trim();

    public void Start()
    {
        // A licence installed or removed changes how many cameras may run.
        if (Licensing is not null) Licensing.Changed += Reconcile;
        Reconcile();
        new SubstreamTester(this, _config, _loggers, _stop.Token).Start();
        new Thread(IndexRecordings) { IsBackground = true, Name = "Journal index" }.Start();
        _poll = new Thread(Poll) { IsBackground = true, Name = "Cameras" };
        _poll.Start();
    }

    /// <summary>
    /// Brings the running cameras in line with the configuration and the licence: a camera added is
    /// started, one removed is stopped, and one whose settings object was replaced (a saved change)
    /// is stopped and started again as it is now configured.
    /// </summary>
    public void Reconcile()
    {
        lock (_reconcileLock)
        {
            if (_stop.IsCancellationRequested) return;
            List<CameraConfig> configured;
            lock (_config.Sync) configured = _config.Cameras.ToList();
            var allowed = Licensing?.CamerasAllowed ?? NvrLicensing.BuiltInCameras;
            var running = Cameras;
            var enabled = 0;
            // Cameras count against the licence in the configuration's order.
            var wanted = configured.Select(config => (Config: config, Licensed: config.Enabled && ++enabled <= allowed)).ToList();
            var kept = wanted.Select(w => running.FirstOrDefault(c => ReferenceEquals(c.Config, w.Config)
                && c.Profiles.Count > 0 == (w.Licensed && w.Config.Profiles.Count > 0))).ToList();
            // What goes is stopped before anything new starts, so a changed camera is never connected twice.
            foreach (var gone in running.Where(c => !kept.Contains(c)))
                StopCamera(gone);
            Volatile.Write(ref _cameras, wanted.Select((w, i) => kept[i] ?? StartCamera(w.Config, w.Licensed, allowed)).ToList());
        }
        _wake.Set();
    }

    private Camera StartCamera(CameraConfig config, bool licensed, int allowed)
    {
        var camera = new Camera(config);
        if (!config.Enabled)
        {
            camera.Status = "Disabled";
            return camera;
        }
        if (!licensed)
        {
            camera.Status = $"Not licensed: this NVR may run {allowed} camera(s)";
            _log.LogWarning("{Camera} is not started: the license allows {Allowed} camera(s)", camera.Name, allowed);
            return camera;
        }
        var segment = TimeSpan.FromMinutes(Math.Max(1, _config.Storage.SegmentMinutes));
        List<ProfileSettings> settings;
        lock (_config.Sync) settings = config.Profiles.ToList();
        var profiles = settings.Select((p, i) => new ProfileStream(camera, p, isMain: i == 0, RecordingsRoot, segment, _loggers, Journal, Storage)
        {
            // A stream that connects may not be what its settings say: the poll asks it soon.
            ConnectedForProfileCheck = () =>
            {
                camera.NextProfileCheckUtc = DateTime.UtcNow + TimeSpan.FromSeconds(5);
                camera.ProfileCheckWanted = true;
            }
        }).ToList();
        camera.SetProfiles(profiles);
        if (profiles.Count == 0) camera.Status = "No profiles";
        foreach (var profile in profiles.Where(p => p.Records))
            profile.StartPinned();

        string source;
        lock (_config.Sync) source = config.Motion.Source;
        camera.UsesCameraMotion = source == MotionSources.Camera;
        camera.Alarms.AlarmStarted = (rule, text) =>
        {
            if (rule.Email) Email?.AlarmOn(camera.Id, camera.Name, rule, text);
        };
        if (source == MotionSources.Server && camera.MainProfile is { } main)
        {
            camera.NvrMotion = new NvrMotionAnalyzer(main, () => ServerMotionSettings(camera), on => OnMotion(camera, on, MotionSources.Server),
                _loggers.CreateLogger("Nvr.Camera." + camera.Id + ".Motion"));
            camera.NvrMotion.Start();
        }
        return camera;
    }

    private NvrMotionSettings ServerMotionSettings(Camera camera)
    {
        lock (_config.Sync)
        {
            var m = camera.Config.Motion;
            return new NvrMotionSettings(m.Sensitivity, m.MinimumAreaPercent, m.Cells ?? [], m.Columns, m.Rows);
        }
    }

    /// <summary>Every event the camera sends goes to its alarm rules; a motion topic is also its motion.</summary>
    private void OnEvent(Camera camera, OnvifEvent e)
    {
        List<AlarmRule> rules;
        lock (_config.Sync) rules = camera.Config.Alarms.ToList();
        camera.Alarms.Handle(e, rules, camera, Journal, _log);
        if (camera.UsesCameraMotion && CameraAlarms.TopicKey(e.Topic).Contains("Motion", StringComparison.OrdinalIgnoreCase)
            && CameraAlarms.StateOf(e) is { } state)
            OnMotion(camera, state.On, MotionSources.Camera);
    }

    /// <summary>
    /// Motion starting opens a journal "motion" event and holds the camera's event window; motion
    /// stopping arms the end, which the poll carries out once it has lasted <see cref="CameraAlarms.Grace"/>.
    /// </summary>
    private void OnMotion(Camera camera, bool on, string source)
    {
        lock (camera.MotionSync)
        {
            if (source == MotionSources.Camera && !camera.SetCameraMotion(on)) return;
            if (on)
            {
                camera.MotionOffSinceTicks = 0;
                if (camera.MotionEventId == 0)
                {
                    camera.MotionEventId = Journal?.EventStarted(camera.Id, EventKinds.Motion, source, "Motion", DateTime.UtcNow) ?? 0;
                    _log.LogInformation("{Camera}: motion ({Source})", camera.Name, source);
                }
                camera.ReportEvent(EventHold);
            }
            else if (camera.MotionOffSinceTicks == 0)
                camera.MotionOffSinceTicks = DateTime.UtcNow.Ticks;
        }
    }

    /// <summary>Per pass: ages the alarm rules, keeps an ongoing motion event open, and ends one
    /// whose off has lasted the grace.</summary>
    private void TickEvents(Camera camera)
    {
        List<AlarmRule> rules;
        bool listen;
        lock (_config.Sync)
        {
            rules = camera.Config.Alarms.ToList();
            listen = camera.UsesCameraMotion || rules.Any(r => r.Enabled) || DateTime.UtcNow.Ticks < camera.WatchEventsUntilTicks;
        }
        camera.Alarms.Tick(rules, camera, Journal, _log);
        lock (camera.MotionSync)
        {
            var moving = camera.UsesCameraMotion ? camera.MotionActive : camera.NvrMotion?.Motion ?? false;
            if (moving)
                camera.ReportEvent(EventHold);
            else if (camera.MotionOffSinceTicks != 0 && DateTime.UtcNow.Ticks - camera.MotionOffSinceTicks >= CameraAlarms.Grace.Ticks)
                EndMotion(camera);
        }

        // The camera's events are listened to while anything uses them.
        if (listen && camera.MotionListener is null)
        {
            var config = camera.Config;
            var listener = new OnvifEventListener(config.Address, (ushort)Math.Clamp(config.OnvifPort, 1, 65535), config.Username,
                config.Password, _loggers.CreateLogger("Nvr.Camera." + camera.Id + ".Events"));
            listener.EventReceived += e => OnEvent(camera, e);
            camera.MotionListener = listener;
            listener.Start();
        }
        else if (!listen && camera.MotionListener is { } unused)
        {
            camera.MotionListener = null;
            unused.Dispose();
        }
    }

    /// <summary>Ends the open motion event, at the moment its off was first seen (or now). Callers hold MotionSync.</summary>
    private void EndMotion(Camera camera)
    {
        var at = camera.MotionOffSinceTicks != 0 ? new DateTime(camera.MotionOffSinceTicks, DateTimeKind.Utc) : DateTime.UtcNow;
        if (camera.MotionEventId != 0) Journal?.EventEnded(camera.MotionEventId, at);
        if (camera.MotionEventId != 0 || camera.MotionOffSinceTicks != 0)
            _log.LogInformation("{Camera}: motion over", camera.Name);
        camera.MotionEventId = 0;
        camera.MotionOffSinceTicks = 0;
    }

    /// <summary>Where a new recording goes: a volume with room, or null when none has.</summary>
    private string? RecordingsRoot()
        => Storage is { } storage ? storage.RootForNewFile() : _config.Resolve(_config.Storage.RecordingsPath);

    private void StopCamera(Camera camera)
    {
        camera.Stop.Cancel();
        camera.MotionListener?.Dispose();
        camera.MotionListener = null;
        camera.NvrMotion?.Dispose();
        camera.Alarms.EndAll(camera, Journal, _log);
        lock (camera.MotionSync) EndMotion(camera);
        foreach (var profile in camera.Profiles)
        {
            try { profile.Dispose(); }
            catch (Exception ex) { _log.LogWarning(ex, "{Camera}/{Profile} did not close cleanly", camera.Name, profile.Name); }
        }
        camera.SetProfiles([]);
    }

    private void Poll()
    {
        while (!_stop.IsCancellationRequested)
        {
            var cameras = Cameras;
            foreach (var gone in _nextProbeUtc.Keys.Where(c => !cameras.Contains(c)).ToList()) _nextProbeUtc.Remove(gone);
            foreach (var camera in cameras)
            {
                if (camera.Profiles.Count == 0) continue;
                try { Maintain(camera); }
                catch (Exception ex) { _log.LogError(ex, "{Camera}: the recording pass failed", camera.Name); }
            }
            WaitHandle.WaitAny([_wake, _stop.Token.WaitHandle], PollEvery);
        }
    }

    private void Maintain(Camera camera)
    {
        RecordingSchedule schedule;
        TimeSpan pre, post;
        lock (_config.Sync)
        {
            schedule = _config.ScheduleFor(camera.Config);
            pre = TimeSpan.FromSeconds(Math.Clamp(camera.Config.Motion.PreMotionSeconds, 0, 120));
            post = TimeSpan.FromSeconds(Math.Clamp(camera.Config.Motion.PostMotionSeconds, 0, 3600));
        }
        TickEvents(camera);
        var mode = SlotOf(schedule, DateTime.Now);
        camera.ScheduleModeNow = mode;
        var nowUtc = DateTime.UtcNow;
        var plan = new RecordingPlan(mode, schedule.Name, pre, post, camera.EventActiveUntilUtc);
        foreach (var profile in camera.Profiles)
            profile.Maintain(nowUtc, plan);

        if (!camera.Profiles.Any(p => p.Connected))
            CheckReachable(camera);
        camera.Status = camera.StreamDown is { } down ? down
            : !camera.Online ? CameraStates.Offline
            : nowUtc < camera.EventActiveUntilUtc + post && mode == 'E' ? CameraStates.Motion
            : camera.Recording ? CameraStates.Scheduled
            : CameraStates.Idle;
        if (camera.NvrMotion is { State: not ("Starting" or "Watching") and var state })
            camera.Status += " - motion detection on the NVR: " + state;
        if (camera.ProfileCheckWanted && nowUtc >= camera.NextProfileCheckUtc)
            CheckProfiles(camera);
    }

    /// <summary>The schedule's slot for a local time: day by DayOfWeek (Sunday first), then the half hour.
    /// A schedule too short for it is off.</summary>
    internal static char SlotOf(RecordingSchedule schedule, DateTime local)
    {
        var day = (int)local.DayOfWeek;
        var slot = local.Hour * 2 + local.Minute / 30;
        return day < schedule.Days.Count && slot < schedule.Days[day].Length ? schedule.Days[day][slot] : '-';
    }

    /// <summary>A camera none of whose streams is connected is online while its ports answer. Asked
    /// at most twice a minute, so a camera that is off does not hold up the others' pass.</summary>
    private void CheckReachable(Camera camera)
    {
        if (camera.Online || _nextProbeUtc.GetValueOrDefault(camera) > DateTime.UtcNow) return;
        _nextProbeUtc[camera] = DateTime.UtcNow + ReachableFor / 2;
        var config = camera.Config;
        foreach (var port in new[] { config.RtspPort, config.OnvifPort })
        {
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                if (tcp.ConnectAsync(config.Address, port).Wait(TimeSpan.FromSeconds(1)))
                {
                    camera.MarkReachable(true, ReachableFor);
                    return;
                }
            }
            catch (Exception ex) when (ex is AggregateException or System.Net.Sockets.SocketException or ArgumentException) { }
        }
        camera.MarkReachable(false, TimeSpan.Zero);
    }

    /// <summary>Takes what the camera really streams (size, encoding, audio) into the profile settings.</summary>
    private void CheckProfiles(Camera camera)
    {
        camera.ProfileCheckWanted = false;
        camera.LastProfileCheckUtc = DateTime.UtcNow;
        camera.NextProfileCheckUtc = DateTime.MaxValue;
        camera.PendingProfileChange = null;
        var changed = false;
        lock (_config.Sync)
        {
            foreach (var profile in camera.Profiles)
            {
                var settings = profile.Profile;
                if (profile.ActualStream is { } actual && ((actual.Width, actual.Height) != (settings.Width, settings.Height)
                    || (actual.Encoding.Length > 0 && actual.Encoding != settings.Encoding)))
                {
                    _log.LogInformation("{Camera}/{Profile}: the camera streams {Width}x{Height} {Encoding}",
                        camera.Name, profile.Name, actual.Width, actual.Height, actual.Encoding);
                    (settings.Width, settings.Height) = (actual.Width, actual.Height);
                    if (actual.Encoding.Length > 0) settings.Encoding = actual.Encoding;
                    changed = true;
                }
                if (profile.OfferedAudio is { } audio && audio.FirstOrDefault()?.Codec is var codec && codec != settings.AudioCodec)
                {
                    settings.AudioCodec = codec;
                    changed = true;
                }
            }
            if (changed) _config.Save();
        }
    }

    /// <summary>Adds recordings the journal does not know of, from every folder recordings were written to.</summary>
    private void IndexRecordings()
    {
        if (Journal is null) return;
        List<string> roots;
        lock (_config.Sync)
            roots = _config.Storage.Volumes.Select(v => v.Path).Concat(_config.Storage.PreviousPaths)
                .Append(_config.Storage.RecordingsPath).Select(_config.Resolve).Distinct().ToList();
        foreach (var root in roots)
        {
            try
            {
                var added = Journal.IndexFolder(root, CameraOf, () => _stop.IsCancellationRequested);
                if (added > 0) _log.LogInformation("Journal: {Count} recording(s) found in {Root}", added, root);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Journal: {Root} could not be indexed", root); }
        }
    }

    /// <summary>The camera id a recording folder was named from, or the folder name itself.</summary>
    private string CameraOf(string folder)
    {
        lock (_config.Sync)
            return _config.Cameras.FirstOrDefault(c => ProfileStream.SafeName(c.Id) == folder)?.Id ?? folder;
    }

    public void Dispose()
    {
        lock (_reconcileLock) _stop.Cancel();
        if (Licensing is not null) Licensing.Changed -= Reconcile;
        _poll?.Join(TimeSpan.FromSeconds(10));
        var cameras = Cameras;
        Volatile.Write(ref _cameras, []);
        foreach (var camera in cameras)
            StopCamera(camera);
    }
}
