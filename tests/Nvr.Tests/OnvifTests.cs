using System.Xml.Linq;
using RTSPTools.Onvif;
using Xunit;

namespace Nvr.Tests;

/// <summary>The ONVIF classes against the camera stand-in, whose clock is an hour off the host's.</summary>
public class OnvifTests : IClassFixture<OnvifTests.Camera>
{
    public sealed class Camera : IDisposable
    {
        public CameraStandIn StandIn { get; } = new("--clock-offset 3600");
        public void Dispose() => StandIn.Dispose();
    }

    private readonly CameraStandIn _camera;
    public OnvifTests(Camera camera) => _camera = camera.StandIn;

    private OnvifSoapClient Open(string password = CameraStandIn.Password)
    {
        var client = new OnvifSoapClient("127.0.0.1", (ushort)_camera.OnvifPort, CameraStandIn.User, password);
        client.Open();
        return client;
    }

    private static readonly PtzCapabilities Ptz = new() { ProfileToken = "main", PanTilt = true, Zoom = true };

    [Fact]
    public void EventListener_ReportsTheEventsTheCameraRaises()
    {
        var events = new System.Collections.Concurrent.BlockingCollection<OnvifEvent>();
        using var listener = new OnvifEventListener("127.0.0.1", (ushort)_camera.OnvifPort, CameraStandIn.User, CameraStandIn.Password);
        listener.EventReceived += events.Add;
        listener.Start();
        var end = DateTime.UtcNow.AddSeconds(10);
        // Waits up to 10 s for the subscription, failing with the listener's State text as the
        // message so a stuck subscription shows where it stopped.
        while (!listener.Subscribed) { Assert.True(DateTime.UtcNow < end, listener.State); Thread.Sleep(50); }

        // Raising "true" and then "false" shows both values come through as strings in the event
        // data, each within 10 s.
        foreach (var value in new[] { "true", "false" })
        {
            _camera.Control("/raise?topic=motion&value=" + value);
            Assert.True(events.TryTake(out var seen, TimeSpan.FromSeconds(10)));
            Assert.Equal("tns1:RuleEngine/CellMotionDetector/Motion", seen!.Topic);
            Assert.Equal(value, seen.Data["IsMotion"]);
        }
    }

    [Fact]
    public void Ptz_MovesStopsGoesHome_AndKeepsPresets()
    {
        using var client = Open();
        OnvifPtz.ContinuousMove(client, Ptz, 0.5, -0.25, 0);
        OnvifPtz.Stop(client, Ptz);
        OnvifPtz.GotoHome(client, Ptz);
        var token = OnvifPtz.SetPreset(client, Ptz, "Gate", null);
        Assert.Contains(new PtzPresetEntry(token, "Gate"), OnvifPtz.GetPresets(client, Ptz));
        OnvifPtz.GotoPreset(client, Ptz, token);
        OnvifPtz.RemovePreset(client, Ptz, token);
        Assert.DoesNotContain(OnvifPtz.GetPresets(client, Ptz), p => p.Token == token);

        var calls = _camera.Control("/calls");
        Assert.Contains("ContinuousMove PanTilt=0.5,-0.25 Zoom=0", calls);
        // One substring holding all six lines proves the calls reached the camera in this order,
        // each once in a row, with the new token in each.
        Assert.Contains($"Stop\nGotoHomePosition\nSetPreset {token}\nGetPresets\nGotoPreset {token}\nRemovePreset {token}\n", calls);
    }

    [Fact]
    public void MotionGridAndRegions_AreWrittenAndReadBack()
    {
        using var client = Open();
        var grid = OnvifMotionGrid.Read(client);
        Assert.Equal((22, 18, 50), (grid.Columns, grid.Rows, grid.Sensitivity));
        Assert.All(grid.Cells, Assert.True);
        // With 22 columns, cell 23 is row 1, column 1, so one cell on each of the first two rows
        // is switched off.
        grid.Cells[0] = grid.Cells[23] = false;
        grid.Sensitivity = 70;
        var written = OnvifMotionGrid.Write(client, grid);
        // The grid returned by Write carries the new sensitivity; the cells are then checked by a
        // fresh Read.
        Assert.Equal(70, written.Sensitivity);
        Assert.Equal(grid.Cells, OnvifMotionGrid.Read(client).Cells);

        var regions = OnvifMotionRegions.Read(client);
        var region = Assert.Single(regions.Regions);
        Assert.Equal((0.25, 0.25), region.Points[0]);   // (-0.5, 0.5) with y up, as a fraction of the picture
        region.Points[0] = (0.75, 0.125);
        OnvifMotionRegions.Write(client, regions);
        Assert.Equal((0.75, 0.125), OnvifMotionRegions.Read(client).Regions[0].Points[0]);

        Assert.StartsWith("armed", OnvifMotionArm.Arm(client));
    }

