using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using RTSPTools;

namespace Nvr;

/// <summary>
/// One stream of one camera, and the RTSP connection that serves it.
///
/// A profile that records stays connected. One that does not is connected while something wants it - a viewer,
/// or being kept connected - and is closed once it has had no viewers for <see cref="IdleLinger"/>.
/// </summary>
public sealed class ProfileStream : IDisposable
{
    private readonly object _sync = new();
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _log;
    private RtspSession? _session;
    private int _viewers;
    private DateTime _idleSinceUtc = DateTime.UtcNow;   // the moment the last viewer left; what the timeout is measured from
    private readonly DateTime _createdUtc = DateTime.UtcNow;   // what LastVideoUtc reports before any video has arrived
    private bool _disposed;

    private readonly Func<string?>? _recordingsRoot;    // null for a stream that is never recorded
    private readonly TimeSpan _segment;
    private DateTime _nextRotationUtc;                  // when to start the next file

    private readonly NvrJournal? _journal;
    private readonly StorageKeeper? _storage;
    /// <summary>
    /// Kept with the shared rate table so that a stream made again for the same camera and profile
    /// finds its earlier rate.
    /// </summary>
    private string RateKey => Camera.Id + "/" + Profile.Name;
    private long _bytesPerSecond;   // measured from what this profile actually wrote

    /// <summary>Invoked when the connection comes up after an earlier one, or whenever a recorded profile connects.</summary>
    internal Action? ConnectedForProfileCheck;
    private bool _connectedBefore;
    private volatile bool _keep;
    private char _lastMode;     // what ApplyRecordingPlan last acted on, so the log names a change rather than every pass
    private bool _wasWriting;   // to say once that the recording has gone away, and why nothing has been saved
    private string? _lastRoot;  // where this profile last wrote, so the log names a change of volume

    internal ProfileStream(Camera camera, ProfileSettings profile, bool isMain,
        Func<string?> recordingsRoot, TimeSpan segment, ILoggerFactory loggers, NvrJournal? journal = null, StorageKeeper? storage = null)
    {
        _journal = journal;
        _storage = storage;
        Camera = camera;
        Profile = profile;
        IsMain = isMain;
        _segment = segment;
        _loggers = loggers;
        _log = loggers.CreateLogger("Nvr.Camera." + camera.Id + "." + profile.Name);
        // Off means off: this stream is never connected for recording, and never recorded.
        if (profile.Record)
        {
            _recordingsRoot = recordingsRoot;
        }
    }

    public Camera Camera { get; }
    public ProfileSettings Profile { get; }
    public string Name => Profile.Name;
    public bool IsMain { get; }
    public bool Records => _recordingsRoot is not null;

    private string RecordingDirectory(string root)
        => Path.Combine(root, SafeName(Camera.Id), SafeName(Profile.Name));

    /// <summary>Makes the next pass start a new file rather than waiting for the current segment to end.</summary>
    internal void RotateSoon() => _nextRotationUtc = DateTime.MinValue;

    /// <summary>True while the RTSP connection to the camera is up.</summary>
    public bool Connected { get; private set; }

    /// <summary>Why the stream last failed: null once it has connected again.</summary>
    public string? Problem { get; private set; }

    /// <summary>When this profile last received a video frame, or when it was created.</summary>
    public DateTime LastVideoUtc
        => Volatile.Read(in _session)?.LastVideoUtc is { } at && at > _createdUtc ? at : _createdUtc;

    /// <summary>What is really being streamed right now: frame size and encoding read from the camera's stream.
    /// Null while nothing is connected or the stream has not been described yet.</summary>
    internal (int Width, int Height, string Encoding)? ActualStream
    {
        get
        {
            RtspSession? s;
            lock (_sync) s = _session;
            if (s is null || !Connected) return null;
            // StreamInfo stays null until the camera has described its stream, so this is checked
            // apart from the size test below.
            var info = s.StreamInfo;
            if (info is null || info.Width <= 0 || info.Height <= 0) return null;   // it has connected, and has not yet shown us what it is sending
            // An encoding not in this table is reported as an empty string, not as null, so the
            // frame size can still be shown.
            string encoding = info.SampleEntryType switch
            {
                "hvc1" or "hev1" => "H265",
                "avc1" or "avc3" => "H264",
                "mp4v" => "MPEG4",
                _ => "",
            };
            return (info.Width, info.Height, encoding);
        }
    }

