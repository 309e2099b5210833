using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Nvr;


// Tries every sub-stream the NVR does not record, measures how long it takes to deliver
// its first frame, and decides whether the NVR should keep it connected.
//
// A sub-stream normally stays closed until somebody watches it, so the first viewer waits
// while the camera connects. Keeping the slow ones connected avoids that wait. The NVR
// measures each one itself: connect, count the seconds until the first frame, and leave it
// closed when that is already quick.
//
// Results are kept in substream-tests.json so a restart does not test everything
// again straight away.
internal sealed partial class SubstreamTester {

    public const string FileName = "substream-tests.json";

    // The results file is rewritten after every test. A file that cannot be read is
    // ignored rather than treated as an error: whatever was not read is tested again.
    private sealed record Result(
        double Seconds,
        bool GotFrame,
        DateTime TestedUtc,
        string Address,
        string? Why = null);

    private readonly CameraManager _cameras;
    private readonly NvrConfig _config;
    private readonly ILogger _log;
    private readonly CancellationToken _stop;
    private readonly Dictionary<string, Result> _results;

    // The results file lives inside the configuration folder, beside the other settings the
    // NVR keeps in it.
    private readonly string _path;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public SubstreamTester(CameraManager cameras, NvrConfig config, ILoggerFactory loggers, CancellationToken stop)
    {
        _cameras = cameras;
        _config = config;
        _stop = stop;
        _log = loggers.CreateLogger<SubstreamTester>();
        _path = Path.Combine(config.Directory, FileName);
        _results = Load();
    }

    // How long after the start the first test waits, and how long a result is reused:
    // a day for a stream that delivered a frame, an hour for one that did not.
    // Settable so a test can shorten them.
    public static TimeSpan FirstTestAfter { get; set; } = TimeSpan.FromSeconds(60);

    public static TimeSpan Retest { get; set; } = TimeSpan.FromHours(24);
    public static TimeSpan RetryFailed { get; set; } = TimeSpan.FromHours(1);

    // How long the test waits for a first frame before counting the stream as giving no video.
    public static TimeSpan TestTimeout { get; set; } = TimeSpan.FromSeconds(20);

    public void Start() => new Thread(Loop) { IsBackground = true, Name = "Sub-stream tests" }.Start();

    private static string Key(ProfileStream p) => p.Camera.Id + "/" + p.Name;

    // Why a stream gave no video, but only while the result still applies to its address.
    public string? ProblemFor(ProfileStream stream)
    {
        lock (_results)
        {
            // Any mismatch means the stored failure belongs to an address the stream no longer
            // uses, so nothing is reported.
            if (!_results.TryGetValue(Key(stream), out var result) || result.GotFrame
                || result.Address != stream.AddressKey)
                return null;
            return string.IsNullOrWhiteSpace(result.Why)
                ? $"No video when the NVR tried it ({result.TestedUtc.ToLocalTime():MMM d, HH:mm}): " +
                  $"the camera accepted the connection but sent nothing within {TestTimeout.TotalSeconds:0} s. " +
                  $"Tried again every hour."
                : $"No video when the NVR tried it ({result.TestedUtc.ToLocalTime():MMM d, HH:mm}): {result.Why.Trim()}. " +
                  $"Tried again every hour.";
        }
    }

