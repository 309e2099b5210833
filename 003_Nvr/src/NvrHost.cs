/*
 * Builds the NVR's running parts from one loaded configuration in a fixed order and tears them
 * down again. Start makes sure an admin account exists and loads the server certificate. It then
 * opens the journal, storage, e-mail, licensing, cameras and finally the server, handing each
 * later part the ones built before it. A journal that fails to open is logged and left null, and
 * that null is passed on to storage, cameras and server. Dispose stops the parts in nearly reverse
 * order, so the server stops before the cameras and storage it was given.
 */
using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>Starts and stops the parts of the NVR: journal, storage, e-mail, licensing, cameras and
/// the server.</summary>
public sealed class NvrHost : IDisposable
{
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _log;
    private CameraManager? _cameras;
    private NvrServer? _server;
    private System.Security.Cryptography.X509Certificates.X509Certificate2? _certificate;
    private StorageKeeper? _storage;
    private NvrJournal? _journal;
    private EmailSender? _email;
    private NvrLicensing? _licensing;
    private readonly CancellationTokenSource _stop = new();

    public NvrHost(NvrConfig config, ILoggerFactory loggers)
    {
        Config = config;
        _loggers = loggers;
        _log = loggers.CreateLogger<NvrHost>();
    }

    public NvrConfig Config { get; }
    public NvrServer? Server => _server;
    public CameraManager? Cameras => _cameras;

    public void Start()
    {
        _log.LogInformation("{Product} '{Name}' starting as {Account}; configuration {Path}",
            Product.NvrName, Config.Name, Environment.UserDomainName + "\\" + Environment.UserName,
            Path.Combine(Config.Directory, NvrConfig.FileName));
        if (Config.EnsureAdmin())
        {
            _log.LogWarning("Created the '{Admin}' user with the installation's default password. The first viewer to log in as {Admin} must change it before the NVR can be used.", "admin", "admin");
        }
        // The host owns this certificate and disposes it last in Dispose, after the server that
        // uses it.
        _certificate = ServerCertificate.LoadOrCreate(Config, _log);
        try
        {
            _journal = new NvrJournal(Config.Directory, _loggers.CreateLogger<NvrJournal>());
            _log.LogInformation("Event journal: {Path}", _journal.Path);
        }
        catch (Exception problem)
        {
            _log.LogError(problem, "The event journal could not be opened - events and recordings will not be listed");
        }
        // Volumes are listed only after Start. A volume with a Problem is logged as an error
        // instead of with its sizes.
        _storage = new StorageKeeper(Config, _journal, _loggers.CreateLogger<StorageKeeper>());
        _storage.Start();
        foreach (var volume in _storage.Volumes)
        {
            if (volume.Problem is not null)
            {
                _log.LogError("Recordings cannot be written to {Path}: {Problem}", volume.Path, volume.Problem);
            }
            else
            {
                _log.LogInformation("Recording volume {Path}: {Used} recorded, room for {Room} more{Limit}",
                    volume.Path, NvrManagement.Size(volume.UsedBytes), NvrManagement.Size(volume.Room),
                    volume.LimitBytes > 0 ? " (limit " + NvrManagement.Size(volume.LimitBytes) + ")" : "");
            }
        }
        _email = new EmailSender(Config, _loggers.CreateLogger<EmailSender>());
        // Outside Windows the licence store is a file in the configuration folder.
        if (!OperatingSystem.IsWindows())
        {
            MachineStore.FileFallback = Path.Combine(Config.Directory, "license.store");
        }
        // NvrLicensing is created only after the file fallback above has been set.
        _licensing = new NvrLicensing(_loggers.CreateLogger<NvrLicensing>());
        // The journal, storage, e-mail sender and licensing are set on the manager before its
        // Start, so they must already exist. The journal may still be null here.
        _cameras = new CameraManager(Config, _loggers)
        {
            Journal = _journal,
            Storage = _storage,
            Email = _email,
            Licensing = _licensing
        };
        _cameras.Start();
        // The server is built last because it takes the started camera manager, the certificate,
        // the journal and the storage.
        _server = new NvrServer(Config, _cameras, _certificate, _loggers, _journal, _storage);
        _server.Start();
    }

    public StorageKeeper? Storage => _storage;

    /// <summary>
    /// Each part is stopped through ?., so Dispose also works when Start never ran or stopped part
    /// way.
    /// </summary>
    public void Dispose()
    {
        _log.LogInformation("{Product} stopping", Product.NvrName);
        _stop.Cancel();
        _server?.Dispose();
        _cameras?.Dispose();
        _email?.Dispose();
        _storage?.Dispose();
        _journal?.Dispose();
        _certificate?.Dispose();
    }
}
