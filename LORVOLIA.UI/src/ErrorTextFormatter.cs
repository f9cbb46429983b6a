/*
 * Acts as a view model for a management service: it connects, loads the service configuration into
 * group view models, and sends group and radio commands and configuration saves back through
 * `_managementClient`. The constructor fills the connection fields from the client configuration,
 * falling back to defaults, then starts server discovery and subscribes to client events.
 * `ConnectAsync` validates the settings, connects, and then calls
 * `LoadConfigurationFromServerAsync`, which rebuilds `Groups` while holding a one-slot semaphore.
 * Edit commands change `Groups` or a group's radios locally, then call `PersistAndReloadAsync`,
 * which sends the whole configuration and reloads from the server only when the save fails.
 * Results are reported through `StatusMessage`, and most commands set `IsBusy` around their work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Handbook;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

public sealed partial class ErrorTextFormatter : ObservableObject, IDisposable
{
    /// <summary>
    /// Fallback host, used when the client configuration's `ServerHost` is null, empty or only
    /// whitespace.
    /// </summary>
    private const string DefaultServiceHost = "localhost";
    /// <summary>
    /// Fallback port, used when the configured `ServerPort` is zero or negative.
    /// </summary>
    private const int DefaultServicePort = 17300;

    /// <summary>
    /// Every remote operation in this class goes through this client: connect, status,
    /// configuration get and update, handbooks, and group and radio commands.
    /// </summary>
    private readonly CatClient _managementClient;
    private readonly ILogger<ErrorTextFormatter>? _logger;
    /// <summary>
    /// One-slot semaphore that lets only one `LoadConfigurationFromServerAsync` run at a time, so
    /// two loads cannot interleave their `Groups.Clear` and `Add` steps.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Captured in the constructor, so it belongs to the thread that created this object.
    /// `GetForCurrentThread` returns null on a thread without a dispatcher queue.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly LorvoLiaClientConfiguration _clientConfiguration;
    /// <summary>
    /// Receives a local copy of each configuration loaded from the server. If that save fails, the
    /// failure is only logged.
    /// </summary>
    private readonly ManagementClient _configurationStorage;
    private readonly DiscoveryListener _discoveryClient;
    /// <summary>
    /// Makes `Dispose` idempotent; a second call returns before touching any event or resource.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// The configuration last fetched from the server; it stays null until the first successful
    /// load. `SaveConfigurationAsync` overwrites its `Groups` from the view models and sends the
    /// whole object back.
    /// </summary>
    private LorvoLiaConfiguration? _currentConfiguration;

    public ErrorTextFormatter(
        CatClient managementClient,
        LorvoLiaClientConfiguration clientConfiguration,
        ManagementClient configurationStorage,
        ILogger<ErrorTextFormatter>? logger = null)
    {
        _managementClient = managementClient;
        _clientConfiguration = clientConfiguration;
        _configurationStorage = configurationStorage;
        _logger = logger;
        // Example: a `ServerHost` of "   " gives "localhost", and a `ServerPort` of 0 gives 17300.
        // `ServicePortText` then mirrors the chosen port as invariant-culture text, so the text
        // field and the number start in agreement.
        ServiceHost = string.IsNullOrWhiteSpace(_clientConfiguration.ServerHost)
            ? DefaultServiceHost
            : _clientConfiguration.ServerHost;
        ServicePort = _clientConfiguration.ServerPort > 0 ? _clientConfiguration.ServerPort : DefaultServicePort;
        ServicePortText = ServicePort.ToString(CultureInfo.InvariantCulture);
        ServicePassword = _clientConfiguration.ManagementPassword ?? string.Empty;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // Discovery starts right away, before any connection, so servers can be listed while
        // disconnected. The callback is subscribed before `StartListening` is called.
        _discoveryClient = new DiscoveryListener(null);
        _discoveryClient.Subscribe(OnDiscoveredServersChanged);
        _discoveryClient.StartListening();

        // These handlers stay attached until `Dispose`, which removes the same three.
        _managementClient.ConnectionStateChanged += OnConnectionStateChanged;
        _managementClient.LogAvailable += OnLogAvailable;
        _managementClient.ServiceStatusReceived += OnStatusAvailable;
    }

    /// <summary>
    /// The toolkit source generator turns this field into a public `IsConnected` property. Each
    /// change raises `CanExecuteChanged` on the listed commands, so their `CanExecute` methods are
    /// checked again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerOnRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerOffRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestartGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteRadioCommand))]
    private bool isConnected;

    [ObservableProperty]
    private string connectionStatus = "Not connected";

    [ObservableProperty]
    private string serviceHost = DefaultServiceHost;

    [ObservableProperty]
    private int servicePort = DefaultServicePort;

    /// <summary>
    /// Holds the port as the user typed it; `ConnectAsync` parses it together with the host through
    /// `TryParseConnectionSettings` and writes normalized values back.
    /// </summary>
    [ObservableProperty]
    private string servicePortText = DefaultServicePort.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string servicePassword = string.Empty;

    public ObservableCollection<SessionInfo> DiscoveredServers { get; } = new();

    [ObservableProperty]
    private bool hasDiscoveredServers;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = "Idle.";

    /// <summary>
    /// `LastSaveSummary` is notified along with this field, because it is computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastSaveSummary))]
    private DateTimeOffset? lastSavedAt;

    /// <summary>
    /// Formats the save time in local time with the current culture's long time pattern, for
    /// example "Last save: 14:05:09". It is empty until the first successful save.
    /// </summary>
    public string LastSaveSummary => LastSavedAt is { } timestamp
        ? $"Last save: {timestamp.ToLocalTime():T}"
        : string.Empty;

    public ObservableCollection<GroupViewModel> Groups { get; } = new();

    /// <summary>
    /// A change of selected group refreshes the group commands and also every radio command,
    /// because the radio commands act on the selected group too.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestartGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopRadioCommand))]
    private GroupViewModel? selectedGroup;

    public ObservableCollection<RadioSettingsViewModel> Radios { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerOnRadioCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerOffRadioCommand))]
    private RadioSettingsViewModel? selectedRadio;

    [ObservableProperty]
    private HandbookSummary[] availableHandbooks = Array.Empty<HandbookSummary>();

    [ObservableProperty]
    private ServiceStatus? serviceStatus;

    [ObservableProperty]
    private string serverLogLevelDisplay = "Error";

    /// <summary>
    /// Set by `SaveConfigurationAsync` on failure and cleared on success. `PersistAndReloadAsync`
    /// reads it to restore the error text after a reload has overwritten `StatusMessage`.
    /// </summary>
    public string? LastSaveError { get; private set; }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // The flag is set first, so a re-entrant call to `Dispose` returns early. Handlers are
        // detached before the discovery client and the semaphore are disposed.
        _isDisposed = true;
        _managementClient.ConnectionStateChanged -= OnConnectionStateChanged;
        _managementClient.LogAvailable -= OnLogAvailable;
        _managementClient.ServiceStatusReceived -= OnStatusAvailable;
        _discoveryClient.Unsubscribe(OnDiscoveredServersChanged);
        _discoveryClient.Dispose();
        _refreshGate.Dispose();
    }

    /// <summary>
    /// The generator exposes this method as `ConnectCommand`. It has no `CanExecute`, so it can run
    /// while already connected.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        // When validation fails, nothing is sent and the client is never called; the validation
        // message is shown instead.
        if (!TryParseConnectionSettings(out var host, out var port, out var validationError))
        {
            ConnectionStatus = "Not connected";
            StatusMessage = validationError;
            _logger?.LogWarning("Server connect skipped due to invalid settings. Host='{Host}', Port='{PortText}', ParsedPort={Port}, Reason='{Reason}'", ServiceHost, ServicePortText, ServicePort, validationError);
            return;
        }

        // Writing the parsed values back normalizes the fields, for example port text " 17300 "
        // becomes "17300", if `TryParseConnectionSettings` accepts it.
        ServiceHost = host;
        ServicePort = port;
        ServicePortText = port.ToString(CultureInfo.InvariantCulture);

        IsBusy = true;
        StatusMessage = $"Connecting to {ServiceHost}:{ServicePort}...";

        try
        {
            await _managementClient.ConnectAsync(ServiceHost, ServicePort, ServicePassword);
            _ = UpdateMasterVolumeMappingAsync();
            // `IsConnected` becomes true only after the client connect call returns without
            // throwing.
            IsConnected = true;
            ConnectionStatus = $"Connected to {ServiceHost}:{ServicePort}";
            StatusMessage = "Connected to management service.";

            // `LoadConfigurationFromServerAsync` catches its own errors, so a failed load leaves
            // the view connected but with only a failure message.
            await LoadConfigurationFromServerAsync();

            _logger?.LogInformation(
                "Connected to LORVOLIA management service at {Host}:{Port}.",
                ServiceHost,
                ServicePort);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to connect to LORVOLIA management service.");
            ConnectionStatus = "Not connected";
            StatusMessage = $"Connection failed: {ex.Message}";
            IsConnected = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshStatusAsync()
    {
        // Does nothing while disconnected, so a click before connecting sends no request.
        if (!IsConnected)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Refreshing status...";

        try
        {
            var status = await _managementClient.RequestStatusAsync();
            UpdateStatusFromServer(status);
            // The timestamp is local wall-clock time in the culture's long time format.
            StatusMessage = $"Status updated at {DateTime.Now:T}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh server status.");
            StatusMessage = $"Status refresh failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddGroupAsync()
    {
        try
        {
            StatusMessage = "loading...";

            // Names and port come from the current count. Example: with 2 groups the new one is
            // "New_Group_3" / "New Group 3", and its control port is
            // `ControlPortForGroupIndex(2)`. After a delete, a count-based id can repeat an
            // existing id.
            var newGroup = new GroupViewModel
            {
                Id = $"New_Group_{Groups.Count + 1}",
                Name = $"New Group {Groups.Count + 1}",
                ControlPort = LorvoLiaPorts.ControlPortForGroupIndex(Groups.Count),
                AutoStart = true,
                ShutdownPolicy = GroupShutdownPolicy.CleanupThenClose,
                Status = "Validating…",
            };

            // The group is added locally before saving. If the save fails, `PersistAndReloadAsync`
            // reloads from the server, which drops the unsaved group again.
            Groups.Add(newGroup);
            if (await PersistAndReloadAsync())
            {
                StatusMessage = $"Group '{newGroup.Name}' added.";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add group.");
            StatusMessage = $"Add group failed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditGroup))]
    private async Task EditGroupAsync()
    {
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanModifyGroup))]
    private async Task DeleteGroupAsync()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        // Name and id are copied first, because removing the group and reloading can change or
        // clear `SelectedGroup`, and the messages below still need them.
        var groupName = SelectedGroup.Name;
        var groupId = SelectedGroup.Id;
        IsBusy = true;
        StatusMessage = $"Removing group '{SelectedGroup.Name}'...";
        try
        {
            // A group whose status text is exactly "Running" is stopped before removal; any other
            // status text skips the stop. A failing stop throws into the catch below, and the
            // group stays in the list.
            if (SelectedGroup.Status == "Running")
            {
                await _managementClient.StopGroupAsync(SelectedGroup.Id);
            }

            // The group is removed locally first, then the whole configuration is saved. On save
            // failure the reload restores the server's list, and the save error stays shown.
            Groups.Remove(SelectedGroup);
            if (!await PersistAndReloadAsync())
            {
                return;
            }

            StatusMessage = $"Group '{groupName}' removed.";
            _logger?.LogInformation("Group {GroupId} removed.", groupId);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to remove group {GroupName} ({GroupId}).", groupName, groupId);
            StatusMessage = $"Removing group '{groupName}' ({groupId}) failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartGroup))]
    private async Task StartGroupAsync()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        // `CanRunGroupOperation` receives the verb for its own checks; when it returns false, the
        // command ends without a request.
        if (!CanRunGroupOperation("start"))
        {
            return;
        }

        // Id and name are copied before the await so the timeout handler can report on the group
        // that was targeted.
        var groupId = SelectedGroup.Id;
        var groupName = SelectedGroup.Name;
        IsBusy = true;
        StatusMessage = $"Starting group '{SelectedGroup.Name}'...";
        try
        {
            await _managementClient.StartGroupAsync(SelectedGroup.Id);
            StatusMessage = $"Group '{SelectedGroup.Name}' started.";
            _logger?.LogInformation("Group {GroupId} started.", SelectedGroup.Id);
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "Group {GroupId} StartGroup response timed out. Waiting for status refresh.", groupId);
            await VerifyGroupStateAfterTimeoutAsync("StartGroup", groupId, groupName);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start group.");
            StatusMessage = $"Start group failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopGroup))]
    private async Task StopGroupAsync()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        // This command has no separate timeout branch; a `TimeoutException` here ends up in the
        // general catch as a failure message.
        if (!CanRunGroupOperation("stop"))
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Stopping group '{SelectedGroup.Name}'...";
        try
        {
            await _managementClient.StopGroupAsync(SelectedGroup.Id);
            StatusMessage = $"Group '{SelectedGroup.Name}' stopped.";
            _logger?.LogInformation("Group {GroupId} stopped.", SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to stop group.");
            StatusMessage = $"Stop group failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModifyGroup))]
    private async Task RestartGroupAsync()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        if (!CanRunGroupOperation("restart"))
        {
            return;
        }

        var groupId = SelectedGroup.Id;
        var groupName = SelectedGroup.Name;
        IsBusy = true;
        StatusMessage = $"Restarting group '{groupName}'...";

        try
        {
            // Uses the id captured before the await, so the request targets the group that was
            // selected when the command started.
            await _managementClient.RestartGroupAsync(groupId);
            StatusMessage = $"Group '{SelectedGroup.Name}' restarted.";
            _logger?.LogInformation("Group {GroupId} restarted.", SelectedGroup.Id);
        }
        catch (TimeoutException timeoutEx)
        {
            _logger?.LogWarning(timeoutEx, "Group {GroupId} restart response timed out. Waiting for follow-up status verification.", groupId);
            await VerifyGroupStateAfterTimeoutAsync("RestartGroup", groupId, groupName);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to restart group.");
            StatusMessage = $"Restart group failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddRadio))]
    private async Task AddRadioAsync()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        // Sets only the status text; no radio is created and nothing is saved or sent to the
        // service.
        StatusMessage = "Preparing new radio...";
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanEditRadio))]
    private async Task EditRadioAsync()
    {
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanDeleteRadio))]
    private async Task DeleteRadioAsync()
    {
        if (SelectedGroup is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var radioName = SelectedRadio.Name;
            var groupId = SelectedGroup.Id;
            StatusMessage = $"Removing radio '{radioName}'...";
            // The radio is removed from the view list, and the group's `Radios` list is rebuilt
            // from what remains. This step is needed because `SaveConfigurationAsync` builds each
            // group's configuration from its view model, not from `Radios`.
            Radios.Remove(SelectedRadio);
            SelectedGroup.Radios = Radios.Select(static v => v.ToConfiguration()).ToList();
            // If the save fails, the method stops here: the group is not restarted, and the save
            // error stays shown.
            if (!await PersistAndReloadAsync())
            {
                return;
            }

            // Only a group whose status is "Running" is restarted once the save succeeds; a
            // stopped group gets only the saved change.
            if (SelectedGroup.Status == "Running")
            {
                await _managementClient.RestartGroupAsync(SelectedGroup.Id);
            }

            StatusMessage = $"Radio '{radioName}' removed.";
            _logger?.LogInformation("Radio removal saved for group {GroupId} (selected group {SelectedGroupId}).", groupId, SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to remove radio.");
            StatusMessage = $"Remove radio failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartRadio))]
    private async Task StartRadioAsync()
    {
        if (SelectedGroup is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Starting radio '{SelectedRadio.Name}'...";
        try
        {
            // Start, stop and both power commands share the same shape: check that both a group
            // and a radio are selected, set `IsBusy`, send one request, and report the result in
            // `StatusMessage`.
            await _managementClient.StartRadioAsync(SelectedGroup.Id, SelectedRadio.Id);
            StatusMessage = $"Radio '{SelectedRadio.Name}' started.";
            _logger?.LogInformation("Radio {RadioId} on group {GroupId} started.", SelectedRadio.Id, SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start radio.");
            StatusMessage = $"Start radio failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopRadio))]
    private async Task StopRadioAsync()
    {
        if (SelectedGroup is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Stopping radio '{SelectedRadio.Name}'...";
        try
        {
            await _managementClient.StopRadioAsync(SelectedGroup.Id, SelectedRadio.Id);
            StatusMessage = $"Radio '{SelectedRadio.Name}' stopped.";
            _logger?.LogInformation("Radio {RadioId} on group {GroupId} stopped.", SelectedRadio.Id, SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to stop radio.");
            StatusMessage = $"Stop radio failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPowerOnRadio))]
    private async Task PowerOnRadioAsync()
    {
        if (SelectedGroup is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Powering on radio '{SelectedRadio.Name}'...";
        try
        {
            await _managementClient.PowerOnRadioAsync(SelectedGroup.Id, SelectedRadio.Id);
            StatusMessage = $"Powered on radio '{SelectedRadio.Name}'.";
            _logger?.LogInformation("Radio {RadioId} on group {GroupId} powered on.", SelectedRadio.Id, SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to power on radio.");
            StatusMessage = $"Power on radio failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPowerOffRadio))]
    private async Task PowerOffRadioAsync()
    {
        if (SelectedGroup is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Powering off radio '{SelectedRadio.Name}'...";
        try
        {
            await _managementClient.PowerOffRadioAsync(SelectedGroup.Id, SelectedRadio.Id);
            StatusMessage = $"Powered off radio '{SelectedRadio.Name}'.";
            _logger?.LogInformation("Radio {RadioId} on group {GroupId} powered off.", SelectedRadio.Id, SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to power off radio.");
            StatusMessage = $"Power off radio failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConnectToDiscoveredServerAsync(SessionInfo? server)
    {
        // Ignored while already connected, so picking a discovered server does not replace the
        // current connection.
        if (server is null || IsConnected)
        {
            return;
        }

        // The discovered host and port are copied into the editable fields, so `ConnectAsync` runs
        // its normal validation on them.
        ServiceHost = server.Host;
        ServicePort = server.Port;
        ServicePortText = server.Port.ToString(CultureInfo.InvariantCulture);
        await ConnectAsync();
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        try
        {
            // Local state is cleared only after the client disconnect returns. If it throws,
            // `IsConnected` and `Groups` stay as they were and only a log entry is written.
            await _managementClient.DisconnectAsync();
            IsConnected = false;
            ConnectionStatus = "Not connected";
            StatusMessage = "Disconnected";
            ServerLogLevelDisplay = "Error";
            // `ServiceStatus` is not cleared here, so the next configuration load reuses it
            // instead of requesting a fresh status.
            Groups.Clear();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error while disconnecting from management service.");
        }
    }

    /// <summary>
    /// Called only after a `TimeoutException`. It asks for status once, applies it, and reports
    /// whether the target group is running.
    /// </summary>
    private async Task VerifyGroupStateAfterTimeoutAsync(string operation, string groupId, string groupName)
    {
        try
        {
            StatusMessage = $"The {operation} request timed out. Checking whether group '{groupName}' is running...";
            var status = await _managementClient.RequestStatusAsync();
            UpdateStatusFromServer(status);

            // Ids are matched ordinally and case-sensitively. A null group list, a missing group,
            // or a null `IsRunning` all count as not running. Example: the status lists only "G1"
            // and `groupId` is "g1", so the message says stopped.
            var isRunning = status.Groups?.FirstOrDefault(g => string.Equals(g.Id, groupId, StringComparison.Ordinal))?.IsRunning ?? false;
            StatusMessage = isRunning
                ? $"Group '{groupName}' reports running after the {operation} request timed out."
                : $"Group '{groupName}' reports stopped after the {operation} request timed out.";
        }
        catch (Exception ex)
        {
            // A failed status query is logged as a warning, and the message states that the state
            // is unknown.
            _logger?.LogWarning(ex, "Status check after {Operation} timeout failed.", operation);
            StatusMessage = $"The {operation} request timed out and the status of group '{groupName}' could not be checked.";
        }
    }

    private async Task UpdateMasterVolumeMappingAsync()
    {
        await Task.CompletedTask;
    }

    private async Task<bool> SaveConfigurationAsync()
    {
        // Before the first successful load there is nothing to send, so this returns false without
        // changing `StatusMessage` or `LastSaveError`.
        if (_currentConfiguration is null)
        {
            return false;
        }

        IsBusy = true;
        StatusMessage = "Saving configuration...";

        try
        {
            // Replaces the groups of the last loaded configuration with the current view models;
            // the other parts of that configuration are sent back as they were loaded.
            _currentConfiguration.Groups = Groups.Select(static g => g.ToConfiguration()).ToList();
            foreach (var group in _currentConfiguration.Groups)
            {
                _logger?.LogInformation(
                    "Saving group {GroupId} (bridge profile {BridgeProfile}) with radios: {Radios}.",
                    group.Id,
                    group.BridgeProfile ?? "<none>",
                    string.Join(", ", group.Radios.Where(static r => !string.IsNullOrWhiteSpace(r.Id)).Select(static r => r.Id)));
            }

            await _managementClient.UpdateAsync(_currentConfiguration);
            StatusMessage = "Configuration saved.";
            _logger?.LogInformation("Configuration saved to server.");

            LastSavedAt = DateTimeOffset.Now;
            LastSaveError = null;
            return true;
        }
        catch (RemoteException ex)
        {
            _logger?.LogWarning(ex, "Service rejected {Operation}: {Message}", ex.Operation, ex.Message);
            LastSaveError = ToDisplayError(ex);
            StatusMessage = LastSaveError;
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to persist configuration.");
            LastSaveError = $"Save failed: {ex.Message}";
            StatusMessage = LastSaveError;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// After a successful save, the local view models are kept as they are, with no reload. After a
    /// failed save, the server's configuration is reloaded so local edits that the server never
    /// accepted are discarded.
    /// </summary>
    private async Task<bool> PersistAndReloadAsync()
    {
        if (await SaveConfigurationAsync())
        {
            return true;
        }

        // The save error is copied before the reload, because `LoadConfigurationFromServerAsync`
        // overwrites `StatusMessage` with its own progress and result.
        var saveError = LastSaveError;
        try
        {
            await LoadConfigurationFromServerAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to reload configuration after save failure.");
        }

        // The save error wins over the reload message. If `LastSaveError` is null, which happens
        // when no configuration was loaded yet, the current message stays.
        StatusMessage = saveError ?? StatusMessage;
        return false;
    }

    /// <summary>
    /// Wraps a load and reports a reload message. `LoadConfigurationFromServerAsync` handles its
    /// own failures internally, so this catch sees only errors from entering the semaphore.
    /// </summary>
    private async Task ReloadConfigurationAsync()
    {
        try
        {
            await LoadConfigurationFromServerAsync();
            StatusMessage = "Configuration reloaded.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to reload configuration.");
            StatusMessage = $"Reload failed: {ex.Message}";
        }
    }

    /// <summary>
    /// A load wrapper that does nothing while disconnected and, unlike the other wrappers, sets no
    /// message of its own.
    /// </summary>
    private async Task ReloadIfConnectedAsync()
    {
        if (!IsConnected)
        {
            return;
        }

        await LoadConfigurationFromServerAsync();
    }

    private async Task LoadConfigurationFromServerAsync()
    {
        // Waits for any running load to finish; the `finally` below releases the slot on every
        // path, including failures.
        await _refreshGate.WaitAsync();
        try
        {
            try
            {
                StatusMessage = "Loading configuration from server...";
                _logger?.LogInformation("Requesting configuration from server.");

                var configuration = await _managementClient.GetAsync();
                // Stored before the later steps, so a failure in the handbook or status request
                // still leaves the new configuration in place for later saves.
                _currentConfiguration = configuration;

                // The local copy is best effort: a storage failure is logged and the load goes on.
                try
                {
                    await _configurationStorage.SaveAsync(_currentConfiguration);
                }
                catch (Exception storageEx)
                {
                    _logger?.LogWarning(storageEx, "Failed to store configuration locally.");
                }

                UpdateServerLogLevel(_currentConfiguration?.Hub.LogLevel);
                _logger?.LogInformation(
                    "Configuration loaded from server with {GroupCount} groups.",
                    _currentConfiguration?.Groups?.Count ?? 0);

                AvailableHandbooks = await _managementClient.RequestHandbooksAsync();
                _logger?.LogInformation("Loaded {HandbookCount} handbooks.", AvailableHandbooks?.Length ?? 0);

                // `Groups` is cleared and refilled from the loaded configuration. Any local,
                // unsaved group changes are lost at this point, and a null group list leaves
                // `Groups` empty.
                Groups.Clear();
                foreach (var group in _currentConfiguration?.Groups ?? new List<GroupConfiguration>())
                {
                    Groups.Add(new GroupViewModel(group));
                }

                _logger?.LogInformation(
                    "Configuration ready: {GroupCount} groups mapped into UI production model.",
                    Groups.Count);

                // A status already known is applied again to the fresh view models. The server is
                // queried only when no status has been received yet, and a null response is
                // skipped.
                if (ServiceStatus is not null)
                {
                    _logger?.LogDebug("Applying the last known service status.");
                    UpdateStatusFromServer(ServiceStatus);
                }
                else
                {
                    _logger?.LogDebug("No service status known yet, requesting it from server.");
                    var status = await _managementClient.RequestStatusAsync();
                    _logger?.LogInformation("Service status received for {GroupCount} groups.", status?.Groups?.Count ?? 0);
                    if (status is not null)
                    {
                        UpdateStatusFromServer(status);
                    }
                }

                // `RestoreSelection` runs after `Groups` has been rebuilt and its status applied,
                // because the old selected objects are no longer in the list.
                RestoreSelection();
                StatusMessage = $"Loaded {Groups.Count} groups and {AvailableHandbooks?.Length ?? 0} handbooks.";
                _logger?.LogInformation("Configuration load completed.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load configuration from server.");
                StatusMessage = $"Configuration load failed: {ex.Message}";
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
