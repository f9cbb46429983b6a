using System.Collections.Concurrent;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Configuration;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using LORVOLIA.Core.Validation;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Owns the running <see cref="RadioGroup"/>s. Each is built from its <see cref="GroupConfiguration"/>
/// with the bridge factory and with radio handlers from the <see cref="IRadioHandlerFactory"/>.
/// Starts and stops run one at a time.
/// </summary>
public class GroupManager : IAsyncDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<GroupManager> _logger;
    private readonly LorvoLiaConfigurationManager _configManager;
    private readonly IRadioHandlerFactory _radioHandlerFactory;
    private readonly GroupBridgeFactory? _bridgeFactory;
    private readonly Action<string, string, ConsoleColor?, ConsoleColor?>? _writeConsoleLogLine;
    private readonly ConcurrentDictionary<string, RadioGroup> _groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _managementPort;

    public GroupManager(
        ILoggerFactory loggerFactory,
        LorvoLiaConfigurationManager configManager,
        IRadioHandlerFactory radioHandlerFactory,
        GroupBridgeFactory? bridgeFactory = null,
        Action<string, string, ConsoleColor?, ConsoleColor?>? writeConsoleLogLine = null)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<GroupManager>();
        _configManager = configManager;
        _radioHandlerFactory = radioHandlerFactory;
        _bridgeFactory = bridgeFactory;
        _writeConsoleLogLine = writeConsoleLogLine;
    }

    /// <summary>The groups that run now.</summary>
    public IReadOnlyCollection<RadioGroup> Groups => _groups.Values.ToList();

    public RadioGroup? GetGroup(string groupId) => _groups.GetValueOrDefault(groupId);

    /// <summary>The management port that welcomes name; applies to running groups and later ones.</summary>
    public void SetManagementPort(int port)
    {
        _managementPort = port;
        foreach (var group in _groups.Values)
            group.SetManagementPort(port);
    }

    /// <summary>
    /// Builds and starts the configured group (a running one is left as it is). Throws when the
    /// group is unknown, its configuration does not pass the start checks, or it cannot listen.
    /// </summary>
    public async Task StartGroupAsync(string groupId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_groups.ContainsKey(groupId))
                return;
            var configuration = _configManager.Configuration;
            var config = _configManager.GetGroup(groupId)
                ?? throw new InvalidOperationException($"Group '{groupId}' is not configured");
            var runningPorts = _groups.Values.SelectMany(g => new[] { g.Port, g.BridgeTcpPort ?? 0 }).Where(p => p > 0);
            var errors = ConfigValidator.ValidateForStart(configuration, config.Id, runningPorts)
                .Where(i => i.Severity == ValidationSeverity.Error).ToList();
            if (errors.Count > 0)
                throw new InvalidOperationException($"Group '{groupId}' cannot start: " + string.Join("; ", errors.Select(e => e.Message)));

            var hub = configuration.Hub;
            var bindAddress = ServiceBindAddress.Resolve(hub.BindAddress, _logger, $"Group {config.Id}");
            var group = new RadioGroup(
                _loggerFactory.CreateLogger<RadioGroup>(),
                config,
                AuthenticationRules.IsGroupPasswordRequired(config.Authentication),
                _writeConsoleLogLine,
                _bridgeFactory,
                _loggerFactory,
                bindAddress,
                BindAddresses.IsNetworkExposed(hub.BindAddress)
                    ? HostConfiguration.BindAddressPolicyConfigured
                    : HostConfiguration.BindAddressPolicyLoopbackEnforced)
            {
                RadioHandlerFactory = _radioHandlerFactory.CreateAsync,
            };
            group.SetManagementPort(_managementPort);
            group.SetOwnershipCooldown(hub.OwnershipCooldownMs);
            group.SetReduceBandwidth(hub.ReduceBandwidth);
            try
            {
                await group.StartAsync(ct);
            }
            catch
            {
                await group.DisposeAsync();
                throw;
            }

            _groups[config.Id] = group;
            _logger.LogInformation("Group {GroupId} started on control port {Port}", config.Id, group.Port);
            // Radios are built and connected in the background, so a slow radio does not hold the
            // group (or the hub) back; the connection monitor keeps retrying those that fail.
            foreach (var radio in config.Radios.Where(r => r.Enabled))
                _ = AddRadioAsync(group, radio, CancellationToken.None);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stops a running group and forgets it; false when it was not running.</summary>
    public async Task<bool> StopGroupAsync(string groupId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!_groups.TryRemove(groupId, out var group))
                return false;
            await group.DisposeAsync();
            _logger.LogInformation("Group {GroupId} stopped", groupId);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAllGroupsAsync(CancellationToken ct = default)
    {
        foreach (var groupId in _groups.Keys.ToList())
        {
            try
            {
                await StopGroupAsync(groupId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Error stopping group {GroupId}", groupId);
            }
        }
    }

    /// <summary>Unkeys every transmitting radio at once, then stops every group.</summary>
    public async Task ForceStopAllAsync(CancellationToken ct = default)
    {
        await Task.WhenAll(_groups.Values.Select(g => g.ShutdownAsync("force stop")));
        await StopAllGroupsAsync(ct);
    }

    /// <summary>Stops one radio of a running group and drops its handler; false when there is none.</summary>
    public async Task<bool> StopRadioAsync(string groupId, string radioId, CancellationToken ct = default) =>
        GetGroup(groupId) is { } group && group.ContainsRadio(radioId) && await group.StopRadioAsync(radioId, ct);

    /// <summary>
    /// Powers a radio of a running group on (the group wakes and connects it) or off (the radio's power
    /// command); null when the group does not run or holds no such radio.
    /// </summary>
    public async Task<(bool Success, string? Error)?> PowerRadioAsync(string groupId, string radioId, bool on, CancellationToken ct = default)
    {
        if (GetGroup(groupId) is not { } group || !group.ContainsRadio(radioId))
            return null;
        return on ? await group.PowerOnRadioAsync(radioId, ct) : await group.PowerOffRadioAsync(radioId, ct);
    }

    /// <summary>
    /// Replaces a radio's handler with a new one built from the current configuration and connects
    /// it; false when the group does not run or the radio is not configured.
    /// </summary>
    public async Task<bool> RestartRadioAsync(string groupId, string radioId, CancellationToken ct = default)
    {
        var group = GetGroup(groupId);
        var radio = _configManager.GetGroup(groupId)?.Radios.FirstOrDefault(r => r.Id == radioId);
        if (group is null || radio is null)
            return false;
        if (group.ContainsRadio(radioId))
            await group.StopRadioAsync(radioId, ct);
        return radio.Enabled && await AddRadioAsync(group, radio, ct);
    }

    /// <summary>Hands the saved configuration to each running group.</summary>
    public void ApplyConfiguration(LorvoLiaConfiguration configuration)
    {
        foreach (var config in configuration.Groups)
        {
            if (!_groups.TryGetValue(config.Id, out var group))
                continue;
            group.UpdateConfiguration(config, configuration.Hub.ReduceBandwidth);
            group.SetOwnershipCooldown(configuration.Hub.OwnershipCooldownMs);
        }
    }

    /// <summary>
    /// Connects a radio that is not part of any running group, reads its state and lets it go
    /// (a connection test before the configuration is saved).
    /// </summary>
    public async Task<(bool Connected, string? Error, RadioState? State)> ProbeRadioAsync(
        RadioConfiguration radio, TimeSpan timeout, CancellationToken ct = default)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        IRadioHandler handler;
        try
        {
            handler = await _radioHandlerFactory.CreateAsync(radio, limit.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, $"No answer within {timeout.TotalSeconds:0} s", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message, null);
        }

        await using (handler)
        {
            var connected = handler.ConnectionState == ConnectionState.Connected;
            var state = connected ? handler.CurrentState.Clone() : null;
            await handler.DisconnectAsync(CancellationToken.None);
            return (connected, connected ? null : $"Radio '{radio.Id}' did not answer", state);
        }
    }

    /// <summary>Runs the diagnostics of a connected radio in a running group; null when there is none.</summary>
    public async Task<DiagnosticsReport?> TestRadioAsync(string groupId, string radioId, CancellationToken ct = default) =>
        (GetGroup(groupId) as IExclusiveControlHost)?.FindRadio(radioId) is { ConnectionState: ConnectionState.Connected } radio
            ? await radio.RunDiagnosticsAsync(ct)
            : null;

    public IReadOnlyDictionary<string, GroupStatus> GetAllGroupStatus() =>
        _groups.Values.ToDictionary(g => g.GroupId, g => g.GetStatus(), StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<RadioState> GetGroupRadioStates(string groupId) =>
        GetGroup(groupId)?.GetRadioStates() ?? [];

    public async ValueTask DisposeAsync()
    {
        await StopAllGroupsAsync();
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Builds, connects and adds one radio; false when it could not be built or did not connect.</summary>
    private async Task<bool> AddRadioAsync(RadioGroup group, RadioConfiguration radio, CancellationToken ct)
    {
        try
        {
            var handler = await _radioHandlerFactory.CreateAsync(radio, ct);
            if (!group.IsRunning)
            {
                // The group stopped while the radio was being built.
                await handler.DisposeAsync();
                return false;
            }

            group.AddRadio(handler);
            return handler.ConnectionState == ConnectionState.Connected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Radio {RadioId} of group {GroupId} could not be built; it is left out", radio.Id, group.GroupId);
            return false;
        }
    }
}
