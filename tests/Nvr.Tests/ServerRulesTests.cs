/*
 * Checks, without any camera, the rules that server jobs depend on. These are the recording mode a
 * schedule gives at a local time, credential removal from logged addresses, salted password
 * hashes, session tokens bound to a password, licence checks and the built-in camera allowance,
 * login lockout, and alarm timing. Most tests call static helpers or build CameraManager,
 * NvrServer or CameraAlarms directly. Those that need a config load it from a new temporary
 * folder, so tests do not share stored state.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>The rules the server's jobs rest on.</summary>
public class ServerRulesTests
{
    [Fact]
    public void ScheduleSlot_IsTheDayByDayOfWeek_AndTheHalfHourOfLocalTime()
    {
        // Seven days of 48 half-hour slots, indexed by DayOfWeek, so Sunday is entry 0.
        var days = Enumerable.Repeat(new string('-', 48), 7).ToList();
        // Sunday: slots 0 to 26 off, slot 27 on events, slots 28 to 47 continuous.
        days[(int)DayOfWeek.Sunday] = new string('-', 27) + "E" + new string('C', 20);
        var schedule = new RecordingSchedule { Days = days };
        // 13:45 falls in slot 13 × 2 + 1 = 27, hence E.
        Assert.Equal('E', CameraManager.SlotOf(schedule, new DateTime(2026, 12, 13, 13, 45, 0)));   // a Sunday, slot 27
        // 14:00 is slot 28, the first C.
        Assert.Equal('C', CameraManager.SlotOf(schedule, new DateTime(2026, 12, 13, 14, 0, 0)));
        // The following day is a Monday, whose slots are all dashes.
        Assert.Equal('-', CameraManager.SlotOf(schedule, new DateTime(2026, 12, 14, 14, 0, 0)));
        // The only entry is Sunday's and has just two slots, so slot 28 falls past its end and
        // reads as off rather than failing.
        Assert.Equal('-', CameraManager.SlotOf(new RecordingSchedule { Days = ["CC"] }, new DateTime(2026, 12, 13, 14, 0, 0)));
        // Always() gives C at any time, checked here at the current moment.
        Assert.Equal('C', CameraManager.SlotOf(RecordingSchedule.Always(), DateTime.Now));
    }

    [Fact]
    public void Addresses_AreLoggedWithoutTheirCredentials()
    {
        // The whole user part up to the last @ before the host is hidden, so a password that
        // itself holds an @ is still removed.
        Assert.Equal("rtsp://***@127.0.0.1:8554/h265", ProfileStream.Redact("rtsp://admin:se@cret@127.0.0.1:8554/h265"));
        // An @ in the path is not a user part, so an address without credentials is left
        // unchanged.
        Assert.Equal("rtsp://127.0.0.1:8554/a@b", ProfileStream.Redact("rtsp://127.0.0.1:8554/a@b"));
    }

    [Fact]
    public void Passwords_AreSaltedHashesThatCarryTheirIterations()
    {
        var hash = PasswordHasher.Hash("secret", 1000);
        // Two hashes of one password differ, which shows a fresh salt each time; the iteration
        // count is stored between dollar signs so Verify can reuse it.
        Assert.NotEqual(hash, PasswordHasher.Hash("secret", 1000));
        Assert.Contains("$1000$", hash);
        Assert.True(PasswordHasher.Verify("secret", hash));
        Assert.False(PasswordHasher.Verify("Secret", hash));
        // A null or malformed hash fails verification instead of throwing.
        Assert.False(PasswordHasher.Verify("secret", null));
        Assert.False(PasswordHasher.Verify("secret", "not a hash"));
    }

    [Fact]
    public void SessionTokens_HoldOnlyForTheSameUserAndPassword()
    {
        var tokens = new SessionTokens();
        var ann = new UserAccount { Name = "ann", PasswordHash = "h1" };
        var (token, session) = tokens.Issue(ann);
        tokens.Done(session);
        // User names match without regard to case, so ANN finds ann.
        Assert.Equal(SessionTokens.Check.Valid, tokens.Use(token, "ANN", ann, out _));
        Assert.Equal(SessionTokens.Check.Unknown, tokens.Use("made-up", "ann", ann, out _));

        // A changed password ends the session for good.
        var changed = new UserAccount { Name = "ann", PasswordHash = "h2" };
        // The token is bound to the password hash it was issued under; a different hash reports
        // Expired.
        Assert.Equal(SessionTokens.Check.Expired, tokens.Use(token, "ann", changed, out _));
        // The token stays Expired even when the old account is shown again, so a changed password
        // cannot be undone to revive it.
        Assert.Equal(SessionTokens.Check.Expired, tokens.Use(token, "ann", ann, out _));
    }

    [Fact]
    public void Licences_AreRefusedUnlessSignedForThisSystem_AndCamerasPastTheAllowanceDoNotRun()
    {
        Assert.Null(LicenseCodec.Read("nonsense", "ID", out var why));
        Assert.Contains("not a license code", why);
        // A payload joined by a dot to a signature the test made up; it is refused for its
        // signature, not its format.
        var forged = Convert.ToBase64String("{\"serial\":\"X1\",\"systemId\":\"ID\",\"cameras\":64}"u8.ToArray()) + "." + Convert.ToBase64String(new byte[64]);
        Assert.Null(LicenseCodec.Read(forged, "ID", out why));
        Assert.Contains("signature does not check", why);

        // With no licence, the built-in allowance: four enabled cameras run, the fifth does not.
        var config = NvrConfig.Load(Directory.CreateTempSubdirectory().FullName);
        config.Cameras.Add(new CameraConfig { Id = "off", Enabled = false });
        // Five enabled cameras plus one disabled one: the disabled camera does not count, so c1 to
        // c4 fit the allowance and c5 does not.
        for (var i = 1; i <= 5; i++) config.Cameras.Add(new CameraConfig { Id = "c" + i });
        using var cameras = new CameraManager(config, NullLoggerFactory.Instance);
        cameras.Reconcile();
        Assert.Equal("Disabled", cameras.Find("off")!.Status);
        // c4 passes licensing and stops only for lacking profiles.
        Assert.Equal("No profiles", cameras.Find("c4")!.Status);
        Assert.StartsWith("Not licensed", cameras.Find("c5")!.Status);
    }

    [Fact]
    public void WrongPasswords_ShutTheAddressOut_ForTheLockoutTime()
    {
        var config = NvrConfig.Load(Directory.CreateTempSubdirectory().FullName);
        // Port 0 lets the system pick a free port, read back through server.Port.
        config.Server.Port = 0;
        config.Server.ListenAddress = "127.0.0.1";
        config.Server.LockoutSeconds = 3;
        config.Users.Add(new UserAccount { Name = "ann", PasswordHash = PasswordHasher.Hash("right"), Cameras = ["*"] });
        using var cameras = new CameraManager(config, NullLoggerFactory.Instance);
        using var certificate = ServerCertificate.LoadOrCreate(config, NullLogger.Instance);
        using var server = new NvrServer(config, cameras, certificate, NullLoggerFactory.Instance);
        server.Start();
        // The callback returns true for every certificate, so the server's generated one is
        // accepted.
        NvrClient Login(string password) => NvrClient.Connect("127.0.0.1", server.Port, "ann", password, _ => true);

        // Each of five wrong passwords gets the plain wrong-credentials message; after them even
        // the right password is refused.
        for (var i = 0; i < 5; i++)
            Assert.Contains("user name or password is wrong", Assert.Throws<NvrException>(() => Login("wrong" + i)).Message);
        Assert.Throws<NvrException>(() => Login("right"));
        // Waiting past the 3-second lockout lets the address log in again.
        Thread.Sleep(3500);
        using var client = Login("right");
        Assert.Equal("ann", client.User);
    }
}

/// <summary>The alarm rules' timing, which recording on events rests on.</summary>
public class AlarmRulesTests
{
    [Fact]
    public void Alarms_PulsesAgeOut_AndStatesEndOnlyAfterTheGrace()
    {
        var camera = new Camera(new CameraConfig { Id = "c" });
        var alarms = new CameraAlarms();
        var log = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // The line rule's events carry no state and act as pulses, while the door input carries
        // LogicalState and stays on until reported off; Record false keeps the door from
        // triggering recording.
        List<AlarmRule> rules =
        [
            new() { Id = "line", Name = "Line", Topic = "tns1:RuleEngine/LineDetector/Crossed" },
            new() { Id = "door", Name = "Door", Topic = "tns1:Device/Trigger/DigitalInput", Record = false },
        ];
        RTSPTools.Onvif.OnvifEvent Event(string topic, string? state = null) => new(topic, DateTime.UtcNow, "Changed",
            new Dictionary<string, string>(), state is null ? new Dictionary<string, string>() : new() { ["LogicalState"] = state });

        alarms.Handle(Event("tns1:RuleEngine/LineDetector/Crossed"), rules, camera, null, log);
        alarms.Handle(Event("tns1:Device/Trigger/DigitalInput", "true"), rules, camera, null, log);
        // Sorted before comparing.
        Assert.Equal(["Door", "Line"], alarms.ActiveNames.Order());
        Assert.True(alarms.RecordingAlarmOn);   // the pulse rule records (Record defaults to true), the door rule does not

        alarms.Handle(Event("tns1:Device/Trigger/DigitalInput", "false"), rules, camera, null, log);
        // An off state only starts the grace, so one Tick with the default grace leaves Door
        // active.
        alarms.Tick(rules, camera, null, log);
        Assert.Contains("Door", alarms.ActiveNames);   // an off lasts the grace before the run ends
        // A zero grace ends the run at once.
        alarms.Tick(rules, camera, null, log, grace: TimeSpan.Zero);
        Assert.Equal(["Line"], alarms.ActiveNames);

        // Waiting past PulseLength lets the line pulse expire: the first Tick arms its end and the
        // second removes it, so two ticks are needed.
        Thread.Sleep(CameraAlarms.PulseLength + TimeSpan.FromMilliseconds(200));
        alarms.Tick(rules, camera, null, log, grace: TimeSpan.Zero);   // the pulse has aged out: its end is armed
        alarms.Tick(rules, camera, null, log, grace: TimeSpan.Zero);
        Assert.Empty(alarms.ActiveNames);
        Assert.False(alarms.RecordingAlarmOn);
    }
}
