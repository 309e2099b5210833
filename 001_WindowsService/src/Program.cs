using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nvr;
using WindowsService;

/// <summary>
/// The Ledger Video NVR service, on Windows or Linux.
/// <para>
/// Windows: <c>NvrService /install</c> registers it as a Windows service ("Ledger NVR") that
/// starts automatically and runs the exe with <c>/svc</c>. <c>/uninstall</c> removes it again.
/// </para>
/// <para>
/// Linux: run it under systemd, using deploy/nvr.service as a starting point.
/// </para>
/// <para>
/// <c>/console</c> runs the Worker in the foreground until Ctrl+C. <c>--adduser</c> adds or
/// updates a user account, and <c>--config</c> names an alternative configuration directory.
/// Run with no switch, it only shows the switches.
/// </para>
/// </summary>
internal class Program
{
    /// <summary>
    /// Exit codes: 0 for a normal run or a shown help text, 1 for a bad or unsupported command. The
    /// update path passes its own codes through (0, 2 or 3).
    /// </summary>
    static int Main(string[] args)
    {
        // Checked before anything else, so an update run never loads the configuration or starts a
        // host. It needs the switch plus three values, which makes at least four arguments.
        if (args.Length >= 4 && args[0] == "--apply-update")
        {
            // Arguments: target exe, service name, log file. Only done on Windows.
            return OperatingSystem.IsWindows() ? UpdateHelper.Run(args[1], args[2], args[3]) : 1;
        }

        // --config names an alternative configuration directory.
        string configDir = Argument(args, "--config");

        // --adduser takes precedence over every other switch and exits once the user is saved. It
        // never starts the service.
        if (args.Contains("--adduser", StringComparer.OrdinalIgnoreCase))
            return AddUser(args, configDir);
        if (args.Contains("/install", StringComparer.OrdinalIgnoreCase) ||
            args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase))
        {
            // ServiceInstaller only exists for Windows, so this check has to come before it is
            // constructed.
            if (!OperatingSystem.IsWindows())
            {
                Console.WriteLine("/install and /uninstall are for Windows. On Linux, install " +
                    "deploy/nvr.service with systemd (see the comments in it).");
                return 1;
            }
            // Installed under Worker's names, so the host registers under the installed service's name.
            var installer = new ServiceInstaller(Worker.ServiceName, Worker.DisplayName,
                ServiceInstaller.StartMode.Automatic,
                Worker.Description);
            // When both switches are present, /install wins.
            if (args.Contains("/install", StringComparer.OrdinalIgnoreCase))
                installer.Install();
            else
                installer.Uninstall();
            return 0;
        }

        // /svc is the switch that the installed service's binPath passes in.
        bool asService = args.Contains("/svc", StringComparer.OrdinalIgnoreCase);
        bool asConsole = args.Contains("/console", StringComparer.OrdinalIgnoreCase);

        // No switch, or only --config: say what this is and show the switches.
        if (!asService && !asConsole)
        {
            Console.WriteLine("This is the Ledger Video NVR service, and isn't designed to be run this way.");
            Console.WriteLine("  /console    run it here (Ctrl+C to stop)");
            Console.WriteLine("  /install    install it as a Windows service");
            Console.WriteLine("  --adduser <name> <password> [--role administrative|viewer] [--cameras id1,id2]");
            return 0;
        }

        // The configuration is loaded before the host is built, so the log directory can sit under
        // it and the same instance can be registered as a singleton.
        var config = NvrConfig.Load(configDir);
        // The service's own events go to a log file too - there's no console window when it's
        // running as a service.
        using var fileLog = new FileLoggerProvider(Path.Combine(config.Directory, "logs"));
        // The file logger is created before the host, so whatever it records covers start-up and
        // the exit after host.Run().
        fileLog.WatchForCrashes();
        fileLog.CreateLogger("Nvr").LogInformation("Process {Pid} starting ({How})",
            Environment.ProcessId, asService ? "Windows service" : "console - Ctrl+C or closing the window stops it");
        var host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = Worker.ServiceName)
            .UseSystemd()
            .ConfigureLogging(logging => logging.AddProvider(fileLog))
            .ConfigureServices(services =>
            {
                services.AddSingleton(config);
                services.AddHostedService<Worker>();
            })
            .Build();
        // This blocks until the host stops.
        host.Run();
        // A clean return through host.Run() is the normal exit: a service stop, a systemd stop,
        // Ctrl+C or the console window closing.
        fileLog.CreateLogger("Nvr").LogInformation("Process {Pid} stopped normally", Environment.ProcessId);
        // This gives queued log lines up to 3 s to reach disk before the process ends.
        fileLog.Flush(TimeSpan.FromSeconds(3));
        return 0;
    }

    /// <summary>
    /// Returns the value after the named switch, matched without regard to case. Returns null if
    /// the switch is absent or is the last argument, so "--config" on its own counts as no
    /// directory.
    /// </summary>
    internal static string Argument(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    internal static int AddUser(string[] args, string configDir)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, "--adduser", StringComparison.OrdinalIgnoreCase));
        // Both a name and a password must follow --adduser. For example, with --adduser at index
        // 0, at least three arguments are needed.
        if (i + 2 >= args.Length)
        {
            Console.WriteLine("Usage: --adduser <name> <password> [--role administrative|viewer] [--cameras id1,id2]");
            return 1;
        }
        string name = args[i + 1], password = args[i + 2];

        var config   = NvrConfig.Load(configDir);
        var existing = config.FindUser(name);
        bool added   = existing == null;
        // If the account already exists it is updated in place. Its hash, and any --role or
        // --cameras given, are overwritten.
        var account  = existing ?? new UserAccount { Name = name };
        if (added) config.Users.Add(account);

        account.PasswordHash       = PasswordHasher.Hash(password);
        // Only this exact password forces a change at the next login. Any other password clears
        // the flag.
        account.MustChangePassword = password == "login123!";

        string role = Argument(args, "--role");
        // An existing administrator's role is never changed here. Any value other than
        // "administrative" becomes "viewer".
        if (role != null && !account.IsAdmin)
            account.Role = string.Equals(role, "administrative", StringComparison.OrdinalIgnoreCase) ? "administrative" : "viewer";

        string cameras = Argument(args, "--cameras");
        if (cameras != null)
            account.Cameras = cameras.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        config.Save();
        Console.WriteLine($"{(added ? "Added" : "Updated")} user '{name}' in {Path.Combine(config.Directory, "nvr.json")}. " +
            "Restart the service for it to take effect.");
        return 0;
    }
}
