using System.Text.Json;
using System.Text.Json.Serialization;
using RTSPTools.Onvif;

namespace Nvr;

/// <summary>What is saved in nvr.json and what exists once it has been loaded, which is the same thing.
/// Loading validates what there is, and Save is the only thing that writes.</summary>
public sealed class NvrConfig
{
    public const string FileName = "nvr.json";
    public const string InitialAdminPasswordFile = "admin-initial-password.txt";

    /// <summary>Remembers that the default schedule has been put into Schedules, so that deleting it
    /// does not bring it back.</summary>
    public bool SchedulesSeeded { get; set; }

    public string Name { get; set; } = Environment.MachineName;

    public ServerSettings Server { get; set; } = new();
    public StorageSettings Storage { get; set; } = new();
    public List<CameraConfig> Cameras { get; set; } = new();

    /// <summary>Everyone allowed to view, record or change settings.</summary>
    public List<UserAccount> Users { get; set; } = new();

    public List<RecordingSchedule> Schedules { get; set; } = new();
    public EmailSettings Email { get; set; } = new();

    /// <summary>Where the file was read from and saved back to. Everything else in a relative path is
    /// resolved against it, not against whatever folder the service happens to be started in.</summary>
    [JsonIgnore]
    public string Directory { get; private set; } = DefaultDirectory;

    [JsonIgnore]
    public object Sync { get; } = new();

    public static string DefaultDirectory
        => OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ledger NVR")
            : "/etc/nvr";

    public static string DefaultRecordingsPath
        => OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ledger NVR", "Recordings")
            : "/var/lib/nvr/recordings";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>Loads nvr.json, creating it with defaults on a first run so that the folder is never
    /// empty once the service has started.</summary>
    public static NvrConfig Load(string? directory = null)
    {
        // A given folder is made absolute here so that Directory, and every path resolved against
        // it, does not depend on the working directory.
        directory = string.IsNullOrWhiteSpace(directory) ? DefaultDirectory : Path.GetFullPath(directory);
        var path = Path.Combine(directory, FileName);
        NvrConfig config;
        if (File.Exists(path))
        {
            // An existing file is only deserialised; a missing one is created with defaults and
            // written at once.
            config = JsonSerializer.Deserialize<NvrConfig>(File.ReadAllText(path), Json)
                     ?? throw new InvalidDataException(path + " is empty.");
            config.Directory = directory;
        }
        else
        {
            config = new NvrConfig { Directory = directory };
            config.Save();
        }
        // The schedules are seeded and the recordings path moved onto the volume list only once;
        // the file is saved again when either of them changed anything.
        if (config.SeedSchedules() | config.Storage.MoveToVolumes())
        {
            config.Save();
        }
        return config;
    }

    /// <summary>The schedule of a camera whose schedule does not exist - never on air.</summary>
    public static readonly RecordingSchedule NoSchedule = new()
    {
        Id = "",
        Name = "no schedule",
        Days = Enumerable.Repeat(new string('-', 48), 7).ToList()
    };

    private bool SeedSchedules()
    {
        if (SchedulesSeeded)
        {
            return false;
        }
        var alwaysInUse = Cameras.Any(c => string.Equals(c.ScheduleId, "always", StringComparison.OrdinalIgnoreCase));
        // Cameras already on "always" get that schedule, since it would otherwise not exist and
        // they would never record. Otherwise the motion schedule is seeded.
        if (alwaysInUse && FindStoredSchedule("always") is null)
        {
            Schedules.Insert(0, RecordingSchedule.Always());
        }
        else if (!alwaysInUse && FindStoredSchedule("motion") is null)
        {
            Schedules.Insert(0, RecordingSchedule.AlwaysMotion());
        }
        // Marked done even when nothing was inserted, so an existing schedule that the user
        // deletes is not seeded again.
        SchedulesSeeded = true;
        return true;
    }

    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory);
        var path = Path.Combine(Directory, FileName);
        // Writing to a side file and then moving it over the old one means a crash during the
        // write leaves the previous nvr.json whole.
        var temporary = path + ".tmp";
        // The new file is restricted before it takes the name of the old one.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
        RestrictToOwner(temporary);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The file holds passwords, so outside Windows only its owner may read or write it.</summary>
    public static void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // Gives mode 0600. The temporary file is created before this runs, so for a moment it
            // carries the process's default permissions.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception)
        {
            // Best effort only.
        }
    }

    /// <summary>A relative path is taken from the folder of nvr.json, never from the working directory
    /// of whatever process happens to be running.</summary>
    public string Resolve(string path)
        => Normalize(Path.IsPathRooted(path) ? path : Path.Combine(Directory, path));

    /// <summary>Turns forward slashes into backslashes on Windows and drops a trailing separator, so
    /// that paths naming the same folder compare equal.</summary>
    public static string Normalize(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            path = path.Replace('/', '\\');
        }
        return Path.TrimEndingDirectorySeparator(path);
    }

    public UserAccount? FindUser(string name)
        => Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));

    public CameraConfig? FindCamera(string id)
        => Cameras.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An empty id never matches, so a schedule stored with an empty id cannot be found by this
    /// method.
    /// </summary>
    public RecordingSchedule? FindStoredSchedule(string id)
        => string.IsNullOrEmpty(id) ? null
            : Schedules.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The schedule a camera records to. One which does not exist - a file written before the
    /// editor, or typed by hand - is never on air, which is safer than recording to it by accident.</summary>
    public RecordingSchedule ScheduleFor(CameraConfig camera)
        => FindStoredSchedule(camera.ScheduleId) ?? NoSchedule;

    /// <summary>A file without an admin user gets one with the default password, which must be changed
    /// at the first login.</summary>
    public bool EnsureAdmin()
    {
        // Locked so that two callers cannot both find admin missing and add it twice; the save
        // happens inside the same lock.
        lock (Sync)
        {
            if (FindUser("admin") is not null)
            {
                return false;
            }
            Users.Add(new()
            {
                Name = "admin",
                PasswordHash = PasswordHasher.Hash("login123!", 210000),
                MustChangePassword = true
            });
            Save();
            return true;
        }
    }
}