    /// <summary>The audio tracks the camera offers, in the order it sends them. Null while it is not known -
    /// not connected - which is not the same as none.</summary>
    internal IReadOnlyList<AudioTrackInfo>? OfferedAudio
    {
        get
        {
            RtspSession? s;
            lock (_sync) s = _session;
            return s is not null && Connected ? s.OfferedAudio : null;
        }
    }

    /// <summary>Whether this stream is being written to disk right now.</summary>
    public bool IsRecording
    {
        get { lock (_sync) return _session?.IsRecording ?? false; }
    }

    public int Viewers { get { lock (_sync) return _viewers; } }

    /// <summary>True while this stream is kept connected even when nobody is watching it.</summary>
    internal bool KeepConnected
    {
        get => _keep;
        set
        {
            lock (_sync)
            {
                // Setting the value it already has does nothing, so no session is opened twice and
                // no log line is written twice.
                if (_disposed || _keep == value) return;
                _keep = value;
                if (value)
                {
                    EnsureSession("slow to start: kept connected");
                }
                else
                {
                    // With no viewers left, the linger is measured from now.
                    if (_viewers == 0) _idleSinceUtc = DateTime.UtcNow;
                    // Maintain closes the connection once nothing wants it any more.
                    _log.LogInformation("No longer kept connected - closes {Seconds:0} s after its last viewer", IdleLinger.TotalSeconds);
                }
            }
        }
    }

    /// <summary>Closes a connection that is neither recorded nor watched, without disposing the stream.</summary>
    internal bool ReleaseForTest()
    {
        RtspSession? s;
        lock (_sync)
        {
            // A recorded or watched connection is left alone. If it is released, it is no longer
            // kept connected either, so it does not reopen.
            if (_disposed || Records || _viewers > 0) return false;
            _keep = false;
            s = _session;
            _session = null;
            Connected = false;
        }
        // Disposed outside the lock, for the same reason as in Maintain.
        s?.Dispose();
        return true;
    }

    internal bool IsCold { get { lock (_sync) return _session is null; } }