    [Fact]
    public void AudioOutputsAndSnapshot_AreFound()
    {
        using var client = Open();
        var speaker = OnvifAudioOut.Detect(client, _camera.Url(), CameraStandIn.User, CameraStandIn.Password, out _)!;
        Assert.Equal((1, 50, false), (speaker.Outputs, speaker.OutputLevel, speaker.BackChannel));
        var jpeg = client.Snapshot()!;
        // A JPEG always begins with the start-of-image marker FF D8, so the first two bytes show
        // an image came back.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
    }

    [Fact]
    public void AlarmTopics_AreListedWithTheirItems()
    {
        var topics = Nvr.CameraAlarms.ReadTopics("127.0.0.1", _camera.OnvifPort, CameraStandIn.User, CameraStandIn.Password);
        var motion = Assert.Single(topics, t => t.Topic == "tns1:RuleEngine/CellMotionDetector/Motion");
        Assert.Equal(["VideoSourceConfigurationToken"], motion.SourceItems);
        Assert.Equal(["IsMotion"], motion.DataItems);
        Assert.Contains(topics, t => t.Topic == "tns1:Device/Trigger/DigitalInput");
    }

    [Fact]
    public void WrongPassword_IsRefusedWithTheCamerasAnswer()
    {
        var refused = Assert.Throws<InvalidOperationException>(() => Open("wrong"));
        Assert.Contains("Sender not authorized", refused.Message);
        // Unlike Open, constructing OnvifComms with a wrong password does not throw; it reports
        // Authenticated as false.
        Assert.False(new OnvifComms("127.0.0.1", (ushort)_camera.OnvifPort, CameraStandIn.User, "wrong").Authenticated);
    }
}

/// <summary>The rules the ONVIF classes rest on.</summary>
public class OnvifRulesTests
{
    [Fact]
    public void Faults_BecomeInvalidOperationWithTheirTexts()
    {
        // A SOAP 1.2 fault with a code, one subcode and one reason text.
        var reply = XDocument.Parse("<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope'><s:Body><s:Fault>" +
            "<s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>ter:InvalidArgVal</s:Value></s:Subcode></s:Code>" +
            "<s:Reason><s:Text>Bad token</s:Text></s:Reason></s:Fault></s:Body></s:Envelope>");
        var fault = Assert.Throws<InvalidOperationException>(() => OnvifSoapClient.ThrowOnFault(reply));
        // The message joins the code value, the subcode value and the reason text with " - " after
        // a "SOAP fault:" prefix.
        Assert.Equal("SOAP fault: s:Sender - ter:InvalidArgVal - Bad token", fault.Message);
    }

    [Fact]
    public void ClockOffset_IsHostTimeLessTheCameras_AndZeroWhenUnreadable()
    {
        // The camera time is built one hour behind the host, in whole seconds only.
        var camera = DateTime.UtcNow.AddHours(-1);
        var reply = XDocument.Parse($"<r><UTCDateTime><Time><Hour>{camera.Hour}</Hour><Minute>{camera.Minute}</Minute>" +
            $"<Second>{camera.Second}</Second></Time><Date><Year>{camera.Year}</Year><Month>{camera.Month}</Month>" +
            $"<Day>{camera.Day}</Day></Date></UTCDateTime></r>");
        // Dropping the camera's milliseconds and the time spent running can only add to the
        // offset, so 3599 to 3602 seconds is accepted around 3600.
        Assert.InRange(OnvifSoapClient.ClockOffset(reply).TotalSeconds, 3599, 3602);
        // A reply with no UTCDateTime yields zero rather than an exception.
        Assert.Equal(TimeSpan.Zero, OnvifSoapClient.ClockOffset(XDocument.Parse("<r/>")));
    }

    [Fact]
    public void GridCells_RoundTripThroughTheirPackedForm()
    {
        // 396 cells mixing every third cell set with a solid run past 300, so both scattered and
        // repeated values round-trip through the packed form.
        var cells = Enumerable.Range(0, 22 * 18).Select(i => i % 3 == 0 || i > 300).ToArray();
        Assert.Equal(cells, OnvifMotionGrid.DecodeCells(OnvifMotionGrid.EncodeCells(cells), cells.Length));
    }
}
