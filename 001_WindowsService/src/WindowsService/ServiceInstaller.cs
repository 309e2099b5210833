/*
 * Registers and removes a Windows service by running the sc tool, using ServiceController's
 * service list to check the result before and after. The constructor turns a StartMode into sc's
 * start= keyword. Install creates the service pointing at this exe with /svc, sets its description
 * and can start it. Uninstall stops it if it can and then deletes it. Both methods end the whole
 * process with Environment.Exit on every path that doesn't throw, so code after a call to them
 * never runs.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.Versioning;

namespace WindowsService;

[SupportedOSPlatform("windows")]
public class ServiceInstaller
{
    private string serviceName;
    private string startType;
    private string description;
    private string descriptiveName;

    public ServiceInstaller(string serviceName, string descriptiveName = "", 
        StartMode startMode = StartMode.Automatic, string serviceDescription = "")
    {
        this.serviceName = serviceName;
        this.descriptiveName = descriptiveName;
        this.description = serviceDescription;

        // Any value outside the enum falls through to the default and installs as "auto".
        switch (startMode)
        {
            case StartMode.DelayedAutomatic: startType = "delayed-auto"; break;
            case StartMode.Manual: startType = "demand"; break;
            case StartMode.Disabled: startType = "disabled"; break;
            default: startType = "auto"; break;
        }
    }

    private bool DoesServiceExist(string serviceName, string machineName)
    {
        ServiceController[] services = ServiceController.GetServices(machineName);
        return services.FirstOrDefault(s => s.ServiceName == serviceName) != null;
    }

    private ServiceController GetService(string serviceName, string machineName)
    {
        ServiceController[] services = ServiceController.GetServices(machineName);
        return services.FirstOrDefault(s => s.ServiceName == serviceName);
    }

    public void Install(bool startService = true)
    {
        // An already registered name ends the process with exit code 0 and leaves the service
        // unchanged, so reinstalling needs /uninstall first.
        if (DoesServiceExist(serviceName, "."))
            Environment.Exit(0);

        Console.WriteLine("Installing " + serviceName + " on this system...");
        string exePath = Environment.GetCommandLineArgs()[0];
        if (exePath == null) 
            throw new Exception("Could not get the full path of the executing assembly!");

        // When the process was launched through its .dll, argument zero is that .dll, so the .exe
        // with the same stem is registered instead.
        exePath = exePath.Replace(".dll", ".exe");
        Directory.SetCurrentDirectory(Environment.SystemDirectory);

        ProcessStartInfo ps = new ProcessStartInfo();
        ps.FileName = "sc";
        // With the name Ledger NVR and C:\N\NvrService.exe this gives binPath=
        // "\"C:\N\NvrService.exe\" /svc", where the escaped quotes keep a path with spaces as one
        // token, and /svc is what makes Program run under the host. sc needs the space after each
        // "=".
        ps.Arguments = " create \"" + serviceName + "\" DisplayName= \"" + descriptiveName + "\" " + "binPath= \"\\\"" + exePath + "\\\" /svc\" " + "start= " + startType;
        ps.UseShellExecute = false;
        ps.RedirectStandardOutput = true;
        ps.RedirectStandardError = true;
        Process process = Process.Start(ps);
        // sc is waited on, so the service is registered before the lookup however busy the
        // machine is; the sleep gives the service manager a moment more.
        process.WaitForExit();
        System.Threading.Thread.Sleep(1000);
        ServiceController service = GetService(serviceName, ".");
        if (service != null)
        {
            ps = new ProcessStartInfo();
            ps.FileName = "sc";
            ps.Arguments = "description \"" + serviceName + "\" \"" + description + "\"";
            ps.UseShellExecute = false;
            ps.RedirectStandardOutput = true;
            ps.RedirectStandardError = true;
            // This sc call isn't waited on, and its redirected output is never read, so a failure
            // to set the description goes unreported.
            Process.Start(ps);

            if (startService)
            {
                System.Threading.Thread.Sleep(500);
                service.Start();
            }
        }
        else
        {
            // Not finding the service after sc has exited is treated as a failed registration.
            throw new Exception("Could not register the service on this machine!");
        }
        System.Threading.Thread.Sleep(2000);
        Environment.Exit(0);
    }

    public void Uninstall()
    {
        if (!DoesServiceExist(serviceName, "."))
        {
            Console.WriteLine(serviceName + " isn't installed on this system.");
            System.Threading.Thread.Sleep(2000);
            Environment.Exit(0);
        }
        ServiceController service = GetService(serviceName, ".");
        // Both lookups list the services separately, so null here means the service was gone on
        // the second listing.
        if (service == null)
        {
            Console.WriteLine("Could not access the service '" + serviceName + "'. Please run this application as administrator.");
            Environment.Exit(0);
        }
        // Stop the service (if it's running)
        try
        {
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("Stopping "+serviceName + "...");
                // The stop is only requested and isn't waited for. The delete below runs even when
                // stopping threw.
                service.Stop();
            }
        }
        catch (Exception)
        {
            Console.WriteLine(serviceName + " could not be stopped. You may need to stop it from Task manager.");
        }

        Console.WriteLine("Removing " + serviceName + " from this system...");
        Process.Start(new ProcessStartInfo()
        {
            FileName = "sc",
            Arguments = "delete \"" + serviceName + "\"",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        System.Threading.Thread.Sleep(2000);
        Environment.Exit(0);
    }
    /// <summary>
    /// The numbers are the values the constructor's switch maps to sc keywords.
    /// </summary>
    public enum StartMode
    {
        Automatic = 0,
        DelayedAutomatic = 1,
        Manual = 2,
        Disabled = 3
    }
}
