/*
 * Runs the NVR for as long as the host runs. It starts NvrHost, then waits on the stopping token.
 * When the host stops, the token cancels the delay, the cancellation is swallowed, and the using
 * disposes NvrHost. A failing Start is logged as critical and rethrown, so ExecuteAsync faults.
 * Program uses the three constants both to install the service and to name it in
 * UseWindowsService.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nvr;

namespace WindowsService;

/// <summary>
/// NVR task runner.
/// </summary>
public class Worker : BackgroundService
{
    public const string ServiceName = "Ledger NVR";
    public const string DisplayName = "Ledger Video NVR";
    public const string Description = "Records cameras and serves live and recorded video to the viewer.";

    private readonly NvrConfig config;
    private readonly ILoggerFactory loggers;
    private readonly ILogger<Worker> log;

    public Worker(NvrConfig config, ILoggerFactory loggers, ILogger<Worker> log)
    {
        this.config = config; this.loggers = loggers; this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first, so starting the NVR doesn't run synchronously inside the host's start.
        await Task.Yield();

        using var nvr = new NvrHost(config, loggers);
        try { nvr.Start(); } catch (Exception e) { log.LogCritical(e, "The NVR could not start"); throw; }

        try { await Task.Delay(Timeout.Infinite, stoppingToken); } catch (OperationCanceledException) { }
    }
}
