using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RTSPTools;

namespace Nvr;

/// <summary>
/// Builds a one-line "connect and find video" test for the console's "Check" button.
/// Reuses the live-stream path's RtspSession/RingSubscription rather than a second, parallel
/// parser just for reporting pass/fail.
///
/// This is a one-shot, short-lived session - connect, wait for the first usable frame, then
/// dispose - it deliberately does NOT use SessionManager's per-profile session registry, which
/// exists for long-running live streaming.
/// </summary>
internal static class ProfileTester
{
    /// <summary>
    /// Run one test to completion. Any refusal is reported as a <c>ProfileTestMessage</c> with
    /// <c>Ok=false</c> and a plain-English reason instead of an exception, so the console never
    /// shows an error or stack trace to an untechnical user. Bounded by <paramref name="timeout"/>.
    /// </summary>
    public static ProfileTestMessage Test(string url, string user, string password,
                                          TimeSpan timeout, ILoggerFactory loggers)
    {
        Stopwatch clock = Stopwatch.StartNew();

        // RtspSession.Disconnected may fire more than once per session. Only the FIRST failure
        // seen is kept, since it is the one that explains why the connection went wrong.
        string? failure = null;
        using ManualResetEventSlim failed = new(initialState: false);

        using RtspSession session = new(url, user, password, staleThreshold: TimeSpan.FromSeconds(10), loggers);

        session.Disconnected += (_, e) =>
        {
            if (!e.IsFailure) return;
            if (failure is null)
                failure = e.Message;
            // The handler can fire on the worker thread after the test returned and disposed the
            // event, and that late call must not throw.
            try { failed.Set(); }
            catch (ObjectDisposedException) { /* test already finished and disposed the session */ }
        };

        try
        {
            // Network-level failures arrive through Disconnected above, on the session's worker
            // thread, so the wait below has to watch both.
            session.Start();
            RingSubscription? sub = session.Subscribe(out string whyNot);
            if (sub is null)
                return Fail(whyNot);

            SubscribedFrame frame = default;
            try
            {
                while (clock.Elapsed < timeout)
                {
                    // The short 200 ms wait lets the loop check the failure flag and the overall
                    // timeout about five times a second.
                    if (sub.TryWaitNext(TimeSpan.FromMilliseconds(200), ref frame))
                    {
                        // Rounded to one decimal, so 1.234 s becomes 1.2 in both the text and the
                        // Seconds field.
                        double seconds = Math.Round(clock.Elapsed.TotalSeconds, 1);
                        VideoStreamInfo? info = session.StreamInfo;
                        // Known sample-entry names map to plain codec names, and anything else
                        // falls back to the session's own codec name in capitals.
                        string codec = info?.SampleEntryType switch
                        {
                            "hvc1" or "hev1" => "H265",
                            "avc1" or "avc3" => "H264",
                            "mp4v" => "MPEG4",
                            _ => session.Codec.ToString().ToUpperInvariant()
                        };
                        int width = info?.Width ?? 0;
                        int height = info?.Height ?? 0;

                        return new ProfileTestMessage(
                            Type: "profileTest",
                            Ok: true,
                            Text: $"It works: video came {seconds:0.0} s after connecting" +
                                  (width > 0 ? $", {width}x{height} {codec}." : ", " + codec + "."),
                            Width: width,
                            Height: height,
                            Codec: codec,
                            Seconds: seconds);
                    }

                    // A closed subscription or a reported failure will never yield a frame, so the
                    // loop stops early instead of polling until the timeout.
                    if (failed.IsSet || sub.IsClosed)
                        break;
                }
            }
            finally
            {
                sub.Dispose();
            }

            // A failure seen during the wait explains the missing video better than the generic
            // timeout text below.
            if (failure is not null) return Fail(failure);

            // No frame, no error - the camera accepted the connection, but nothing usable arrived
            // before the timeout (for example a camera that ignores an unsupported resolution= and
            // then simply never sends a picture).
            string hint = url.Contains("resolution=", StringComparison.OrdinalIgnoreCase)
                ? " The camera may not offer the size this address asks for (resolution=) - try one of the sizes its own web page lists."
                : "";
            return Fail($"The camera accepted the connection but sent no video within {timeout.TotalSeconds:0} s.{hint}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure reported through Disconnected is preferred over the exception, since it is
            // usually the cause and the exception only the result.
            return Fail(failure ?? ex.Message);
        }
    }

    /// <summary>
    /// A blank or whitespace-only reason still yields a readable sentence, and a failed result
    /// always carries zero size, an empty codec and zero seconds.
    /// </summary>
    private static ProfileTestMessage Fail(string why) => new(
        Type: "profileTest",
        Ok: false,
        Text: string.IsNullOrWhiteSpace(why)
            ? "It does not work (no reason given)."
            : "It does not work: " + why.Trim(),
        Width: 0,
        Height: 0,
        Codec: "",
        Seconds: 0);
}
