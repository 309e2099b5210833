using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.Versioning;

namespace WindowsService;

[SupportedOSPlatform("windows")]
internal static class UpdateHelper {
    /// Stops the service, replaces its exe with this one and starts it again. Returns 0 when the
    /// new build is running, 2 if it wouldn't stay running and the previous one was put back
    /// instead, and 3 if the update failed.
    public static int Run(string target, string serviceName, string logFile) {
        // Path.GetDirectoryName gives null for a bare file name, which CreateDirectory rejects.
        // That rejection escapes before the try block.
        Directory.CreateDirectory(Path.GetDirectoryName(logFile));
        string self     = Environment.ProcessPath;
        // The previous build is kept next to the target, so rollback and the failure path can copy
        // it back.
        string previous = target + ".previous";

        static bool WaitUntilFree(string path, TimeSpan wait) {
            var clock = Stopwatch.StartNew();
            while (true) {
                // An exclusive open succeeding is the test that no process still maps or holds the
                // file.
                try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
                catch (FileNotFoundException) { return true; }       // nothing to wait for
                catch (IOException)            { }
                catch (UnauthorizedAccessException) { }
                if (clock.Elapsed > wait) return false;
                System.Threading.Thread.Sleep(500);
            }
        }

        // A process by that name whose image is our target, and isn't us.
        static IEnumerable<Process> Holding(string path) {
            foreach (var holder in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))) {
                string image = null;
                // A holder that exits between the name scan and this read throws
                // InvalidOperationException or Win32Exception - neither is an IOException.
                // Other processes' modules are often just unreadable: that's not a holder.
                try { image = holder.MainModule?.FileName; }
                catch (Exception) { }
                // This helper's own process can share the exe name, so it is excluded.
                if (holder.Id != Environment.ProcessId
                    && string.Equals(image, path, StringComparison.OrdinalIgnoreCase))
                    yield return holder;
            }
        }

        // A copy that fails is re-tried for a few seconds before defeating the whole update.
        static void CopyRetrying(string from, string to, Action<string> log) {
            var clock = Stopwatch.StartNew();
            while (true) {
                try { File.Copy(from, to, true); return; }
                catch (IOException e) when (clock.Elapsed < TimeSpan.FromSeconds(20)) {
                    log($"Copy to {to} not yet possible ({e.Message}) - retrying.");
                    System.Threading.Thread.Sleep(1000);
                }
                catch (UnauthorizedAccessException e) when (clock.Elapsed < TimeSpan.FromSeconds(20)) {
                    log($"Copy to {to} not yet possible ({e.Message}) - retrying.");
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        void Log(string line) {
            // Logging must never stop a move or put it into a fallback path.
            try { File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        Log($"Update helper {typeof(UpdateHelper).Assembly.GetName().Version} (pid {Environment.ProcessId}) from {self}: replacing {target}");

        try {
            using var service = new ServiceController(serviceName);
            Log($"Stopping '{serviceName}' (now {service.Status})...");
            if (service.Status != ServiceControllerStatus.StopPending
                && service.Status != ServiceControllerStatus.Stopped)
                    service.Stop();
            try { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); }
            catch (System.ServiceProcess.TimeoutException) { Log("The service did not report stopped within 60 s."); }

            // If the exe is still held, end whatever process is still running it.
            if (!WaitUntilFree(target, TimeSpan.FromSeconds(30))) {
                foreach (var holder in Holding(target)) {
                    Log($"Process {holder.Id} still has {target} after 90 s - ending it.");
                    try { holder.Kill(); holder.WaitForExit(15000); }
                    catch (Exception e) { Log($"  could not end it: {e.Message}"); }
                }
                if (!WaitUntilFree(target, TimeSpan.FromSeconds(10)))
                    throw new IOException(target + " is still in use.");
            }
            Log("Stopped.");

            // The previous build is copied before the new one overwrites the target. If this copy
            // fails, the target is still intact.
            CopyRetrying(target, previous, Log);          // keep the previous build aside.
            CopyRetrying(self,   target,   Log);
            Log("New exe in place.");

            if (StartAndWatch(service, Log)) {
                Log("Update finished: the new version is running.");
                return 0;
            }
            // Put the previous back so the node isn't left down.
            Log("The new version did not stay running - putting the previous one back.");
            // Errors are ignored here, because the service may already be stopped after the failed
            // start.
            try { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); }
            catch (Exception) { }
            WaitUntilFree(target, TimeSpan.FromSeconds(30));   // the failed start may still be exiting.
            CopyRetrying(previous, target, Log);
            Log(StartAndWatch(service, Log)
                ? "Rolled back: the previous version is running."
                : "Rolled back, but the previous version did not start either.");
            return 2;
        }
        catch (Exception e) {
            Log("Update failed: " + e.Message);
            // Don't leave the service down just because this helper could not replace the exe.
            // If the exe is missing, the previous build is put back first.
            try {
                using var service = new ServiceController(serviceName);
                if (service.Status == ServiceControllerStatus.Stopped) {
                    // The target is only restored when it is missing. A half-copied new exe would
                    // be left in place.
                    if (!File.Exists(target) && File.Exists(previous)) File.Copy(previous, target);
                    service.Start();
                    Log("Started the service again.");
                }
            } catch (Exception we) { Log("Could not start the service again: " + we.Message); }
            return 3;
        }
    }

    /// Starts the service and watches it through a short, fresh window. A service can reach
    /// Running and then stop a few seconds later, so one status check right after "started"
    /// isn't enough to know the update is good.
    static bool StartAndWatch(ServiceController service, Action<string> log) {
        try {
            service.Refresh();
            // An already running service is not restarted. It is only watched.
            if (service.Status != ServiceControllerStatus.Running) service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            // One status check per second. The first non-Running status fails the whole check.
            for (int i = 0; i < 20; i++) {   // 20 s of watching.
                System.Threading.Thread.Sleep(1000);
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Running) {
                    log($"The service went {service.Status} after {i + 1} s.");
                    return false;
                }
            }
            log("The service is running.");
            return true;
        } catch (Exception e) { log("Starting the service failed: " + e.Message); return false; }
    }
}
