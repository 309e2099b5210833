using Microsoft.Extensions.Logging.Abstractions;
using Nvr;

namespace Nvr.Tests;

/// <summary>
/// The NVR as NvrHost starts it, in a new configuration folder, on a free port of 127.0.0.1, with
/// two cameras on the camera stand-in: "standin" recorded always (main /h264, live sub /h265), and
/// "quiet" recorded on events only.
/// </summary>
public class NvrUnderTest : IDisposable
{
    public const string Viewer = "ann", ViewerPassword = "viewer-pass";

    public NvrUnderTest() : this(null) { }

    /// <param name="configure">Changes to the configuration before the NVR starts.</param>
    protected NvrUnderTest(Action<NvrConfig>? configure)
    {
        Camera = new CameraStandIn("--audio");
        Directory = System.IO.Directory.CreateTempSubdirectory("nvr").FullName;
        var config = NvrConfig.Load(Directory);
        config.Server.Port = 0;
        config.Server.ListenAddress = "127.0.0.1";
        config.Storage.RecordingsPath = config.Storage.Volumes[0].Path = Path.Combine(Directory, "recordings");
        // A new folder is seeded with the motion schedule only.
        config.Schedules.Add(RecordingSchedule.Always());
        config.Cameras.Add(CameraConfig("standin", "always", new ProfileSettings { Name = "sub", Uri = "/h265", Live = true }));
        config.Cameras.Add(CameraConfig("quiet", "motion"));
        config.Users.Add(new UserAccount { Name = Viewer, PasswordHash = PasswordHasher.Hash(ViewerPassword), Cameras = ["*"] });
        configure?.Invoke(config);
        config.Save();
        Host = new NvrHost(NvrConfig.Load(Directory), NullLoggerFactory.Instance);
        Host.Start();
    }

    public CameraConfig CameraConfig(string id, string schedule, params ProfileSettings[] more) => new()
    {
        Id = id, Name = id, Address = "127.0.0.1", RtspPort = Camera.RtspPort, OnvifPort = Camera.OnvifPort,
        ScheduleId = schedule, Username = CameraStandIn.User, Password = CameraStandIn.Password, RecordAudio = true,
        Motion = new MotionSettings { Source = MotionSources.None },
        Profiles = [new ProfileSettings { Name = "main", Uri = "/h264", Record = true, Live = true }, .. more],
        Ptz = new RTSPTools.Onvif.PtzCapabilities { ProfileToken = "main", PanTilt = true, Zoom = true, Home = true, MaxPresets = 8 },
    };

    public CameraStandIn Camera { get; }
    public string Directory { get; }
    public NvrHost Host { get; }
    public int Port => Host.Server!.Port;

    /// <summary>Adds an account with the password "pw-NAME", once, to the running NVR.</summary>
    public void AddUser(string name, string role = "viewer", bool ptz = true)
    {
        lock (Host.Config.Sync)
            if (Host.Config.FindUser(name) is null)
                Host.Config.Users.Add(new UserAccount { Name = name, Role = role, CanControlPtz = ptz, Cameras = ["*"],
                    PasswordHash = PasswordHasher.Hash("pw-" + name) });
    }

    public NvrClient Connect(string user = Viewer, string password = ViewerPassword)
        => NvrClient.Connect("127.0.0.1", Port, user, password, _ => true);

    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("timed out");
            Thread.Sleep(100);
        }
    }

    public virtual void Dispose()
    {
        Host.Dispose();
        Camera.Dispose();
    }
}
