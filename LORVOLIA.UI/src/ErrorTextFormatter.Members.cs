using System.Globalization;
using LORVOLIA.Contracts.Protocol.Management;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

/// <summary>
/// Members of <see cref="ErrorTextFormatter"/> that its other part and its callers use and no part
/// held: the command guards, the client event handlers and the status mapping.
/// </summary>
public sealed partial class ErrorTextFormatter
{
    /// <summary>The text shown for a request the service refused: its message, then its code when it sent one.</summary>
    public static string Format(RemoteException ex) =>
        string.IsNullOrEmpty(ex.GetErrorCode()) ? ex.Message : $"{ex.Message} ({ex.GetErrorCode()})";

    private static string ToDisplayError(RemoteException ex) => Format(ex);

    private bool HasGroup => IsConnected && SelectedGroup is not null;

    private bool HasRadio => HasGroup && SelectedRadio is not null;

    private bool CanEditGroup() => HasGroup;

    private bool CanModifyGroup() => HasGroup;

    private bool CanStartGroup() => HasGroup;

    private bool CanStopGroup() => HasGroup;

    private bool CanAddRadio() => HasGroup;

    private bool CanEditRadio() => HasRadio;

    private bool CanDeleteRadio() => HasRadio;

    private bool CanStartRadio() => HasRadio;

    private bool CanStopRadio() => HasRadio;

    private bool CanPowerOnRadio() => HasRadio;

    private bool CanPowerOffRadio() => HasRadio;

    /// <summary>A group action needs the management connection; without it the reason is shown.</summary>
    private bool CanRunGroupOperation(string operation)
    {
        if (IsConnected)
            return true;
        StatusMessage = $"Cannot {operation} the group: not connected.";
        return false;
    }

    /// <summary>The host must not be blank and the port text must be a number from 1 to 65535.</summary>
    private bool TryParseConnectionSettings(out string host, out int port, out string validationError)
    {
        host = (ServiceHost ?? string.Empty).Trim();
        validationError = string.Empty;
        if (!int.TryParse(ServicePortText, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
            validationError = $"Invalid port '{ServicePortText}': enter a number from 1 to 65535.";
        if (host.Length == 0)
            validationError = "Enter the server host.";
        return validationError.Length == 0;
    }

    /// <summary>Applies running state and client count of each known group from a status.</summary>
    private void UpdateStatusFromServer(ServiceStatus status)
    {
        ServiceStatus = status;
        foreach (var group in Groups)
        {
            var info = status.Groups?.FirstOrDefault(g => string.Equals(g.Id, group.Id, StringComparison.Ordinal));
            group.Status = info?.IsRunning == true ? "Running" : "Stopped";
            group.ConnectedClients = info?.ConnectedClients ?? 0;
        }
    }

    private void UpdateServerLogLevel(string? logLevel) =>
        ServerLogLevelDisplay = string.IsNullOrWhiteSpace(logLevel) ? "Error" : logLevel;

    /// <summary>
    /// After a reload, selects the group and radio with the ids selected before (else the first
    /// group) and lists the selected group's radios.
    /// </summary>
    private void RestoreSelection()
    {
        var groupId = SelectedGroup?.Id;
        var radioId = SelectedRadio?.Id;
        SelectedGroup = Groups.FirstOrDefault(g => g.Id == groupId) ?? Groups.FirstOrDefault();
        Radios.Clear();
        foreach (var radio in SelectedGroup?.Radios ?? [])
            Radios.Add(new RadioSettingsViewModel(radio));
        SelectedRadio = Radios.FirstOrDefault(r => r.Id == radioId);
    }

    /// <summary>Runs on the UI thread: at once when already there or when there is no queue, else queued.</summary>
    private void OnUi(Action action)
    {
        if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess)
            action();
        else
            _dispatcherQueue.TryEnqueue(() => action());
    }

    private void OnConnectionStateChanged(object? sender, bool connected)
    {
        if (connected)
            return;
        OnUi(() =>
        {
            IsConnected = false;
            ConnectionStatus = "Not connected";
        });
    }

    private void OnLogAvailable(object? sender, string message)
    {
        _logger?.LogWarning("Management client: {Message}", message);
        OnUi(() => StatusMessage = message);
    }

    private void OnStatusAvailable(object? sender, ServiceStatus status) => OnUi(() => UpdateStatusFromServer(status));

    /// <summary>Lists each management service heard on the LAN by its address and management port.</summary>
    private void OnDiscoveredServersChanged() => OnUi(() =>
    {
        DiscoveredServers.Clear();
        foreach (var beacon in _discoveryClient.Servers)
            DiscoveredServers.Add(new SessionInfo(beacon.Address, beacon.ManagementPort));
        HasDiscoveredServers = DiscoveredServers.Count > 0;
    });
}

/// <summary>A management service found on the LAN, which the user can connect to.</summary>
public sealed record SessionInfo(string Host, int Port);