public sealed class ServerSettings
{
    public int Port { get; set; } = 45600;

    /// <summary>Empty listens on every address the machine has.</summary>
    public string ListenAddress { get; set; } = "";

    public string CertificatePath { get; set; } = "nvr.pfx";
    public string CertificatePassword { get; set; } = "";

    public int LoginTimeoutSeconds { get; set; } = 10;
    public int MaxConnections { get; set; } = 256;

    /// <summary>After this many failed logins inside the window an address is refused for the
    /// lockout time.</summary>
    public int MaxFailedLogins { get; set; } = 5;
    public int FailureWindowSeconds { get; set; } = 60;
    public int LockoutSeconds { get; set; } = 300;

    public bool KeepSlowSubstreams { get; set; } = true;
    public double SlowSubstreamSeconds { get; set; } = 3;

    public string UpdateUrl { get; set; } = "";
}

public sealed class StorageSettings
{
    /// <summary>Puts the single recordings path of an older file onto the volume list, once: the first
    /// volume becomes exactly what it was.</summary>
    internal bool MoveToVolumes()
    {
        // Runs only while the volume list is empty; once any volume exists, RecordingsPath and the
        // network credentials are no longer copied.
        if (Volumes.Count > 0)
        {
            return false;
        }
        Volumes.Add(new RecordingVolume { Path = RecordingsPath, NetworkUser = NetworkUser, NetworkPassword = NetworkPassword });
        return true;
    }

    public string RecordingsPath { get; set; } = NvrConfig.DefaultRecordingsPath;

    /// <summary>Every volume the NVR records to.</summary>
    public List<RecordingVolume> Volumes { get; set; } = new();
    public int SegmentMinutes { get; set; } = 5;
    public string NetworkUser { get; set; } = "";
    public string NetworkPassword { get; set; } = "";

    public List<string> PreviousPaths { get; set; } = new();

    public string WhenFull { get; set; } = StorageFullActions.DeleteOldest;
    public int DeleteScheduledAfterDays { get; set; }
    public int DeleteAllAfterDays { get; set; }
}

/// <summary>A place recordings are written to. Different cameras may go to different ones.</summary>
public sealed class RecordingVolume
{
    /// <summary>0 = no limit of the NVR's own.</summary>
    public long LimitBytes { get; set; }
    public string Path { get; set; } = "";
    public string NetworkUser { get; set; } = "";
    public string NetworkPassword { get; set; } = "";
}

public sealed class CameraConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Address { get; set; } = "";
    public int OnvifPort { get; set; } = 80;

    public int RtspPort { get; set; } = 554;

    /// <summary>A schedule from the NVR's list, recognised by its id.</summary>
    public string ScheduleId { get; set; } = "always";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public List<ProfileSettings> Profiles { get; set; } = new();

    public CameraRetention? Retention { get; set; }
    public MotionSettings Motion { get; set; } = new();
    public List<AlarmRule> Alarms { get; set; } = new();
    public PtzCapabilities? Ptz { get; set; }
    public AudioOutputCapabilities? AudioOut { get; set; }
    public bool RecordAudio { get; set; }
}

public sealed class UserAccount
{
    public string Name { get; set; } = "";
    public string PasswordHash { get; set; } = "";

    /// <summary>Whether this is the administrator, recognised by the account's name.</summary>
    [JsonIgnore]
    public bool IsAdmin => NvrUsers.IsAdmin(Name);

    /// <summary>Set on creation and after an administrator has reset the password.</summary>
    public bool MustChangePassword { get; set; }

    /// <summary>'*' means every camera. Ignored for admin, who is allowed everything.</summary>
    public List<string> Cameras { get; set; } = new();

    public string Role { get; set; } = "viewer";
    [JsonIgnore]
    public string EffectiveRole => IsAdmin ? "admin" : Role == "administrative" ? "administrative" : "viewer";

    [JsonIgnore]
    public bool CanManage => UserRoles.CanManage(EffectiveRole);
    public bool CanControlPtz { get; set; } = true;
    public bool CanTalk { get; set; } = true;

    /// <summary>
    /// Name matching ignores case, but the '*' entry must match exactly.
    /// </summary>
    public bool MaySee(string cameraId)
        => IsAdmin || Cameras.Any(c => c == "*" || string.Equals(c, cameraId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both the PTZ flag and the camera visibility are required, unless the user is admin.
    /// </summary>
    public bool MayControlPtz(string cameraId) => IsAdmin || (CanControlPtz && MaySee(cameraId));
    public bool MayTalk(string cameraId) => IsAdmin || (CanTalk && MaySee(cameraId));
}
