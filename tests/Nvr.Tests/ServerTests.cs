/*
 * Runs the NVR from the NvrUnderTest fixture, which records a camera named standin and also
 * configures one named quiet. Each test checks it through the client library: journal listings
 * after a file rotates, live viewing, per-day listing, playback, fetching, reading a recorded file
 * directly, and the limits on an admin still using its default password. All tests share the one
 * running NVR, so they wait for the state they need with NvrUnderTest.Until.
 */
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>The NVR recording the camera stand-in and serving a viewer through the client library.</summary>
public class ServerTests : IClassFixture<NvrUnderTest>
{
    private readonly NvrUnderTest _nvr;
    public ServerTests(NvrUnderTest nvr) => _nvr = nvr;

    /// <summary>
    /// Lists a camera's main-profile recordings through the generic Request call.
    /// </summary>
    private RecordingListMessage Recordings(NvrClient client, string camera)
        => client.Request<RecordingListMessage>(new ListRecordingsRequest("listRecordings", camera, "main"));

    [Fact]
    public void Cameras_AreRecordedBySchedule_InSegmentsTheJournalLists()
    {
        var folder = Path.Combine(_nvr.Directory, "recordings", "standin", "main");
        // Waits for the first MP4 under the camera's main-profile folder, searching every
        // subfolder.
        NvrUnderTest.Until(() => System.IO.Directory.Exists(folder) && System.IO.Directory.EnumerateFiles(folder, "*.mp4", SearchOption.AllDirectories).Any());
        // The next pass starts a new file, and the one it closes goes into the journal.
        Thread.Sleep(3000);
        // RotateSoon closes the current file, and only then does it reach the journal, so the
        // listing below is polled.
        _nvr.Host.Cameras!.Find("standin")!.MainProfile!.RotateSoon();
        using var client = _nvr.Connect();
        NvrUnderTest.Until(() => Recordings(client, "standin").Recordings.Count > 0);
        var recording = Recordings(client, "standin").Recordings[0];
        Assert.True(recording.Bytes > 10_000 && recording.EndUtc > recording.StartUtc);

        // On events only, with no event, nothing is recorded.
        Assert.Equal('E', _nvr.Host.Cameras.Find("quiet")!.ScheduleModeNow);
        Assert.False(System.IO.Directory.Exists(Path.Combine(_nvr.Directory, "recordings", "quiet")));
        Assert.Empty(Recordings(client, "quiet").Recordings);
    }

    [Fact]
    public void Viewer_SeesTheCameras_AndWatchesOneLive()
    {
        using var client = _nvr.Connect();
        // Cameras come back in the order standin, then quiet.
        Assert.Equal(["standin", "quiet"], client.Cameras.Cameras.Select(c => c.Id));
        Assert.False(client.PasswordChangeRequired);

        using var stream = client.OpenStream("standin");
        Assert.Equal(("H264", 640, 360), (stream.Start.Codec, stream.Start.Width, stream.Start.Height));
        var frames = new List<(bool Key, bool Sets)>();
        // Reading runs on a task so the wait below can bound it; disposing the stream from inside
        // the callback after 20 frames ends Run.
        var reading = Task.Run(() => stream.Run((in NvrVideoFrame f) =>
        {
            lock (frames) frames.Add((f.IsKeyFrame, f.HasParameterSets));
            if (frames.Count >= 20) stream.Dispose();
        }));
        Assert.True(reading.Wait(TimeSpan.FromSeconds(20)));
        // The first live frame must be a key frame carrying parameter sets.
        Assert.Equal((true, true), frames[0]);
        Assert.True(frames.Count >= 20);
    }

    [Fact]
    public void Recordings_AreListedByDay_PlayedBack_AndFetched()
    {
        var main = _nvr.Host.Cameras!.Find("standin")!.MainProfile!;
        NvrUnderTest.Until(() => main.IsRecording);
        Thread.Sleep(4000);
        main.RotateSoon();
        using var client = _nvr.Connect();
        NvrUnderTest.Until(() => Recordings(client, "standin").Recordings.Count > 0);
        var recording = Recordings(client, "standin").Recordings[^1];

        var day = recording.StartUtc.Date;
        // Only the recording's own day is expected to show as recorded.
        var days = client.Request<RecordingDaysMessage>(new ListRecordingDaysRequest("listRecordingDays", "standin",
            [day.AddDays(-1), day, day.AddDays(1), day.AddDays(2)]));
        Assert.Equal([false, true, false], days.Recorded);

        using var playback = NvrStream.OpenPlayback("127.0.0.1", _nvr.Port, NvrUnderTest.Viewer, NvrUnderTest.ViewerPassword,
            _ => true, "standin", recording.StartUtc, recording.EndUtc, 1.0, "main");
        var played = 0;
        var why = playback.Run((in NvrVideoFrame _) => played++);
        Assert.True(played > 10, $"{played} frames played: {why}");

        using var pool = new NvrRecordings("127.0.0.1", _nvr.Port, NvrUnderTest.Viewer, NvrUnderTest.ViewerPassword, _ => true);
        var fetched = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Fetch returns null on success and hands frames over without pacing, so it must finish
        // within the recorded span and yield nearly as many frames as playback, two fewer at most.
        Assert.Null(pool.Fetch("standin", "main", recording.StartUtc, recording.EndUtc, null, (in NvrVideoFrame _) => fetched++));
        Assert.True(fetched >= played - 2, $"{fetched} frames fetched, {played} played");
        Assert.True(clock.Elapsed < recording.EndUtc - recording.StartUtc, "a fetch does not wait out the recorded time");

        // A file measured first still gives its frames.
        var path = _nvr.Host.Cameras.Journal!.Recordings("standin", "main", recording.StartUtc, recording.EndUtc)[0].Path;
        using var file = RecordedFile.Open(path);
        // ScanDuration reads through the file first; Frames must still yield frames after it.
        Assert.True(file.ScanDuration() > TimeSpan.Zero);
        Assert.NotEmpty(file.Frames());
    }

    [Fact]
    public void Admin_OnTheDefaultPassword_GetsNoCameras_UntilItIsChanged()
    {
        // The admin still on its default password must change it first: it sees no cameras and a
        // recording listing is refused.
        using var admin = _nvr.Connect("admin", "login123!");
        Assert.True(admin.PasswordChangeRequired);
        Assert.Empty(admin.Cameras.Cameras);
        Assert.Throws<NvrException>(() => admin.Request<RecordingListMessage>(new ListRecordingsRequest("listRecordings", "standin")));
    }
}