    // One check every five seconds: cheaper than a timer per stream, and a new camera or
    // profile is noticed without anything having to tell this class about it.
    private void Loop()
    {
        while (!_stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
        {
            try
            {
                Pass();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so one bad pass does not end the loop.
                _log.LogError(ex, "Sub-stream test failed");
            }
        }
    }

    private void Pass()
    {
        bool keepSlow;
        double slowAfter;
        lock (_config.Sync)
        {
            keepSlow = _config.Server.KeepSlowSubstreams;
            // A setting of zero or below would count every stream that delivered a frame as slow;
            // half a second is the floor.
            slowAfter = Math.Max(0.5, _config.Server.SlowSubstreamSeconds);
        }

        var now = DateTime.UtcNow;
        ProfileStream? next = null;
        foreach (var stream in Candidates())
        {
            // A stored result counts only while the stream's address is unchanged, so a camera
            // whose address changed is tested again at once.
            bool known = _results.TryGetValue(Key(stream), out var done) && done.Address == stream.AddressKey;
            bool kept = known && done.GotFrame && done.Seconds > slowAfter;
            // Recomputed on every pass, so turning the setting off lets kept streams close without
            // waiting for a retest.
            stream.KeepConnected = keepSlow && kept;
            // Once a stream is chosen the loop still runs to the end, so every candidate has
            // KeepConnected refreshed in each pass.
            if (next != null || now - _startedUtc < FirstTestAfter
                || known && now - done.TestedUtc < (done.GotFrame ? Retest : RetryFailed))
                continue;
            // A stream someone is watching is never tested, since it cannot be released without
            // cutting that viewer off.
            if (stream.IsCold || stream.KeepConnected && stream.Viewers == 0)
                next = stream;
        }
        // One test per pass, run on this thread, so tests never overlap.
        if (next != null)
            Test(next, keepSlow, slowAfter);
    }

    private IEnumerable<ProfileStream> Candidates()
    {
        foreach (var camera in _cameras.Cameras)
        {
            var profiles = camera.Profiles;

            // Only profiles the NVR does not record; where a camera has live profiles,
            // only those.
            bool anyLive = profiles.Any(p => p.Profile.Live);
            // For example, a camera with one recorded profile and two unrecorded non-live ones
            // offers both unrecorded ones; add a live profile and only that one is offered.
            foreach (var p in profiles.Where(p => !p.Records && (!anyLive || p.Profile.Live)))
                yield return p;
        }
    }

    private void Test(ProfileStream stream, bool keepSlow, double slowAfter)
    {
        // Let go of a stream that is kept open already, so what is measured is the next
        // connection rather than the one that was running until now.
        if (stream.KeepConnected)
        {
            if (!stream.ReleaseForTest()) return;
            // The two-second pause gives the released connection time to close before the cold
            // start is measured.
            if (_stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(2))) return;
        }
        var seconds = stream.MeasureColdStart(TestTimeout, _stop);
        // A test that was interrupted by shutdown is not a result.
        if (seconds == null || _stop.IsCancellationRequested) return;
        // TimeSpan.MaxValue is the value that means no frame arrived within the timeout; such a
        // result stores 0 seconds and keeps the stream's problem text.
        bool gotFrame = seconds.Value != TimeSpan.MaxValue;
        // Rounded to two places, so 3.456 s is stored as 3.46 and that value is the one compared
        // with the slow limit.
        var result = new Result(gotFrame ? Math.Round(seconds.Value.TotalSeconds, 2) : 0,
            gotFrame, DateTime.UtcNow, stream.AddressKey, gotFrame ? null : stream.Problem);
        // Written under the lock because ProblemFor reads the results from other threads.
        lock (_results) _results[Key(stream)] = result;
        // Saved after every test, so a restart loses at most the test that was running.
        Save();

        bool slow = gotFrame && result.Seconds > slowAfter;
        if (!gotFrame)
            _log.LogWarning("{Camera}/{Profile}: no video within {Seconds:0} s of connecting - tried again in an hour",
                stream.Camera.Name, stream.Name, TestTimeout.TotalSeconds);
        else
            _log.LogInformation("{Camera}/{Profile}: first frame {Seconds:0.0} s after connecting{What}",
                stream.Camera.Name, stream.Name, result.Seconds,
                !slow ? " - quick enough, connected only while watched"
                    : keepSlow ? " - slow to connect: kept connected"
                    : " - slow to connect (not kept connected: Keep sub-streams connected is off)");

        // Keep it open only while it is not delivering within the configured time.
        stream.KeepConnected = keepSlow && slow;
    }

    private void Save()
    {
        try
        {
            string json;
            lock (_results) json = JsonSerializer.Serialize(_results);
            File.WriteAllText(_path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not saved means tested again after a restart, nothing worse.
            _log.LogWarning("{File} could not be written: {Message}", FileName, ex.Message);
        }
    }

    private Dictionary<string, Result> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<Dictionary<string, Result>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A file that cannot be read must not disturb a start. Whatever was not read
            // is tested again.
            _log.LogWarning("{File} could not be read ({Message}) - every sub-stream is tested again", FileName, ex.Message);
        }
        return new();
    }
}
