using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NAudio.CoreAudioApi;

namespace LORVOLIA.UI.ViewModels;

/// <summary>
/// Members of <see cref="SettingsViewModel"/> that its other part uses and no part held: the value
/// normalisers, the device and address lists, and the display of what the service reports.
/// </summary>
public sealed partial class SettingsViewModel
{
    /// <summary>The IPv4 addresses of this machine's network interfaces that are up.</summary>
    public ObservableCollection<string> NetworkAddresses { get; } = [];

    private static string NormalizeTheme(string? theme) =>
        new[] { "Light", "Dark", "System" }.FirstOrDefault(t => string.Equals(t, theme?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "System";

    /// <summary>A log level name as one of <see cref="LogLevelOptions"/>; error and fatal show as Warn.</summary>
    private static string NormalizeLogLevel(string? level, string fallback) => level?.Trim().ToLowerInvariant() switch
    {
        "trace" or "debug" => "Debug",
        "info" or "information" => "Info",
        "warn" or "warning" or "error" or "fatal" => "Warn",
        _ => fallback,
    };

    /// <summary>A log level name in the form the service stores.</summary>
    private static string NormalizeServerLogLevel(string? level, string fallback) => level?.Trim().ToLowerInvariant() switch
    {
        "trace" => "Trace",
        "debug" => "Debug",
        "info" or "information" => "Information",
        "warn" or "warning" => "Warning",
        "error" => "Error",
        "fatal" => "Fatal",
        _ => fallback,
    };

    /// <summary>Lists the WASAPI render and capture devices (Windows only) and selects the saved ones.</summary>
    private void RefreshAudioDevices()
    {
        AudioOutputDevices.Clear();
        AudioInputDevices.Clear();
        if (!OperatingSystem.IsWindows())
            return;
        using var enumerator = new MMDeviceEnumerator();
        var states = ShowUnavailableAudioDevices ? DeviceState.All : DeviceState.Active;
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, states))
        {
            var key = new RadioKey(device.ID, device.FriendlyName, device.State == DeviceState.Active);
            AudioOutputDevices.Add(key);
            if (device.ID == _clientConfig.AudioOutputDeviceId)
                SelectedAudioOutputDevice = key;
        }

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, states))
            AudioInputDevices.Add(new AudioInputDevice(device.FriendlyName, device.ID, device.State == DeviceState.Active));
        SelectedAudioInputDevice = AudioInputDevices.FirstOrDefault(d => d.Hint == _clientConfig.AudioInputDeviceId) is { Hint: not null } input ? input : null;
        CanTransmitMicrophone = AudioInputDevices.Any(d => d.Available);
    }

    private void RefreshNetworkAddresses()
    {
        NetworkAddresses.Clear();
        foreach (var address in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up)
                     .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                     .Select(a => a.Address)
                     .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
            NetworkAddresses.Add(address.ToString());
    }

    /// <summary>
    /// Shows the service's bind address as an option: loopback is Inactive, any address All
    /// Networks, one other address the specific entry (the Localhost option) with that address.
    /// </summary>
    private void ApplyEffectiveNetworkAccess(string? bindAddress)
    {
        var text = bindAddress?.Trim() ?? string.Empty;
        var isAny = text.Length == 0 || string.Equals(text, "Wildcard", StringComparison.OrdinalIgnoreCase);
        var isIp = IPAddress.TryParse(text, out var ip);
        isAny |= isIp && (ip!.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any));
        IsServiceNetworkExposed = isAny || (isIp && !IPAddress.IsLoopback(ip!));
        IsNetworkAccessSpecific = IsServiceNetworkExposed && !isAny;
        NetworkAccess = !IsServiceNetworkExposed ? "Inactive" : isAny ? "All Networks" : "Localhost";
        NetworkAccessAddress = IsNetworkAccessSpecific ? text : string.Empty;
    }

    /// <summary>The folder can be shown only when the service's log path exists on this machine.</summary>
    private void ApplyEffectiveServerLogPath(string? logPath)
    {
        ServerLogPath = logPath;
        CanShowServerLogFolder = !string.IsNullOrWhiteSpace(logPath) && (Directory.Exists(logPath) || File.Exists(logPath));
    }

    /// <summary>The server host with the saved management port, the port left out when it is the default 17300.</summary>
    private void RefreshManagementPortDisplay()
    {
        var port = _savedManagementPort > 0 ? _savedManagementPort : _activeManagementPort;
        ManagementPortDisplay = port <= 0 ? string.Empty
            : port == 17300 ? _clientConfig.ServerHost
            : $"{_clientConfig.ServerHost}:{port}";
    }

    private void OnConnectionChanged(object? sender, bool connected)
    {
        if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess)
            IsConnected = connected;
        else
            _dispatcherQueue.TryEnqueue(() => IsConnected = connected);
    }
}
