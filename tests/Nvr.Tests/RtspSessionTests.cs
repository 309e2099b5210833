/*
 * Exercises RtspSession against a CameraStandIn process: connecting, learning the codec, picture
 * size and offered audio, recording into rotated MP4 files, handing frames to subscribers,
 * recording frames fed in by hand, and reporting refusals. The RtspSessionTests class shares one
 * camera through an xUnit class fixture. The reconnect and TLS classes each build their own
 * camera, so stopping or reconfiguring it cannot disturb the others. Waits go through events or
 * timed polling. The length of each recording comes from fixed sleeps of 2.5 seconds.
 */
using RTSPTools;
using Xunit;

namespace Nvr.Tests;

/// <summary>RtspSession against the camera stand-in, as ProfileStream uses it.</summary>
public class RtspSessionTests : IClassFixture<RtspSessionTests.Camera>
{
    /// <summary>
    /// xUnit creates one Camera before the first test of the class and disposes it after the last,
    /// so the camera process lives for the whole class.
    /// </summary>
    public sealed class Camera : IDisposable
    {
        public CameraStandIn StandIn { get; } = new();
        public void Dispose() => StandIn.Dispose();
    }

    private readonly CameraStandIn _camera;
    public RtspSessionTests(Camera camera) => _camera = camera.StandIn;

    /// <summary>
    /// Polls every 50 ms and fails the test once the deadline has passed; the check runs only while
    /// the condition is still false, so a condition that turns true on the last poll still passes.
    /// </summary>
    private static void Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void Session_Connects_LearnsTheStream_AndRecordsSegmentsFromAKeyFrame()
    {
        // Each run records into a new temporary folder, so files left from earlier runs cannot
        // satisfy the size checks.
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var session = new RtspSession(_camera.Url(), CameraStandIn.User, CameraStandIn.Password) { RecordAudio = true };
        var connected = new ManualResetEventSlim();
        // The handler is attached before Start so that a Connected raised quickly on another
        // thread is not missed.
        session.Connected += (_, _) => connected.Set();
        session.Start();
        Assert.True(connected.Wait(TimeSpan.FromSeconds(15)));
        // Connected alone does not mean the stream has been described; StreamInfo is awaited on
        // its own before codec and size are read.
        Until(() => session.StreamInfo != null);
        Assert.Equal(RecordingCodec.H264, session.Codec);
        Assert.Equal((640, 360), (session.StreamInfo.Width, session.StreamInfo.Height));
        Assert.Contains(session.OfferedAudio!, t => t.Codec == "PCMA" && t.SampleRate == 8000);

        // The out reason doubles as the assertion message, so a refused start reports why.
        Assert.True(session.StartRecording(new RecordingOptions { FilePath = Path.Combine(folder, "1.mp4") }, out var why), why);
        Thread.Sleep(2500);
        // Rotating switches to 2.mp4 while recording goes on; the 10 000-byte floor below then
        // checks that each file got real video and not only headers.
        Assert.True(session.RotateRecording(new RecordingOptions { FilePath = Path.Combine(folder, "2.mp4") }, out why), why);
        Thread.Sleep(2500);
        Assert.True(session.StopRecording(out why), why);

        // Because RecordAudio was set, the offered PCMA track at 8000 Hz is recorded with the alaw
        // sample entry.
        Assert.Equal("alaw", session.RecordedAudio?.SampleEntry);
        foreach (var name in new[] { "1.mp4", "2.mp4" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, name));
            Assert.True(bytes.Length > 10_000, name + " holds " + bytes.Length + " bytes");
            // An MP4 begins with a box whose 4-byte size comes before its 4-byte type, so bytes 4
            // to 7 spell ftyp.
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
        }
    }

    /// <summary>
    /// H.264 streams carry two parameter sets (SPS, PPS) and H.265 streams three (VPS, SPS, PPS);
    /// these are the counts the first frame must bring.
    /// </summary>
    [Theory]
    [InlineData("h264", RecordingCodec.H264, 2)]
    [InlineData("h265", RecordingCodec.H265, 3)]
    public void Subscriber_GetsFramesFromAKeyFrame_WithTheParameterSetsFirst(string path, RecordingCodec codec, int sets)
    {
        using var session = new RtspSession(_camera.Url(path), CameraStandIn.User, CameraStandIn.Password);
        session.Start();
        var subscription = session.Subscribe(out _)!;
        SubscribedFrame frame = default;
        // The first frame a subscriber gets must be a key frame with the parameter sets attached,
        // so a decoder can start from it.
        Assert.True(subscription.TryWaitNext(TimeSpan.FromSeconds(15), ref frame));
        Assert.Equal(codec, session.Codec);
        Assert.True(frame.Frame.IsKeyFrame);
        Assert.Equal(sets, frame.ParameterSets!.Count);
        // Later frames carry no parameter sets and, on an unbroken stream, no discontinuity flag.
        Assert.True(subscription.TryWaitNext(TimeSpan.FromSeconds(5), ref frame));
        Assert.Null(frame.ParameterSets);
        Assert.False(frame.Discontinuity);
        subscription.Dispose();
        // Disposing the subscription removes it from the session, bringing the count back to zero.
        Assert.Equal(0, session.SubscriberCount);
    }

    [Fact]
    public void ManualFeed_RecordsWhatIsSubmitted()
    {
        using var live = new RtspSession(_camera.Url(), CameraStandIn.User, CameraStandIn.Password);
        live.Start();
        var subscription = live.Subscribe(out _)!;
        SubscribedFrame frame = default;
        var frames = new List<SubscribedFrame>();
        while (frames.Count < 40 && subscription.TryWaitNext(TimeSpan.FromSeconds(15), ref frame)) frames.Add(frame);

        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "manual.mp4");
        // A session built from ManualStreamOptions has no camera behind it: its frames come only
        // through SubmitEncoded, in Annex B form.
        using var manual = new RtspSession(new ManualStreamOptions { Name = "fed", Codec = RecordingCodec.H264, NominalFrameRate = 15,
            ParameterSets = frames[0].ParameterSets });
        manual.Start();
        Assert.True(manual.StartRecording(new RecordingOptions { FilePath = file }, out var why), why);
        foreach (var f in frames) Assert.True(manual.SubmitEncoded(f.Frame.AnnexB, out why), why);
        Assert.True(manual.StopRecording(out why), why);
        // The manual session learns width and height from what was submitted, matching the
        // camera's 640 by 360.
        Assert.Equal((640, 360), (manual.StreamInfo.Width, manual.StreamInfo.Height));
        Assert.True(new FileInfo(file).Length > 10_000);
    }

    /// <summary>
    /// Each row pairs a path or password with the refusal it causes: a wrong password, a path with
    /// no stream, and a stream whose media the session cannot record.
    /// </summary>
    [Theory]
    [InlineData("h264", "wrong", DisconnectReason.AuthenticationFailed)]
    [InlineData("nothing", CameraStandIn.Password, DisconnectReason.NotFound)]
    [InlineData("jpeg", CameraStandIn.Password, DisconnectReason.NoSupportedMedia)]
    public void Refusal_IsReportedWithItsReason_AndNotRetried(string path, string password, DisconnectReason reason)
    {
        using var session = new RtspSession(_camera.Url(path), CameraStandIn.User, password);
        ConnectionEventArgs? gone = null;
        var done = new ManualResetEventSlim();
        session.Disconnected += (_, e) => { gone = e; done.Set(); };
        session.Start();
        Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
        Assert.Equal(reason, gone!.Reason);
        // IsRetryable false marks the refusal as final, so the session does not keep trying.
        Assert.False(gone.IsRetryable);
    }
}