    /// <summary>A short key for the address being connected to: the first sixteen hex digits of a SHA-256 of the
    /// stream address.</summary>
    internal string AddressKey
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(StreamUrl(Camera.Config, Profile)))).Substring(0, 16);

    /// <summary>Connects this stream and reports how long the camera took to send its first frame.</summary>
    /// <remarks>
    /// Use only when nothing else is holding this connection: it holds viewer interest on it and releases it again,
    /// which would close a connection somebody opened.
    /// </remarks>
    internal TimeSpan? MeasureColdStart(TimeSpan timeout, CancellationToken stop)
    {
        SubscribedFrame frame = default;
        var sw = Stopwatch.StartNew();
        RingSubscription? sub;
        lock (_sync)
        {
            // This refuses a stream that is already connected, so this method cannot release a
            // connection somebody else opened.
            if (_disposed || _session is not null) return null;
            sub = EnsureSession("testing how long it takes to start").Subscribe(out _);
            // A failed subscribe is reported as MaxValue, the same value as a timeout. Null is
            // kept to mean that nothing was measured.
            if (sub is null) return TimeSpan.MaxValue;
            // The measurement counts as a viewer, so Maintain will not close the connection during
            // it. Release in the finally block restores the count.
            _viewers++;
        }
        try
        {
            while (sw.Elapsed < timeout && !stop.IsCancellationRequested)
            {
                if (sub.TryWaitNext(TimeSpan.FromMilliseconds(250), ref frame)) return sw.Elapsed;
                if (sub.IsClosed) break;
            }
            return TimeSpan.MaxValue;
        }
        finally
        {
            Release(sub);
        }
    }

    /// <summary>Opens the connection to this stream without subscribing to it.</summary>
    internal void StartPinned()
    {
        lock (_sync)
        {
            if (_disposed) return;
            EnsureSession();
        }
    }

    /// <summary>Wants this stream connected. Returns null if the stream has been removed out from under the caller.</summary>
    public RingSubscription? Acquire(out string message)
    {
        lock (_sync)
        {
            if (_disposed) { message = "This camera has been changed or removed."; return null; }
            var session = EnsureSession();
            var sub = session.Subscribe(out message);
            if (sub is not null) _viewers++;
            return sub;
        }
    }

    /// <summary>The caller has finished with a subscription obtained from Acquire.</summary>
    public void Release(RingSubscription subscription)
    {
        try
        {
            // Disposed before the count is lowered, and outside the lock. A subscription whose
            // session has already gone must still lower the count.
            subscription.Dispose();
        }
        catch
        {
            /* the session may already have gone */
        }

        lock (_sync)
        {
            // The guard keeps an extra Release from driving the count below zero. Only the release
            // that takes the count from one to zero restarts the idle timer.
            if (_viewers > 0 && --_viewers == 0) _idleSinceUtc = DateTime.UtcNow;
        }
    }

    // ── the connection to the camera ──────────────────────────────────────────────────────

    private RtspSession EnsureSession(string? why = null)
    {
        // Callers hold _sync. A session that already exists is returned as it is, so several
        // viewers share one connection.
        if (_session is not null) return _session;

        var url = StreamUrl(Camera.Config, Profile);
        var session = new RtspSession(url, Camera.Config.Username, Camera.Config.Password,
            staleThreshold: TimeSpan.FromSeconds(10), loggerFactory: _loggers);
        if (Profile.FrameRate > 0) session.DeclaredFrameRate = Profile.FrameRate;
        // Audio is recorded only when this profile records and the camera is set to record audio.
        session.RecordAudio = Records && Camera.Config.RecordAudio;

        session.Connected += (_, e) =>
        {
            Connected = true;
            Problem = null;
            _log.LogInformation("Connected: {Message}", e.Message);
            // The first connection of a profile that does not record does not call the check.
            // Reconnections call it, and so does every connection of a recorded profile.
            if (_connectedBefore || Records) ConnectedForProfileCheck?.Invoke();
            _connectedBefore = true;
        };
        session.Disconnected += (_, e) =>
        {
            Connected = false;
            Problem = e.Message + (e.WillRetry ? " - retrying" : " - not retrying");
            // Only a failure is worth a warning.
            if (e.IsFailure)
                _log.LogWarning("Disconnected ({Reason}): {Message}{Retry}", e.Reason, e.Message, e.WillRetry ? " - retrying" : "");
        };
        session.RecordingRotated += (_, e) =>
        {
            _log.LogInformation("Recording continues in {Path}", e.NewPath);
            // The file that has just closed goes into the journal the moment it closes.
            _journal?.RecordingFinished(Camera.Id, Name, e.PreviousPath, e.AtUtc - e.PreviousDuration, e.AtUtc);
        };

        _session = session;
        _log.LogInformation("Opening {Uri}{Why}", Redact(url),
            Records ? " (recorded: always connected)"
            : why is null ? " (requested by a viewer)" : " (" + why + ")");
        session.Start();
        return session;
    }

    /// <summary>
    /// Called on a timer: starts and stops recording, and closes connections that nothing has wanted for a while.
    /// </summary>
    /// <remarks>
    /// A profile that records stays connected. A profile that does not record is connected while somebody is
    /// watching it or it is kept connected, and released after its last viewer has been gone for IdleLinger.
    /// </remarks>
    internal void Maintain(DateTime nowUtc, RecordingPlan plan)
    {
        if (Records)
        {
            MeasureRate();
            ApplyRecordingPlan(nowUtc, plan);
        }

        RtspSession? toClose = null;
        lock (_sync)
        {
            // Close only when nothing holds the connection: it is not recorded, not kept, and has
            // had no viewer for IdleLinger.
            if (!Records && !_keep && _session is not null && _viewers == 0 && nowUtc - _idleSinceUtc >= IdleLinger)
            {
                toClose = _session;
                _session = null;
                Connected = false;
            }
        }
        // Outside the lock: Dispose waits for the capture thread, which must be able to finish.
        if (toClose is not null)
        {
            _log.LogInformation("No viewers for {Seconds:0} s - closing the connection", IdleLinger.TotalSeconds);
            toClose.Dispose();
        }
    }

    private void ApplyRecordingPlan(DateTime nowUtc, RecordingPlan plan)
    {
        RtspSession? s;
        lock (_sync) s = _session;
        if (s is null || _recordingsRoot is null) return;

        // Footage from before an event is kept only when recording by events.
        var pre = plan.Mode == 'E' ? plan.PreEvent : TimeSpan.Zero;
        if (s.PreRecordDuration != pre) s.PreRecordDuration = pre;

        // An event keeps recording for PostEvent after it ends.
        bool eventRecords = plan.EventActiveUntilUtc != DateTime.MinValue
                            && nowUtc < plan.EventActiveUntilUtc + plan.PostEvent;
        // Continuous always records; events record while one is active.
        bool record = plan.Mode == 'C' || (plan.Mode == 'E' && eventRecords);
        bool recording = s.RecordingPath is not null;

        // Said once, when it changes.
        if (plan.Mode != _lastMode)
        {
            _log.LogInformation("Schedule '{Schedule}': {Mode} from now", plan.ScheduleName, ModeName(plan.Mode));
            _lastMode = plan.Mode;
        }

        // The root function is asked on every pass, so a volume that fills while a file is open
        // stops the recording here and does not wait for the next rotation.
        if (record && _recordingsRoot() is null)
        {
            // No recording volume has room: stop what is being written rather than let it grow with nowhere to put it.
            if (recording)
            {
                var reason = StopAndIndex(s);
                _log.LogWarning("Recording stops: storage full - no recording volume has room ({Message})", reason);
            }
            // Cleared so that when room returns, the start of a new file is not logged as a
            // recording that had stopped.
            _wasWriting = false;
            return;
        }

        if (record)
        {
            if (!recording && _wasWriting)
                _log.LogWarning("Recording had stopped - starting a new file");
            // Reaching this line with a running file means the segment boundary has passed.
            // RotateSoon sets the boundary to MinValue, which forces a new file on the next pass.
            if (!recording || nowUtc >= _nextRotationUtc)
            {
                if (!recording)
                    _log.LogInformation("Recording starts ({Why})", plan.Mode == 'C' ? "schedule: continuous" : "event");
                RotateRecordingFile(nowUtc);
            }
            _wasWriting = true;
        }
        else if (recording)
        {
            var reason = StopAndIndex(s);
            _log.LogInformation("Recording stops ({Why}): {Message}",
                plan.Mode == 'E' ? "event over" : "schedule: off", reason);
        }

        // Recording is only wanted on this path, and this is where that is remembered for the next
        // pass. A file that ends on its own is then reported as having stopped.
        _wasWriting = record;
    }

    /// <summary>
    /// Measures how many bytes per second this profile writes - from what has been recorded, or while that is too
    /// short, from the buffered video - and remembers it by camera and profile.
    /// </summary>
    private void MeasureRate()
    {
        RtspSession? s;
        lock (_sync) s = _session;
        if (s is null) return;
        var elapsed = s.RecordedDuration;
        long rate = 0;
        // A rate from under 10 s of recording is not used. For example, 5,000,000 bytes over 20 s
        // gives 250,000 B/s.
        if (elapsed >= TimeSpan.FromSeconds(10))
        {
            rate = (long)(s.RecordedBytes / elapsed.TotalSeconds);
        }
        else
        {
            // Too little recorded yet: estimate from the video in the buffer.
            var span = s.BufferedVideo;
            // At least 2 s of buffered video is needed for the estimate, so a buffer of one or two
            // frames cannot give a wild rate.
            if (span >= TimeSpan.FromSeconds(2) && s.EncodedBufferBytes > 0)
            {
                rate = (long)(s.EncodedBufferBytes / span.TotalSeconds);
            }
        }
        // A zero or failed measurement leaves the last good rate in place rather than erasing it.
        if (rate <= 0) return;
        _bytesPerSecond = rate;
        // Remembered by camera and profile, so a stream created again can place its first file by it.
        LastMeasuredRate[RateKey] = rate;
    }

    /// <summary>
    /// The rate this profile was last seen writing at - measured this session if there is a measurement, otherwise
    /// the last one any session measured, otherwise an estimate from what is streamed now.
    /// </summary>
    internal long WriteRate
    {
        get
        {
            if (_bytesPerSecond > 0) return _bytesPerSecond;
            if (LastMeasuredRate.TryGetValue(RateKey, out var remembered) && remembered > 0) return remembered;

            // With no frame rate configured, 15 fps is assumed. For example, 1920x1080 at 15 fps
            // H264 (0.10 bits per pixel) gives 388,800 B/s. The same stream in H265 gives half
            // that.
            var fps = Profile.FrameRate > 0 ? Profile.FrameRate : 15;
            // With no frame size known, 500,000 B/s is used.
            if (Profile.Width <= 0 || Profile.Height <= 0) return 500_000;
            var bitsPerPixel = string.Equals(Profile.Encoding, "H265", StringComparison.OrdinalIgnoreCase) ? 0.05 : 0.10;
            // The estimate is never below 16,000 B/s.
            return Math.Max(16_000, (long)(Profile.Width * (double)Profile.Height * fps * bitsPerPixel / 8.0));
        }
    }

    /// <summary>
    /// Stops recording and enters what was written in the journal.
    /// </summary>
    /// <remarks>
    /// The start is taken as the measured duration back from now. Returns the session's message about the stop.
    /// </remarks>
    private string? StopAndIndex(RtspSession session)
    {
        // The storage keeper is told before the stop, so it no longer counts this stream as a
        // writer.
        _storage?.WriterStopped(this);

        // Read before stopping, since stopping clears them.
        var path = session.RecordingPath;
        var span = session.RecordedDuration;
        bool wasWriting = session.IsRecording;
        session.StopRecording(out var result);
        var endUtc = DateTime.UtcNow;
        // Only a file that was really open is journaled. A stop that finds nothing written adds no
        // entry.
        if (wasWriting && path is not null)
            _journal?.RecordingFinished(Camera.Id, Name, path, endUtc - span, endUtc);
        return result;
    }

    /// <summary>The file this profile is writing now, or null if it is writing nothing.</summary>
    public JournalRecording? CurrentRecording
    {
        get
        {
            RtspSession? s;
            lock (_sync) s = _session;
            if (s is null || !s.IsRecording || s.RecordingPath is not { } path) return null;
            var endUtc = DateTime.UtcNow;
            return new JournalRecording(Camera.Id, Name, path, endUtc - s.RecordedDuration, endUtc, s.RecordedBytes);
        }
    }

    internal static string ModeName(char mode) => mode switch
    {
        'C' => "continuous",
        'E' => "events only",
        _ => "off",
    };

    private void RotateRecordingFile(DateTime nowUtc)
    {
        RtspSession? s;
        lock (_sync) s = _session;
        if (s is null || _recordingsRoot is null) return;

        // Where the file goes is decided per file: by the storage keeper when there is one, otherwise the recordings folder.
        var bytesPerSecond = WriteRate;
        var root = _storage is null ? _recordingsRoot() : _storage.PlaceFile(this, bytesPerSecond, out _);
        if (root is null) return;

        if (_storage is not null && _storage.Volumes.Count > 1 && !string.Equals(root, _lastRoot, StringComparison.OrdinalIgnoreCase))
            _log.LogInformation("Recording to volume {Root} ({Mbps:0.0} Mbps{How})", root,
                bytesPerSecond * 8.0 / 1e6, _bytesPerSecond > 0 ? "" : LastMeasuredRate.ContainsKey(RateKey) ? ", as last measured" : ", estimated");
        _lastRoot = root;
        var path = Path.Combine(RecordingDirectory(root),
            nowUtc.ToString("yyyy-MM-dd"), $"{nowUtc:yyyyMMdd-HHmmss}Z.mp4");
        if (s.RotateRecording(new RecordingOptions { FilePath = path }, out var result))
            _log.LogDebug("{Message}", result);
        else
            _log.LogWarning("Recording: {Message}", result);

        // A segment under one minute, zero included, is treated as one minute, which keeps the
        // division above from being by zero.
        var segmentTicks = Math.Max(TimeSpan.FromMinutes(1).Ticks, _segment.Ticks);
        // Rotation falls on whole multiples of the segment counted from DateTime's zero, not the
        // start of the file: with 15-minute segments, a file begun at 10:07 rotates at 10:15, so
        // the first file of a run is usually shorter.
        _nextRotationUtc = new DateTime((nowUtc.Ticks / segmentTicks + 1) * segmentTicks, DateTimeKind.Utc);
    }

    public void Dispose()
    {
        RtspSession? s;
        lock (_sync)
        {
            // Set under the lock, so that no Acquire or KeepConnected can open a new session after
            // this point.
            _disposed = true;
            s = _session;
            _session = null;
            Connected = false;
        }
        if (s is null) return;
        try
        {
            // Any failure in stopping or journaling is swallowed, so the session is still
            // disposed.
            StopAndIndex(s);
        } catch (Exception)
        {}
        s.Dispose();
    }

    /// <summary>
    /// The address of a profile: a full rtsp:// or rtsps:// address in its Uri is used as written, otherwise
    /// camera address + RTSP port (554 by default) + /path.
    /// </summary>
    internal static string StreamUrl(CameraConfig camera, ProfileSettings profile)
    {
        // A full address is used as written.
        var path = (profile.Uri ?? "").Trim();
        if (path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase))
            return path;

        var host = camera.Address.Trim();
        // An IPv6 literal is put in brackets so its colons are not read as the port separator. An
        // address already in brackets is left as it is.
        if (host.Contains(':') && !host.StartsWith('[')) host = "[" + host + "]";
        // A port outside 1-65535 falls back to 554.
        var port = camera.RtspPort is > 0 and <= 65535 ? camera.RtspPort : 554;
        var slashed = (path.StartsWith('/') ? "" : "/") + path;
        return $"rtsp://{host}:{port}{slashed}";
    }

    // ── log redaction: the URL may carry the password and has to appear in logs ─────────────

    internal static string Redact(string uri)
    {
        var schemeEnd = uri.IndexOf("://", StringComparison.Ordinal);
        var pathStart = schemeEnd < 0 ? -1 : uri.IndexOf('/', schemeEnd + 3);
        // The last '@' before the path ends the credentials, so a password holding an '@' of its
        // own is hidden whole. If there is none after "://", the address is returned unchanged.
        var credEnd = uri.LastIndexOf('@', pathStart < 0 ? uri.Length - 1 : pathStart);
        if (schemeEnd < 0 || credEnd <= schemeEnd) return uri;
        return uri[..(schemeEnd + 3)] + "***@" + uri[(credEnd + 1)..];
    }

    internal static string SafeName(string id)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Slashes are replaced on every platform, so an id cannot add folder levels to the
        // recording path.
        var clean = new string(id.Select(c => bad.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
        // A name that is empty or only whitespace becomes "_", so the camera's folder is never the
        // parent folder itself.
        return string.IsNullOrWhiteSpace(clean) ? "_" : clean;
    }

    /// <summary>
    /// How long a profile that isn't recording stays connected after its last viewer goes away.
    /// </summary>
    /// <remarks>
    /// Long enough that a client reconnecting after a dropped packet or a seek finds the stream still there,
    /// short enough that idle cameras stop being woken up.
    /// </remarks>
    public static TimeSpan IdleLinger { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The rate each stream was last seen writing at, kept by camera and profile so that a stream created
    /// again starts from it. Kept here rather than on the stream, which a reload starts again.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> LastMeasuredRate
        = new(StringComparer.Ordinal);
}
