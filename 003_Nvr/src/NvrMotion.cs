using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RTSPTools;

namespace Nvr;

/// <summary>The regions being watched, what counts as a change and how readily it is reported - everything a watcher can adjust.</summary>
/// <param name="Cells">row by row, left to right - what is watched</param>
public readonly record struct NvrMotionSettings(int Sensitivity, double MinimumAreaPercent, bool[] Cells, int Columns, int Rows);

/// <summary>
/// Watching one camera's video for movement, on the server, all the time.
///
/// It listens to the same connection the recording does (shared - the camera carries one copy), decodes it, and compares what came out with the picture
/// before. The comparison is the small one in MotionDetector - it is not weighted towards what makes a car stand out, and it throws away what moved last,
/// so it can tell <i>when</i> something moved but not what. Whether to record is the watcher's decision,
/// which is why what it is given is settings that can change at any time and what it reports is a change, not a count.
/// </summary>
public sealed class NvrMotionAnalyzer : IDisposable
{
    /// <summary>Comparing at a different rate than the camera's frame rate does not help. This is about what the last second was like, and that has to be compared whether
    /// the camera sends 25 pictures a second or six. It is the same for every camera.</summary>
    public static double AnalysedPerSecond { get; set; } = 5;
    private static readonly byte[] StartCode = { 0, 0, 0, 1 };
    private readonly ProfileStream _profile;
    private readonly Func<NvrMotionSettings> _settings;
    private readonly Action<bool> _onMotion;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly MotionDetector _detector = new();
    private Thread? _thread;
    private bool _reported;

    public NvrMotionAnalyzer(ProfileStream profile, Func<NvrMotionSettings> settings, Action<bool> onMotion, ILogger log)
    {
        _profile = profile;
        _settings = settings;
        _onMotion = onMotion;
        _log = log;
    }

