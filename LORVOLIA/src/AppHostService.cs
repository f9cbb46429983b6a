/*
 * Runs the hub as a hosted background service: ExecuteAsync starts it, prints status lines,
 * optionally opens the management page in a browser, then idles until the stopping token is
 * cancelled. StopAsync stops the hub before calling the base StopAsync, which cancels that token
 * and ends the idle wait. Browser launch failures are only logged.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using LORVOLIA.Core.Hub;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed partial class AppHostService : BackgroundService
{
    private readonly ILogger<AppHostService> logger;
    private readonly LorvoLiaHub hub;
    /// <summary>
    /// Status sink taking a source label, a message and two optional console colours; every call
    /// here passes "Service", Black and Green.
    /// </summary>
    private readonly Action<string, string, ConsoleColor?, ConsoleColor?> writeStatus;

    public AppHostService(ILogger<AppHostService> logger, LorvoLiaHub hub, Action<string, string, ConsoleColor?, ConsoleColor?> writeStatus)
    {
        this.logger = logger;
        this.hub = hub;
        this.writeStatus = writeStatus;
    }

    private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(3);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Service host starting.");
        try
        {
            await hub.StartAsync(stoppingToken);
            writeStatus("Service", "Hub started.", ConsoleColor.Black, ConsoleColor.Green);

            var url = $"http://localhost:{hub.Configuration.Hub.ManagementPort}/";
            writeStatus("Service", "Web page monitor: " + url, ConsoleColor.Black, ConsoleColor.Green);

            if (!hub.Configuration.Hub.AutoStartWebPageMonitor)
            {
                logger.LogInformation("Automatic start of the web page monitor is disabled.");
            }
            else if (!CanOpenBrowser())
            {
                logger.LogInformation("No browser can be opened here; open {Url} manually.", url);
            }
            else
            {
                await OpenWebPageMonitorAsync(url, stoppingToken);
            }

            // Keeps ExecuteAsync alive until the stopping token is cancelled; the resulting
            // OperationCanceledException is the normal shutdown path, while any other exception is
            // logged and rethrown to the host.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Service host stopping.");
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Service host failed.");
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Stopping hub.");
        try
        {
            // Hub stop failures are only logged so that base.StopAsync still runs and ends
            // ExecuteAsync.
            await hub.StopAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Stopping the hub failed.");
        }

        await base.StopAsync(cancellationToken);
        writeStatus("Service", "Hub stopped.", ConsoleColor.Black, ConsoleColor.Green);
    }

    private async Task OpenWebPageMonitorAsync(string target, CancellationToken token)
    {
        try
        {
            // Shell execution lets the operating system open the URL with its default handler;
            // Process.Start returns null when it starts no new process.
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            if (process == null)
            {
                logger.LogInformation("Web page monitor handed to a running process: {Target}", target);
                return;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(LaunchTimeout);

            try
            {
                // A launcher still running after three seconds, or a cancelled host token, throws
                // here and counts as opened; one that exits in time is judged by exit code, e.g. 0
                // logs success and 1 a warning.
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Web page monitor opened: {Target}", target);
                return;
            }

            if (process.ExitCode != 0)
            {
                logger.LogWarning("Web page monitor launcher exited with code {ExitCode}: {Target}", process.ExitCode, target);
                return;
            }

            logger.LogInformation("Web page monitor opened: {Target}", target);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Opening the web page monitor failed.");
        }
    }
}
