using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// The TypeScript hub serialized every public operation with a promise chain
/// ("operationGate"). .NET async methods over a single owner replace that by
/// convention (the master loop already owns all radio transports); the host's
/// own code is the only caller.
/// </summary>
public class LorvoLiaHub : IAsyncDisposable
{
    private readonly ILogger<LorvoLiaHub> logger;
    private readonly LorvoLiaConfigurationManager configManager;
    private readonly GroupManager groupManager;
    private readonly ManagementServer managementServer;
    /// <summary>
    /// Optional sink for coloured console lines; when absent, WriteConsole falls back to the
    /// logger.
    /// </summary>
    private readonly Action<string, string, ConsoleColor?, ConsoleColor?>? writeConsoleLogLine;
    /// <summary>
    /// Set only after the server and every enabled group started; Start and Stop both key their
    /// early return on it.
    /// </summary>
    private bool isRunning;

    public LorvoLiaHub(
        ILogger<LorvoLiaHub> logger,
        LorvoLiaConfigurationManager configManager,
        GroupManager groupManager,
        ManagementServer managementServer,
        Action<string, string, ConsoleColor?, ConsoleColor?>? writeConsoleLogLine = null)
    {
        this.logger = logger;
        this.configManager = configManager;
        this.groupManager = groupManager;
        this.managementServer = managementServer;
        this.writeConsoleLogLine = writeConsoleLogLine;

        // AFTER construction (never a constructor ordering dependency — hub
        // checklist: the group manager is constructed after the management
        // server). Enables multi-client sessions and explicit master election
        // (MASTER_CLIENT_NAME).
        this.managementServer.SetGroupManager(this.groupManager);
    }

    /// <summary>True while the master loop is up.</summary>
    public bool IsRunning => this.isRunning;

    /// <summary>The loaded configuration.</summary>
    public LorvoLiaConfiguration Configuration => this.configManager.Configuration;

    /// <summary>Starts the management server and every enabled group.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Repeated starts are logged and ignored rather than starting a second server.
        if (this.isRunning)
        {
            this.logger.LogWarning("Hub is already running");
            return;
        }

        this.logger.LogInformation("Starting LorvoLia Hub");

        try
        {
            await this.managementServer.StartAsync(this.configManager.Configuration.Hub.ManagementPort, ct)
                .ConfigureAwait(false);

            // An empty address list is shown as localhost in the console banner.
            var addresses = this.managementServer.LocalIpv4Addresses;
            var addressStr = addresses.Count > 0 ? string.Join(", ", addresses) : "localhost";
            this.WriteConsole(
                $"Management server listening on port {this.managementServer.Port} (WebSocket) at ws://{addressStr}",
                ConsoleColor.White,
                ConsoleColor.Blue);

            // Uses the server's bound Port rather than the configured value, and must precede
            // starting groups so they see it.
            this.groupManager.SetManagementPort(this.managementServer.Port);
            // Groups start one at a time in configuration order; a failure stops the loop, leaves
            // earlier groups running and isRunning false.
            foreach (var groupConfig in this.configManager.Configuration.Groups.Where(g => g.AutoStart))
            {
                await this.groupManager.StartGroupAsync(groupConfig.Id, ct).ConfigureAwait(false);
            }

            this.isRunning = true;
            this.WriteConsole(
                "All groups started (WebSocket management active - MASTER_CLIENT_NAME election enabled).",
                ConsoleColor.Black,
                ConsoleColor.Green);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to start hub");
            // Rethrown after logging so the host sees the startup failure.
            throw;
        }
    }

    /// <summary>
    /// Stops every group, then disconnects clients and closes the management
    /// endpoint. Failures in the two halves are independent on this path (the
    /// TS shutdown shape) — one failing never skips the other.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // A hub that never finished starting returns here, so groups started before a failed
        // StartAsync are not stopped by this call.
        if (!this.isRunning)
        {
            return;
        }

        this.logger.LogInformation("Stopping LorvoLia Hub");

        try
        {
            // Groups stop before clients are disconnected; either failure is logged and the next
            // step still runs.
            await this.groupManager.StopAllGroupsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error while stopping groups");
        }

        try
        {
            await this.managementServer.StopAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error while disconnecting management clients");
        }

        // Cleared even if either step failed, so a later StopAsync returns immediately.
        this.isRunning = false;
        this.WriteConsole(
            "All groups stopped (WebSocket management clients disconnected).",
            ConsoleColor.Black,
            ConsoleColor.Green);
    }

    /// <summary>The full radio status envelope (shape-parity with the TS hub).</summary>
    public IReadOnlyDictionary<string, GroupStatus> GetStatus() =>
        this.groupManager.GetAllGroupStatus();

    /// <summary>Live radio states for every member of a group.</summary>
    public IReadOnlyList<RadioState> GetGroupRadioStates(string groupId) =>
        this.groupManager.GetGroupRadioStates(groupId);

    /// <summary>Stops the hub (best-effort) when disposed.</summary>
    public async ValueTask DisposeAsync()
    {
        // Safe to call on a hub that is not running, since StopAsync returns early then.
        await this.StopAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    private void WriteConsole(string message, ConsoleColor foreground, ConsoleColor background)
    {
        if (this.writeConsoleLogLine is not null)
        {
            // The "[MAIN]" tag matches the prefix used by the logger fallback below.
            this.writeConsoleLogLine("[MAIN]", message, foreground, background);
        }
        else
        {
            this.logger.LogInformation("[MAIN] {Message}", message);
        }
    }
}
