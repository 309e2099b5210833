/*
 * EventsNvr builds on NvrUnderTest through a config hook: camera "quiet" takes its motion from the
 * camera, with 2 seconds kept before and 1 after, and gets an alarm rule "door" on the digital
 * input topic that records and mails. Camera "standin" has its motion detected on the NVR. Mail
 * goes to an SmtpStandIn on loopback, at most one every 10 minutes, with a snapshot attached. The
 * tests raise events through the camera's control page, wait with Until, and read what the NVR
 * journalled through listEvents and listRecordings.
 */
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>The NVR with a camera recording on events (its own motion, and an alarm rule that
/// records and sends e-mail), and one whose motion is to be found on the NVR.</summary>
public sealed class EventsNvr : NvrUnderTest
{
    /// <summary>
    /// The SMTP process is created first so that its port can be written into the config the base
    /// constructor receives.
    /// </summary>
    public EventsNvr() : this(new SmtpStandIn()) { }

    private EventsNvr(SmtpStandIn smtp) : base(config =>
    {
        var quiet = config.Cameras.Single(c => c.Id == "quiet");
        quiet.Motion = new MotionSettings { Source = MotionSources.Camera, PreMotionSeconds = 2, PostMotionSeconds = 1 };
        quiet.Alarms.Add(new AlarmRule { Id = "door", Name = "Door", Topic = "tns1:Device/Trigger/DigitalInput", Record = true, Email = true });
        config.Email = new EmailSettings { Server = "127.0.0.1", Port = smtp.Port, UseSsl = false, FromAddress = "nvr@example.org",
            Recipients = ["ops@example.org"], MinutesBetween = 10, AttachSnapshot = true };
        var server = config.Cameras.Single(c => c.Id == "standin");
        server.Motion = new MotionSettings { Source = MotionSources.Server };
    }) => Smtp = smtp;

    public SmtpStandIn Smtp { get; }

    public override void Dispose()
    {
        // The NVR is disposed before the SMTP process it mails to.
        base.Dispose();
        Smtp.Dispose();
    }
}

public class EventTests : IClassFixture<EventsNvr>
{
    private readonly EventsNvr _nvr;
    public EventTests(EventsNvr nvr) => _nvr = nvr;

    private List<EventInfo> Events(NvrClient client, string kind)
        => client.Request<EventListMessage>(new ListEventsRequest("listEvents", "quiet")).Events.Where(e => e.Kind == kind).ToList();

    [Fact]
    public void CameraMotion_IsRecordedFromBeforeItUntilAfterIt_AndListedAsMotion()
    {
        var main = _nvr.Host.Cameras!.Find("quiet")!.MainProfile!;
        using var client = _nvr.Connect();
        // Waits until the main profile is connected and the camera's event subscription is in
        // place, so the motion raised below is raised only once the NVR is subscribed.
        NvrUnderTest.Until(() => main.Connected && main.Camera.MotionListenerState == "Subscribed");
        // Three seconds of footage is more than the 2 pre-motion seconds, which lets the recording
        // start at least a second before the motion, as checked below.
        Thread.Sleep(3000);   // pre-event footage to keep
        _nvr.Camera.Control("/raise?topic=motion&value=true");
        NvrUnderTest.Until(() => main.IsRecording);
        Thread.Sleep(2000);
        _nvr.Camera.Control("/raise?topic=motion&value=false");
        // Waits until recording has stopped and every motion event has been given an end time.
        NvrUnderTest.Until(() => !main.IsRecording && Events(client, EventKinds.Motion).All(e => e.EndUtc != null));

        var motion = Assert.Single(Events(client, EventKinds.Motion));
        Assert.True(motion.Recorded);
        var list = client.Request<RecordingListMessage>(new ListRecordingsRequest("listRecordings", "quiet", "main"));
        Assert.Contains(list.Clips!, c => c.Kind == ClipKinds.Motion);
        // With PreMotionSeconds 2 and PostMotionSeconds 1, the first recorded span must begin at
        // least 1 second before the motion and the last must end at least 1 second after it.
        Assert.True(list.Recordings[0].StartUtc <= motion.StartUtc.AddSeconds(-1), "the recording starts before the motion");
        Assert.True(list.Recordings[^1].EndUtc >= motion.EndUtc!.Value.AddSeconds(1), "and ends after it");
    }

    [Fact]
    public void AlarmRule_JournalsRecords_AndSendsOneMailWithTheSnapshot()
    {
        using var client = _nvr.Connect();
        var camera = _nvr.Host.Cameras!.Find("quiet")!;
        NvrUnderTest.Until(() => camera.MotionListenerState == "Subscribed");
        _nvr.Camera.Control("/raise?topic=input&value=true");
        // One alarm event and active recording are awaited, then the SMTP output is awaited until
        // it contains a JPEG part, which is the snapshot.
        NvrUnderTest.Until(() => Events(client, EventKinds.Alarm).Count == 1 && camera.Recording);
        NvrUnderTest.Until(() => _nvr.Smtp.Printed.Contains("image/jpeg"));

        // Again within MinutesBetween: journalled, but no second mail.
        _nvr.Camera.Control("/raise?topic=input&value=false");
        // The first alarm must be closed before the input is raised again, so that the second
        // raise is journalled as a second event.
        NvrUnderTest.Until(() => Events(client, EventKinds.Alarm)[0].EndUtc != null);
        _nvr.Camera.Control("/raise?topic=input&value=true");
        NvrUnderTest.Until(() => Events(client, EventKinds.Alarm).Count == 2);
        // Two seconds give a second mail time to show up if one were sent.
        Thread.Sleep(2000);
        // Splitting on the separator yields one more piece than there are messages, so a single
        // message gives 2 pieces and a count of 1.
        var mails = _nvr.Smtp.Printed.Split("---------- MESSAGE FOLLOWS ----------").Length - 1;
        Assert.Equal(1, mails);
        Assert.Contains("Door - quiet", _nvr.Smtp.Printed);
        _nvr.Camera.Control("/raise?topic=input&value=false");
        NvrUnderTest.Until(() => Events(client, EventKinds.Alarm).All(e => e.EndUtc != null));
    }

    [Fact]
    public void ServerMotion_WithoutFfmpeg_SaysSo_AndTheCameraStillRecords()
    {
        var camera = _nvr.Host.Cameras!.Find("standin")!;
        // With motion detected on the NVR and no FFmpeg, the camera must still record, with its
        // status naming NVR motion detection and NvrMotion.State naming FFmpeg.
        NvrUnderTest.Until(() => camera.Recording && camera.Status.Contains("motion detection on the NVR"));
        Assert.Contains("FFmpeg", camera.NvrMotion.State);
    }
}