/// <summary>A camera that goes away and comes back; its own stand-in, so the others are not disturbed.</summary>
public class RtspReconnectTests
{
    [Fact]
    public void StoppedCamera_IsReconnectedWhenItComesBack()
    {
        // A camera of its own, so stopping it here leaves the shared fixture alone.
        using var camera = new CameraStandIn("");
        // The short stale threshold and reconnect delay keep both the loss and the comeback inside
        // the waits below.
        using var session = new RtspSession(camera.Url(), CameraStandIn.User, CameraStandIn.Password,
            staleThreshold: TimeSpan.FromSeconds(3), reconnectDelay: TimeSpan.FromSeconds(1));
        // A semaphore rather than an event, so the Connected after the restart is counted apart
        // from the first one.
        var connected = new SemaphoreSlim(0);
        var lost = new ManualResetEventSlim();
        session.Connected += (_, _) => connected.Release();
        // Only a retryable disconnect counts as the loss, since a final one would be followed by
        // no reconnect.
        session.Disconnected += (_, e) => { if (e.IsRetryable) lost.Set(); };
        session.Start();
        Assert.True(connected.Wait(TimeSpan.FromSeconds(15)));

        camera.Stop();
        Assert.True(lost.Wait(TimeSpan.FromSeconds(15)));
        camera.Start();
        Assert.True(connected.Wait(TimeSpan.FromSeconds(20)));
    }
}

/// <summary>A camera that speaks RTSP over TLS; its own stand-in, started with --tls.</summary>
public class RtspsSessionTests
{
    [Fact]
    public void Session_RecordsFromAnRtspsAddress()
    {
        using var camera = new CameraStandIn("--tls");
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tls.mp4");
        // The rtsps scheme selects RTSP over TLS; the rest of the address is the one the camera
        // gives.
        using var session = new RtspSession(camera.Url().Replace("rtsp://", "rtsps://"), CameraStandIn.User, CameraStandIn.Password);
        session.Start();
        // Uses the shared NvrUnderTest.Until, since the private poller belongs to
        // RtspSessionTests.
        NvrUnderTest.Until(() => session.StreamInfo != null, 15);
        Assert.True(session.StartRecording(new RecordingOptions { FilePath = file }, out var why), why);
        Thread.Sleep(2500);
        Assert.True(session.StopRecording(out why), why);
        Assert.True(new FileInfo(file).Length > 10_000);
    }
}
