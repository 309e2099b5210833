using System.Text;
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>PTZ and the tunnel to a camera, through NvrServer and the client library.</summary>
public class PtzTunnelTests : IClassFixture<NvrUnderTest>
{
    private readonly NvrUnderTest _nvr;

    /// <summary>
    /// xUnit builds this class once per test, but AddUser adds each name only once, so repeated
    /// construction on the shared fixture does not duplicate accounts.
    /// </summary>
    public PtzTunnelTests(NvrUnderTest nvr)
    {
        _nvr = nvr;
        nvr.AddUser("carl", "administrative");
        nvr.AddUser("dora");
        // eve is a viewer without the PTZ right; dora is a viewer with it; carl is administrative.
        nvr.AddUser("eve", ptz: false);
    }

    /// <summary>
    /// Matches the "pw-NAME" password AddUser gives each account.
    /// </summary>
    private NvrClient As(string name) => _nvr.Connect(name, "pw-" + name);
    /// <summary>
    /// Every PTZ request here targets the "standin" camera; only pan is set, tilt and zoom stay at
    /// zero.
    /// </summary>
    private static T Ptz<T>(NvrClient client, string action, string? preset = null, string? name = null, double pan = 0)
        => client.Request<T>(new PtzRequest("ptz", "standin", action, pan, Preset: preset, Name: name));

    [Fact]
    public void Viewer_MovesTheCamera_AndUsesItsPresets()
    {
        using var carl = As("carl");
        Ptz<PtzMessage>(carl, "move", pan: 0.5);
        // A home asked for before the move has gone drops it, so the move is seen first.
        NvrUnderTest.Until(() => _nvr.Camera.Control("/calls").Contains("ContinuousMove PanTilt=0.5,0 Zoom=0\n"));
        Ptz<PtzMessage>(carl, "stop");
        Ptz<PtzMessage>(carl, "home");
        // The savePreset reply's Action carries the new token as its second space-separated word.
        var saved = Ptz<PtzMessage>(carl, "savePreset", name: "Gate").Action.Split(' ')[1];
        var presets = Ptz<PtzPresetsMessage>(carl, "presets");
        Assert.Contains(presets.Presets, p => p.Token == saved && p.Name == "Gate");
        Assert.True(presets.CanEdit);
        // 8 comes from MaxPresets in the fixture's camera configuration.
        Assert.Equal(8, presets.MaxPresets);
        Ptz<PtzMessage>(carl, "gotoPreset", preset: saved);
        Ptz<PtzMessage>(carl, "removePreset", preset: saved);
        Assert.DoesNotContain(Ptz<PtzPresetsMessage>(carl, "presets").Presets, p => p.Token == saved);

        // Commands reach the camera after the replies, so the log is polled until the last
        // expected call appears before checking the others.
        NvrUnderTest.Until(() => _nvr.Camera.Control("/calls").Contains($"GotoPreset {saved}\n"));
        var calls = _nvr.Camera.Control("/calls");
        Assert.Contains("ContinuousMove PanTilt=0.5,0 Zoom=0\n", calls);
        Assert.Contains("GotoHomePosition\n", calls);
        Assert.Contains($"SetPreset {saved}\n", calls);
        Assert.Contains($"RemovePreset {saved}\n", calls);
    }

    [Fact]
    public void Hold_RefusesALowerRank_AndPtzNeedsTheRight()
    {
        using var carl = As("carl");
        using var dora = As("dora");
        using var eve = As("eve");
        // carl takes control freely, so no holder is reported; dora, of lower rank, is told carl
        // holds the camera.
        Assert.Null(Ptz<PtzMessage>(carl, "move", pan: 0.1).HeldBy);
        Assert.Equal("carl", Ptz<PtzMessage>(dora, "move", pan: -0.1).HeldBy);
        // Without the PTZ right eve may not move at all, and dora may move but not change presets.
        Assert.Contains("may not move", Assert.Throws<NvrException>(() => Ptz<PtzMessage>(eve, "move", pan: 0.1)).Message);
        Assert.Contains("may not change", Assert.Throws<NvrException>(() => Ptz<PtzMessage>(dora, "savePreset", name: "x")).Message);

        // A controller that goes quiet mid-move has the camera stopped for it.
        int Stops() => _nvr.Camera.Control("/calls").Split('\n').Count(c => c == "Stop");
        var before = Stops();
        Ptz<PtzMessage>(carl, "move", pan: 0.3);
        // carl sends no further command after this move, so a new Stop must appear within 5 s.
        NvrUnderTest.Until(() => Stops() > before, 5);
    }

    [Fact]
    public void Tunnel_ReachesTheCamerasWebPage()
    {
        using var client = _nvr.Connect();
        using var tunnel = client.OpenTunnel("standin");
        // The tunnel ends at the camera's ONVIF port.
        Assert.Equal(_nvr.Camera.OnvifPort, tunnel.Open.Port);
        // HTTP/1.0 without keep-alive lets ReadToEnd finish when the camera closes the connection.
        tunnel.Stream.Write("GET / HTTP/1.0\r\nHost: camera\r\n\r\n"u8);
        tunnel.Stream.Flush();
        var answer = new StreamReader(tunnel.Stream, Encoding.ASCII).ReadToEnd();
        Assert.StartsWith("HTTP/1.", answer);
        Assert.Contains("Camera stand-in", answer);
    }

    [Fact]
    public void PtzAndTunnel_RefuseACameraPastTheLicensedAllowance()
    {
        // Two profile-less cameras fill the built-in allowance of four; the fifth is not started.
        var extra = new[] { _nvr.CameraConfig("c3", "always"), _nvr.CameraConfig("c4", "always"), _nvr.CameraConfig("c5", "always") };
        // c3 and c4 get no profiles, so they take up allowance without streams; c5 keeps its
        // profile.
        extra[0].Profiles = [];
        extra[1].Profiles = [];
        lock (_nvr.Host.Config.Sync) _nvr.Host.Config.Cameras.AddRange(extra);
        // Reconcile applies the changed camera list to the running NVR.
        _nvr.Host.Cameras!.Reconcile();
        try
        {
            using var carl = As("carl");
            // A snapshot of the log, compared at the end, shows no refused request reached the
            // camera.
            var calls = _nvr.Camera.Control("/calls");
            var ptz = Assert.Throws<NvrException>(() => carl.Request<PtzMessage>(new PtzRequest("ptz", "c5", "move", 0.5)));
            Assert.Contains("c5 is not ready: Not licensed", ptz.Message);
            var tunnel = Assert.Throws<NvrException>(() => carl.OpenTunnel("c5"));
            Assert.Contains("c5 is not ready: Not licensed", tunnel.Message);
            Assert.Equal(calls, _nvr.Camera.Control("/calls"));
        }
        finally
        {
            // The extra cameras are removed and reconciled away even on failure, so other tests on
            // the shared fixture see the original two cameras.
            lock (_nvr.Host.Config.Sync) _nvr.Host.Config.Cameras.RemoveAll(extra.Contains);
            _nvr.Host.Cameras!.Reconcile();
        }
    }
}