    /// <summary>What it is doing, for the status page.</summary>
    public string State { get; private set; } = "Starting";
    public string ProfileName => _profile.Name;
    public bool Motion => _detector.Motion;

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "NVR motion " + _profile.Camera.Id };
        _thread.Start();
    }

    private void Run()
    {
        // Without a usable decoder nothing can be watched, so the thread ends for good instead of
        // retrying.
        if (MotionDecoder.Problem is { } noVideo)
        {
            State = noVideo;
            _log.LogError("Motion detection on the NVR is not available: {Problem}", noVideo);
            return;
        }
        while (!_stop.IsCancellationRequested)
        {
            var subscription = _profile.Acquire(out var why);
            if (subscription is null)
            {
                State = "No video: " + why;
                // Nobody is streaming, so this will wait for them - which could be all day.
                _stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(15));
                continue;
            }
            MotionDecoder? decoder = null;
            try
            {
                _log.LogInformation("NVR motion detection: watching {Profile}", _profile.Name);
                Analyse(subscription, ref decoder);
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                State = "Failed: " + ex.Message;
                _log.LogWarning(ex, "NVR motion detection failed - starting again in 15 s");
            }
            catch (Exception)
            {
                // Stopping: whatever the stop broke is not wanted any more, and must not end the
                // process from this thread.
            }
            finally
            {
                decoder?.Dispose();
                _profile.Release(subscription);
                // However watching ended, motion is reported off and the detector's last picture
                // is dropped, so the next run starts from nothing.
                SetMotion(false);
                _detector.Reset();
            }
            // While stopping, the zero wait returns at once and the loop ends. Otherwise it pauses
            // 5 s before acquiring again, and breaks if cancelled during the pause.
            if (_stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(_stop.IsCancellationRequested ? 0 : 5)))
                break;
        }
        State = "Stopped";
    }

    private void Analyse(RingSubscription subscription, ref MotionDecoder? decoder)
    {
        var frameRate = _profile.Profile.FrameRate is > 0 ? _profile.Profile.FrameRate : 15;
        // This sets how many decoded pictures pass per analysed one. At 25 fps and 5 a second,
        // round(5) gives every fifth picture. At 6 fps, round(1.2) gives every picture. With no
        // frame rate, the default 15 gives every third.
        var every = Math.Max(1, (int)Math.Round(frameRate / AnalysedPerSecond));
        long frames = 0, decoded = 0, analysed = 0, resets = 0;
        double largest = 0;
        using var rebuilt = new MemoryStream();
        State = "Watching";
        var watch = Stopwatch.StartNew();
        // When something goes wrong these are what say why, so they go in the first report - an hour in nobody would ever find them.
        var reportAt = TimeSpan.FromSeconds(30);
        SubscribedFrame delivery = default;
        while (!_stop.IsCancellationRequested)
        {
            if (watch.Elapsed >= reportAt)
            {
                _log.LogInformation("NVR motion detection, {Profile}: {Frames} frames in {Seconds:0} s, {Decoded} pictures decoded ({Width}x{Height}), {Analysed} analysed, {Errors} decode errors, {Restarts} restarts, largest change {Largest:P1}, lighting resets {Lighting}",
                    _profile.Name, frames, watch.Elapsed.TotalSeconds, decoded, decoder?.SourceWidth ?? 0, decoder?.SourceHeight ?? 0, analysed, decoder?.Errors ?? 0, resets, largest,
                    _detector.LightingResets);
                // After the first report at 30 s, reports are hourly. Largest change covers just
                // the time since the last report.
                reportAt = watch.Elapsed + TimeSpan.FromHours(1);
                largest = 0;
            }
            // A camera that stops sending pictures ends the watching rather than leaving the last movement standing.
            if (!subscription.TryWaitNext(TimeSpan.FromSeconds(1), ref delivery))
            {
                if (subscription.IsClosed) { State = "The camera connection closed"; return; }
                continue;
            }
            frames++;
            // Only a discontinuity after decoding has begun matters. The decoder then waits for
            // the next key frame like at the start.
            if (delivery.Discontinuity && decoder is not null)
            {
                // More listening now than there was - the slices the change left pictures waiting for will never be completed.
                resets++;
                decoder?.Dispose();
                decoder = null;
                _detector.Reset();
                SetMotion(false);
            }
            // A decoder is only created on a key frame. Frames before one are dropped, because
            // they refer to pictures it never had.
            decoder ??= delivery.Frame.IsKeyFrame ? new MotionDecoder(CodecOf(delivery, subscription.Session.Codec.ToString()), targetWidth: 160) : null;
            if (decoder is null)
                continue;
            // The parameter sets before every picture, because that is how they have to be for an Annex B decoder to get going from what came out of MP4.
            rebuilt.SetLength(0);
            if (delivery.ParameterSets is { } parameters)
                foreach (var parameter in parameters)
                {
                    rebuilt.Write(StartCode);
                    rebuilt.Write(parameter);
                }
            rebuilt.Write(delivery.Frame.AnnexB);
            decoder.Decode(rebuilt.ToArray(), (picture, width, height) =>
            {
                // The counter goes up for skipped pictures too, so the first decoded picture is
                // always analysed.
                if (decoded++ % every != 0)
                    return;
                analysed++;
                // Settings are read for every analysed picture, so a change takes effect on the
                // next one without restarting.
                var settings = _settings();
                var changed = _detector.Add(picture, width, height, settings.Sensitivity, settings.MinimumAreaPercent, settings.Cells, settings.Columns, settings.Rows);
                largest = Math.Max(largest, _detector.LastChange);
                if (changed)
                    SetMotion(_detector.Motion);
            });
        }
    }

    /// <summary>Telling H265 from H264 by the first NAL header, falling back to the session's codec name.</summary>
    private static string CodecOf(SubscribedFrame delivery, string fallback)
    {
        if (string.Equals(fallback, "Mpeg4", StringComparison.OrdinalIgnoreCase))
            return "MPEG4";
        var parameters = delivery.ParameterSets;
        var parameter = parameters is { Count: > 0 } ? parameters[0] : null;
        int header;
        if (parameter is { Length: > 0 })
            header = parameter[0];
        else
        {
            var annexB = delivery.Frame.AnnexB;
            var i = 0;
            while (i < annexB.Length && annexB[i] == 0) i++;
            // At least one byte has to follow the 00 00 01 start code to be read as the header. A
            // run of zeros, or no 01 after it, keeps the fallback.
            if (i >= annexB.Length - 1 || annexB[i] != 1) return fallback;
            header = annexB[i + 1];
        }
        // An H265 NAL header has its top bit clear, the type in bits 1 to 6 and, in the base layer
        // a camera sends, the layer id's top bit (bit 0) clear too - which tells it from an H264
        // SPS or IDR header with reference level 1 (0x27, 0x25). Types 16 to 21 are random access
        // pictures and 32 to 34 are VPS, SPS and PPS. Failing that, the H264 type is the low five
        // bits: 5 is an IDR picture, 7 an SPS and 8 a PPS. Any other header keeps the session's
        // codec name.
        return (header & 0x81) == 0 && ((header >> 1) & 0x3F) is >= 16 and <= 21 or >= 32 and <= 34
            ? "H265"
            : ((header & 0x1F) is 5 or 7 or 8 ? "H264" : fallback);
    }

    private void SetMotion(bool on)
    {
        // The handler is only called on a change. Its exceptions are logged so they cannot end the
        // watching.
        if (_reported == on) return;
        _reported = on;
        try { _onMotion(on); }
        catch (Exception ex) { _log.LogError(ex, "NVR motion handler failed"); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Join is skipped when called from the watching thread itself, which would otherwise wait
        // on itself. Otherwise it waits at most 5 s.
        if (_thread is not null && !ReferenceEquals(Thread.CurrentThread, _thread))
            _thread.Join(TimeSpan.FromSeconds(5));
    }
}
