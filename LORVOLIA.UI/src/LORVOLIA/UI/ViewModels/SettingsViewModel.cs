/*
 * Backs a settings page that shows two sources of settings side by side: local client preferences
 * read from LorvoLiaClientConfiguration, and service settings read and written through the
 * CatClient management connection. Most Apply methods share one pattern: check IsConnected, raise
 * IsBusy, fetch the whole service configuration, change one field, send it back with UpdateAsync,
 * and only then copy the value into the bound property and set StatusMessage. RefreshSettingsAsync
 * reloads both sources, and it is the only place that reads service values such as versions and
 * ports. The constructor subscribes to connection changes, and Dispose removes that subscription.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace LORVOLIA.UI.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly CatClient _managementApi;
    private readonly LorvoLiaClientConfiguration _clientConfig;
    private readonly ManagementClient _managementClient;
    private readonly LogArchiveExporter _logExporter;
    private readonly ILogger<SettingsViewModel>? _logger;
    /// <summary>
    /// Captured once in the constructor with GetForCurrentThread, so the view model must be built
    /// on the UI thread; on a thread without a dispatcher queue this is null.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    private bool _disposed;
    /// <summary>
    /// Port reported by the running service through GetStatusAsync in RefreshSettingsAsync, kept
    /// apart from the saved value below because a newly saved port need not be the one in use yet.
    /// </summary>
    private int _activeManagementPort;
    /// <summary>
    /// Port stored in the service configuration; ApplyManagementPortAsync sets it after a
    /// successful update, and RefreshSettingsAsync resets both port fields to 0 when disconnected.
    /// </summary>
    private int _savedManagementPort;

    /// <summary>
    /// Seeds the local settings from the client configuration, loads country options, network
    /// addresses and about texts, and subscribes to connection changes last. Service-side
    /// properties keep their declared defaults (for example ServerVersion "??" and
    /// OwnershipCooldownSeconds 5) until RefreshSettingsAsync is awaited.
    /// </summary>
    public SettingsViewModel(
        CatClient managementApi,
        LorvoLiaClientConfiguration clientConfig,
        ManagementClient managementClient,
        LogArchiveExporter logExporter,
        ILogger<SettingsViewModel>? logger = null)
    {
        _managementApi = managementApi;
        _clientConfig = clientConfig;
        _managementClient = managementClient;
        _logExporter = logExporter;
        _logger = logger;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

        // Initialize app settings from client config
        Theme = NormalizeTheme(_clientConfig.Theme);
        AutoConnectLastServer = _clientConfig.AutoConnectLastServer;
        AutoConnectLastRadioGroup = _clientConfig.AutoConnectLastRadioGroup;
        ApplicationLogLevel = NormalizeLogLevel(_clientConfig.LogLevel, "Info");
        CheckForUpdates = _clientConfig.CheckForUpdates;
        SendStatistics = _clientConfig.SendStatistics;
        ReceiveSignal = _clientConfig.ReceiveSignal;
        ShowUnavailableAudioDevices = _clientConfig.ShowUnavailableAudioDevices;
        StationCallsign = _clientConfig.StationCallsign;
        // A blank or whitespace country becomes null rather than an empty string;
        // RefreshSettingsAsync applies the same mapping.
        StationCountry = string.IsNullOrWhiteSpace(_clientConfig.StationCountry) ? null : _clientConfig.StationCountry;
        RefreshAudioDevices();

        // Client info
        IsConnected = _managementApi.IsConnected();

        foreach (var country in ViewLog.Instance().Countries)
        {
            CountryOptions.Add(country);
        }

        // Load available network addresses
        RefreshNetworkAddresses();

        // Load about content
        EulaText         = ReleaseNotes.GetEulaText();
        ChangelogRtf     = ReleaseNotes.GetChangelogRtf();

        // Subscribe to connection changes
        _managementApi.ConnectionStateChanged += OnConnectionChanged;
    }

    #region App Settings

    /// <summary>Log level options.</summary>
    public ObservableCollection<string> LogLevelOptions { get; } =
    [
        "Warn", "Debug", "Info"
    ];

    /// <summary>Network access options.</summary>
    public ObservableCollection<string> NetworkAccessOptions { get; } =
    [
        "Inactive",
        "All Networks",
        "Private Only",
        "Localhost"
    ];

    /// <summary>Selected network access address.</summary>
    [ObservableProperty]
    public partial string NetworkAccessAddress { get; set; } = string.Empty;

    /// <summary>Theme options.</summary>
    public ObservableCollection<string> ThemeOptions { get; } =
    [
        "Light",
        "Dark",
        "System"
    ];

    /// <summary>Selected theme.</summary>
    [ObservableProperty]
    public partial string Theme { get; set; } = "Light";

    /// <summary>Auto-connect to last used server.</summary>
    [ObservableProperty]
    public partial bool AutoConnectLastServer { get; set; }

    /// <summary>Auto-connect to last used radio group.</summary>
    [ObservableProperty]
    public partial bool AutoConnectLastRadioGroup { get; set; }

    /// <summary>Application log level.</summary>
    [ObservableProperty]
    public partial string ApplicationLogLevel { get; set; } = "Info";

    /// <summary>Server log level.</summary>
    [ObservableProperty]
    public partial string ServerLogLevel { get; set; } = "Info";

    /// <summary>Auto-start web page monitor.</summary>
    [ObservableProperty]
    public partial bool AutoStartWebPageMonitor { get; set; } = true;

    /// <summary>Start server minimized.</summary>
    [ObservableProperty]
    public partial bool StartMinimized { get; set; } = true;

    /// <summary>Show unavailable audio devices.</summary>
    [ObservableProperty]
    public partial bool ShowUnavailableAudioDevices { get; set; } = true;

    /// <summary>Allow client audio to recover when a device is reconnected through another USB port.</summary>
    [ObservableProperty]
    public partial bool AudioRecoveryAcrossUsbPorts { get; set; }

    /// <summary>Allow automatic operator discovery and client endpoint reporting.</summary>
    [ObservableProperty]
    public partial bool DiscoveryEnabled { get; set; } = true;

    /// <summary>Reduce bandwidth for new clients.</summary>
    [ObservableProperty]
    public partial bool ReduceBandwidth { get; set; }

    /// <summary>Server-side ownership cooldown in seconds.</summary>
    [ObservableProperty]
    public partial int OwnershipCooldownSeconds { get; set; } = 5;

    /// <summary>Server log path.</summary>
    [ObservableProperty]
    public partial string? ServerLogPath { get; set; }

    /// <summary>Whether the server log folder can be shown.</summary>
    [ObservableProperty]
    public partial bool CanShowServerLogFolder { get; set; }

    /// <summary>Check for updates automatically.</summary>
    [ObservableProperty]
    public partial bool CheckForUpdates { get; set; }

    /// <summary>Send usage statistics.</summary>
    [ObservableProperty]
    public partial bool SendStatistics { get; set; }

    /// <summary>Server-side check for updates.</summary>
    [ObservableProperty]
    public partial bool ServerCheckForUpdates { get; set; }

    /// <summary>Server-side statistics sending.</summary>
    [ObservableProperty]
    public partial bool ServerSendStatistics { get; set; }

    /// <summary>Audio output devices.</summary>
    public ObservableCollection<RadioKey> AudioOutputDevices { get; } = [];

    /// <summary>Audio input devices.</summary>
    public ObservableCollection<AudioInputDevice> AudioInputDevices { get; } = [];

    /// <summary>Selected audio output device.</summary>
    [ObservableProperty]
    public partial RadioKey? SelectedAudioOutputDevice { get; set; }

    /// <summary>Selected audio input device.</summary>
    [ObservableProperty]
    public partial AudioInputDevice? SelectedAudioInputDevice { get; set; }

    /// <summary>Transmit microphone only while TX/PTT is active.</summary>
    [ObservableProperty]
    public partial bool TransmitMicrophoneOnPtt { get; set; }

    /// <summary>Whether microphone transmission is available.</summary>
    [ObservableProperty]
    public partial bool CanTransmitMicrophone { get; set; }

    /// <summary>Receive audio jitter buffer in milliseconds.</summary>
    [ObservableProperty]
    public partial int AudioJitterBufferMs { get; set; } = 200;

    /// <summary>Receive TX audio when not transmitting.</summary>
    [ObservableProperty]
    public partial bool ReceiveSignal { get; set; } = true;

    /// <summary>Station callsign.</summary>
    [ObservableProperty]
    public partial string StationCallsign { get; set; } = string.Empty;

    /// <summary>Station country.</summary>
    [ObservableProperty]
    public partial string? StationCountry { get; set; }

    /// <summary>Network access option.</summary>
    [ObservableProperty]
    public partial string NetworkAccess { get; set; } = "Inactive";

    /// <summary>Whether a specific network address is selected.</summary>
    [ObservableProperty]
    public partial bool IsNetworkAccessSpecific { get; set; }

    /// <summary>Whether the management service is currently exposed on the network.</summary>
    [ObservableProperty]
    public partial bool IsServiceNetworkExposed { get; set; }

    /// <summary>Management service version.</summary>
    [ObservableProperty]
    public partial string ServerVersion { get; set; } = "??";

    /// <summary>Whether the management service has a known newer release.</summary>
    [ObservableProperty]
    public partial bool ServerUpdateAvailable { get; set; }

    /// <summary>Latest known management service release version.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerUpdateText))]
    public partial string? ServerLatestVersion { get; set; }

    /// <summary>
    /// Empty unless ServerLatestVersion has text; with a value it reads "Latest version:
    /// &lt;value&gt; (download)". The NotifyPropertyChangedFor attribute on ServerLatestVersion
    /// raises change notifications for this property, because a computed property raises none
    /// itself.
    /// </summary>
    public string ServerUpdateText =>
        !string.IsNullOrWhiteSpace(ServerLatestVersion)
            ? $"Latest version: {ServerLatestVersion} (download)"
            : string.Empty;

    /// <summary>Client version.</summary>
    public string ClientVersion => VersionInfo.GetCurrent();

    #endregion

    #region Client Info

    /// <summary>Connection status.</summary>
    [ObservableProperty]
    public partial bool IsConnected { get; set; }

    /// <summary>Whether an operation is in progress.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>Management address shown to users, including non-default ports.</summary>
    [ObservableProperty]
    public partial string ManagementPortDisplay { get; set; } = string.Empty;

    /// <summary>Whether the connected management service has management password protection enabled.</summary>
    [ObservableProperty]
    public partial bool HasManagementPassword { get; set; }

    /// <summary>
    /// Read-only view of the port saved in the service configuration, which
    /// ApplyManagementPortAsync and RefreshSettingsAsync update.
    /// </summary>
    public int SavedManagementPort => _savedManagementPort;

    /// <summary>Status message.</summary>
    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "Ready";

    #endregion

    /// <summary>Country options.</summary>
    public ObservableCollection<string> CountryOptions { get; } = [];

    #region Credits

    /// <summary>Credits lines.</summary>
    public ObservableCollection<string> Credits { get; } =
    [
        "Product developed by Alex Sample, N0CALL under MIT license",
        "Dependencies:",
        "NLog (BSD-3-Clause) © NLog contributors"
    ];

    /// <summary>EULA text.</summary>
    [ObservableProperty]
    public partial string EulaText { get; set; } = string.Empty;

    /// <summary>Release notes RTF document.</summary>
    [ObservableProperty]
    public partial string ChangelogRtf { get; set; } = string.Empty;

    #endregion

    /// <summary>
    /// Exports the selected logs and shows the result in Explorer.
    /// </summary>
    public async Task<string?> OpenLogFolderAsync(LogKind logKind)
    {
        // IsBusy and the status text are set before the export is awaited so the page shows
        // progress while the archive is built.
        IsBusy = true;
        StatusMessage = "Collecting logs...";

        try
        {
            var path = await _logExporter.ExportAsync(logKind);
            // The /select switch makes Explorer open the containing folder with the archive
            // highlighted; the path is wrapped in quotes so spaces in it do not split the
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true
            });

            StatusMessage = "Log archive created: " + Path.GetFileName(path);
            return path;
        }
        catch (Exception ex)
        {
            // Export failures and Explorer launch failures both land here; the caller gets null
            // instead of a path, which is how it tells failure from success.
            _logger?.LogError(ex, "Failed to open log folder.");
            StatusMessage = "Failed to open log folder: " + ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies the selected network access option as the service bind address.
    /// </summary>
    public async Task ApplyNetworkAccessAsync(string? networkAccess)
    {
        // "Localhost" writes nothing to the service: it only switches the page into
        // specific-address mode, and ValidateBindAddressAsync applies the address the user then
        // enters.
        if (networkAccess == "Localhost")
        {
            NetworkAccess = "Localhost";
            IsNetworkAccessSpecific = true;
            StatusMessage = "Enter a specific network address.";
            return;
        }

        // The keys must match the NetworkAccessOptions strings exactly. Any other value, including
        // "Inactive", null or a misspelling, falls through to the inactive address.
        var address = networkAccess switch
        {
            "Private Only" => LorvoLiaServerDefaults.PlaceholderNetworkAccessAddress,
            "All Networks" => LorvoLiaServerDefaults.AllNetworkAccessAddress,
            _ => LorvoLiaServerDefaults.InactiveNetworkAccessAddress
        };

        await ApplyBindAddressSettingAsync(address);
    }

    /// <summary>
    /// Validates a specific bind address and applies it.
    /// </summary>
    public async Task ValidateBindAddressAsync(string? address)
    {
        // Null becomes empty and surrounding spaces are trimmed before validation, so input of
        // only spaces gets the "select an option" message.
        var selected = (address ?? string.Empty).Trim();
        if (selected.Length == 0)
        {
            StatusMessage = "Select a network access option.";
            return;
        }

        // IPAddress.TryParse accepts only literal IPv4 or IPv6 text, so a host name is rejected
        // here and never sent to the service.
        if (!IPAddress.TryParse(selected, out var _))
        {
            StatusMessage = $"Invalid use address: {selected}.";
            return;
        }

        await ApplyBindAddressSettingAsync(selected);
    }

    /// <summary>
    /// Applies the selected server log level.
    /// </summary>
    public async Task ApplyServerLogLevelAsync(string? logLevel)
    {
        // Unlike ApplyManagementPortAsync, which returns its error text, this method reports every
        // outcome only through StatusMessage.
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        // The request uses the server's level naming with "Information" as fallback, while the
        // status text converts it back to the short form with "Info" as fallback.
        var normalized = NormalizeServerLogLevel(logLevel, "Information");
        IsBusy = true;
        StatusMessage = $"Applying server log level: {NormalizeLogLevel(normalized, "Info")}...";

        try
        {
            // The level shown afterwards is the one the service returns, not the one requested, so
            // a level the service adjusts is displayed as it actually took effect.
            var effectiveLogLevel = await _managementApi.SetServerLogLevelAsync(normalized);
            ServerLogLevel = NormalizeLogLevel(effectiveLogLevel, "Info");
            StatusMessage = $"Server log level set to: {ServerLogLevel}.";
            _logger?.LogInformation("Server log level set to {LogLevel}.", effectiveLogLevel);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply server log level.");
            StatusMessage = $"Failed to apply server log level: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies the selected management port.
    /// </summary>
    public async Task<string?> ApplyManagementPortAsync(int port)
    {
        // Returns null on success and an error string otherwise; the string is also put in
        // StatusMessage except for the not-connected and range cases, which only return it.
        if (!IsConnected)
        {
            return "Not connected to management service.";
        }

        // Bounds are inclusive: 1024 and 65535 pass, while 80 or 1023 fail before any call is
        // made.
        if (port < 1024 || port > 65535)
        {
            return $"Management port must be between {1024} and {65535}.";
        }

        IsBusy = true;

        try
        {
            // The full configuration is fetched and sent back so that only ManagementPort changes
            // and the other hub settings keep their current service values.
            var cfg = await _managementApi.GetAsync();
            cfg.Hub.ManagementPort = port;
            await _managementApi.UpdateAsync(cfg);

            // Only the saved port is updated; the active port stays at its last status value until
            // RefreshSettingsAsync reads it again, and the display is rebuilt from both.
            _savedManagementPort = port;
            RefreshManagementPortDisplay();

            StatusMessage =
                $"Management port set to {port}. Service restarted; reconnect if needed.";
            _logger?.LogInformation("Management port changed to {Port} (service port {ActivePort}).", port, _activeManagementPort);
            return null;
        }
        catch (RemoteException ex)
        {
            // A RemoteException is an error reported by the service; its code is logged and
            // ErrorTextFormatter supplies the user text, whereas any other exception shows its raw
            // message.
            _logger?.LogWarning(ex, "Management port update to {Port} was rejected: {Error}", port, ex.GetErrorCode());
            var message = ErrorTextFormatter.Format(ex);
            StatusMessage = message;
            return message;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to apply management port {Port}.", port);
            StatusMessage = $"Operation failed: {ex.Message}";
            return ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Updates the management password.
    /// </summary>
    public async Task<string?> ApplyManagementPasswordAsync(string? currentPassword, string? newPassword, string? confirmPassword)
    {
        // The early returns for a wrong or mismatched password sit inside the try block, so the
        // finally clause still clears IsBusy; those paths return a message without changing
        // StatusMessage.
        if (!IsConnected)
        {
            return "Not connected to management service.";
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            var storedPassword = cfg.Hub.ManagementPassword;
            // The current password is only checked when one is stored; with no stored password, or
            // one made of whitespace, any current password value, even null, is accepted.
            if (!string.IsNullOrWhiteSpace(storedPassword)
                && !string.Equals(storedPassword, currentPassword ?? string.Empty, StringComparison.Ordinal))
            {
                return "Current management password is incorrect.";
            }

            // Null and empty count as equal, so leaving both new fields empty passes this check
            // and then turns protection off.
            if (!string.Equals(newPassword ?? string.Empty, confirmPassword ?? string.Empty, StringComparison.Ordinal))
            {
                return "New passwords do not match.";
            }

            // An empty or whitespace new password is stored as null, which disables protection;
            // the flag below is derived from the value just written, not re-read from the service.
            cfg.Hub.ManagementPassword = string.IsNullOrWhiteSpace(newPassword) ? null : newPassword;
            await _managementApi.UpdateAsync(cfg);
            HasManagementPassword = !string.IsNullOrWhiteSpace(cfg.Hub.ManagementPassword);
            StatusMessage = HasManagementPassword
                ? "Management password enabled."
                : "Management password disabled.";
            _logger?.LogInformation("Management password {State}.",
                HasManagementPassword ? "enabled" : "disabled");
            return null;
        }
        catch (RemoteException ex)
        {
            _logger?.LogWarning(ex, "Management password update was rejected: {Error}", ex.GetErrorCode());
            var message = ErrorTextFormatter.Format(ex);
            StatusMessage = message;
            return message;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to update management password.");
            StatusMessage = $"Operation failed: {ex.Message}";
            return ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies USB audio recovery on the service.
    /// </summary>
    public async Task ApplyAudioRecoveryAsync(bool enabled)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            cfg.Hub.AudioRecoveryAcrossUsbPorts = enabled;
            await _managementApi.UpdateAsync(cfg);

            // The bound property changes only after UpdateAsync succeeds; on failure it keeps its
            // previous value and only StatusMessage shows the error.
            AudioRecoveryAcrossUsbPorts = enabled;
            StatusMessage = enabled ? "USB audio recovery enabled." : "USB audio recovery disabled.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply USB audio recovery setting.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies discovery visibility for this service instance.
    /// </summary>
    public async Task ApplyDiscoveryEnabledAsync(bool enabled)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            cfg.Hub.DiscoveryEnabled = enabled;
            await _managementApi.UpdateAsync(cfg);

            DiscoveryEnabled = enabled;
            StatusMessage = enabled ? "Discovery enabled." : "Discovery disabled.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply discovery setting.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies bandwidth reduction mode on the service.
    /// </summary>
    public async Task ApplyReduceBandwidthAsync(bool enabled)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            cfg.Hub.ReduceBandwidth = enabled;
            await _managementApi.UpdateAsync(cfg);

            ReduceBandwidth = enabled;
            StatusMessage = enabled
                ? "Bandwidth reduction enabled for new clients."
                : "Bandwidth reduction disabled for new clients.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply bandwidth reduction setting.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies the server-side ownership cooldown in seconds.
    /// </summary>
    public async Task ApplyOwnershipCooldownAsync(int seconds)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            // The page works in seconds and the service stores milliseconds: entering 3 sends
            // 3000.
            cfg.Hub.OwnershipCooldownMs = seconds * 1000;
            await _managementApi.UpdateAsync(cfg);

            // The configuration is fetched again after the update so the page shows the value the
            // service kept, which may differ from the one sent.
            LorvoLiaConfiguration effective = await _managementApi.GetAsync();
            // Milliseconds become whole seconds with Math.Round, which rounds halves to even, then
            // are clamped to at least 2: 3000 shows 3, 2500 shows 2, and 1000 shows 2.
            OwnershipCooldownSeconds = Math.Max(2, (int)Math.Round(effective.Hub.OwnershipCooldownMs / 1000d));
            StatusMessage = $"Ownership cooldown set to {OwnershipCooldownSeconds}s.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply ownership cooldown.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies the server-side update check setting.
    /// </summary>
    public async Task ApplyCheckForUpdatesAsync(bool enabled)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            // This writes the top-level CheckForUpdates of the service configuration, not a Hub
            // field, and updates ServerCheckForUpdates; the client's own CheckForUpdates property
            // is not touched.
            cfg.CheckForUpdates = enabled;
            await _managementApi.UpdateAsync(cfg);

            ServerCheckForUpdates = enabled;
            StatusMessage = enabled
                ? "Server will check for updates."
                : "Server update checks disabled.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply server update check setting.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
    
    /// <summary>
    /// Applies the server-side statistics setting.
    /// </summary>
    public async Task ApplySendStatisticsAsync(bool enabled)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            // Like the update-check setting, this is a top-level configuration field mirrored into
            // ServerSendStatistics and kept apart from the client's SendStatistics.
            cfg.SendStatistics = enabled;
            await _managementApi.UpdateAsync(cfg);

            ServerSendStatistics = enabled;
            StatusMessage = enabled
                ? "Server statistics enabled."
                : "Server statistics disabled.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply server statistics setting.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies auto-start web page monitor setting.
    /// </summary>
    public async Task ApplyAutoStartAsync(bool enabled)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            // Same read-modify-write as the other hub toggles; AutoStartWebPageMonitor is set only
            // once the service accepts the change.
            cfg.Hub.AutoStartWebPageMonitor = enabled;
            await _managementApi.UpdateAsync(cfg);

            AutoStartWebPageMonitor = enabled;
            StatusMessage = enabled ? "Web page monitor will auto-start." : "Web page monitor auto-start disabled.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply web page monitor auto-start.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies start-minimized setting used by the management service launcher.
    /// </summary>
    public async Task ApplyStartMinimizedAsync(bool startMinimized)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            // The value is stored in the service configuration, and the status text tells the user
            // it applies to the next launch.
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            cfg.Hub.StartMinimized = startMinimized;
            await _managementApi.UpdateAsync(cfg);

            StartMinimized = startMinimized;
            StatusMessage = startMinimized
                ? "Server will start minimized next time."
                : "Server will start visibly next time.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply server start-minimized setting.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Updates the station callsign and country.
    /// </summary>
    public async Task ReapplyStationAsync(string? callsign, string? country)
    {
        // The only check is for a blank callsign; no connection is required, because the status
        // message below covers both saving to the server and saving locally.
        if (string.IsNullOrWhiteSpace(callsign))
        {
            StatusMessage = "Enter a station callsign.";
            return;
        }

        IsBusy = true;

        try
        {
            // Saving goes through ManagementClient rather than the raw configuration calls used
            // elsewhere in this class.
            await _managementClient.SaveStationInfoAsync(callsign, country);

            // The properties are read back from _clientConfig rather than taken from the
            // arguments, so the page shows whatever the save left in the client configuration.
            StationCallsign = _clientConfig.StationCallsign;
            StationCountry = _clientConfig.StationCountry;

            // The wording depends on IsConnected at this moment, not on anything
            // SaveStationInfoAsync returned.
            StatusMessage = IsConnected
                ? "Station info updated on server."
                : "Station info saved locally.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update station info.");
            StatusMessage = $"Failed to update station info: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Refreshes settings from the client configuration and the management service.
    /// </summary>
    public async Task RefreshSettingsAsync()
    {
        // Refresh from client config (which is the source of truth for auto-connect/startup behavior)
        Theme = NormalizeTheme(_clientConfig.Theme);
        // Client-side values are reloaded first and unconditionally, so the local half of the page
        // is current even when the service is unreachable or the fetch below fails.
        AutoConnectLastServer = _clientConfig.AutoConnectLastServer;
        AutoConnectLastRadioGroup = _clientConfig.AutoConnectLastRadioGroup;
        ApplicationLogLevel = NormalizeLogLevel(_clientConfig.LogLevel, "Info");
        CheckForUpdates = _clientConfig.CheckForUpdates;
        SendStatistics = _clientConfig.SendStatistics;
        ReceiveSignal = _clientConfig.ReceiveSignal;
        ShowUnavailableAudioDevices = _clientConfig.ShowUnavailableAudioDevices;
        StationCallsign = _clientConfig.StationCallsign;
        StationCountry = string.IsNullOrWhiteSpace(_clientConfig.StationCountry) ? null : _clientConfig.StationCountry;
        RefreshAudioDevices();

        // The connection flag is re-read here instead of trusting the cached value, since the
        // connection may have changed since the last event.
        IsConnected = _managementApi.IsConnected();

        if (!IsConnected)
        {
            StatusMessage = "Not connected - showing local settings";
            // Both ports are zeroed while disconnected so the port display does not keep showing a
            // stale service address.
            _activeManagementPort = 0;
            _savedManagementPort = 0;
            RefreshManagementPortDisplay();
            return;
        }

        IsBusy = true;
        StatusMessage = "Refreshing settings...";

        try
        {
            // Fetch server config (for BindAddress, ManagementPort, LogPath, etc.)
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();

            // Only hub and service fields are copied from the service; the client-side properties
            // set above keep their local values.
            ServerLogLevel = NormalizeLogLevel(cfg.Hub.LogLevel, "Info");
            AutoStartWebPageMonitor = cfg.Hub.AutoStartWebPageMonitor;
            StartMinimized = cfg.Hub.StartMinimized;
            AudioRecoveryAcrossUsbPorts = cfg.Hub.AudioRecoveryAcrossUsbPorts;
            DiscoveryEnabled = cfg.Hub.DiscoveryEnabled;
            ReduceBandwidth = cfg.Hub.ReduceBandwidth;
            // NOTE: We do NOT override CheckForUpdates, SendStatistics, ReceiveSignal from server
            // because client config is the source of truth.
            OwnershipCooldownSeconds = Math.Max(2, (int)Math.Round(cfg.Hub.OwnershipCooldownMs / 1000d));
            // The bind address from the service decides which network access option and exposure
            // state are shown.
            ApplyEffectiveNetworkAccess(cfg.Hub.BindAddress);
            // The saved port comes from the configuration, while the active port is only set later
            // from the status, so if GetStatusAsync throws the saved port is already updated but
            // the active port is not.
            _savedManagementPort = cfg.Hub.ManagementPort;
            HasManagementPassword = !string.IsNullOrWhiteSpace(cfg.Hub.ManagementPassword);
            ServerCheckForUpdates = cfg.CheckForUpdates;
            ServerSendStatistics = cfg.SendStatistics;

            // BootstrapAsync receives the configuration just fetched, and the station fields are
            // read again afterwards because the bootstrap may change what _clientConfig holds.
            await _managementClient.BootstrapAsync(cfg);
            StationCallsign = _clientConfig.StationCallsign;
            StationCountry = string.IsNullOrWhiteSpace(_clientConfig.StationCountry) ? null : _clientConfig.StationCountry;

            RefreshNetworkAddresses();

            // Refresh service version/update status while connected.
            var status = await _managementApi.GetStatusAsync();
            // A missing or blank version shows as "Unknown", which is different from the "??"
            // default shown before any refresh.
            ServerVersion = string.IsNullOrWhiteSpace(status.Version) ? "Unknown" : status.Version;
            // An update is only flagged when the service reports one and also gives a non-blank
            // latest version, so the flag never appears without a version to show.
            ServerUpdateAvailable = status.UpdateAvailable && !string.IsNullOrWhiteSpace(status.LatestVersion);
            ServerLatestVersion = status.LatestVersion;
            ApplyEffectiveServerLogPath(status.LogPath);

            // This is the port the running service reports; RefreshManagementPortDisplay runs
            // after it so the display uses both the saved and the active values.
            _activeManagementPort = status.ManagementPort;

            RefreshManagementPortDisplay();

            StatusMessage = "Settings refreshed.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh server settings");
            StatusMessage = $"Failed to refresh server settings: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by ApplyNetworkAccessAsync and ValidateBindAddressAsync, which pass an address
    /// already chosen or parsed; it writes only Hub.BindAddress and keeps the rest of the service
    /// configuration.
    /// </summary>
    private async Task ApplyBindAddressSettingAsync(string address)
    {
        if (!IsConnected)
        {
            StatusMessage = "Not connected to management service.";
            return;
        }

        IsBusy = true;

        try
        {
            LorvoLiaConfiguration cfg = await _managementApi.GetAsync();
            cfg.Hub.BindAddress = address;
            await _managementApi.UpdateAsync(cfg);

            // The local state is set from the address that was sent, not re-read from the service,
            // and the status text below reads IsServiceNetworkExposed, so this call must stay
            // before it.
            ApplyEffectiveNetworkAccess(address);
            StatusMessage = IsServiceNetworkExposed
                ? "Service is exposed on the network."
                : "Service is not exposed on the network.";
            _logger?.LogInformation("Applied BindAddress {BindAddress}", address);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply bind address.");
            StatusMessage = $"Operation failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes the event handler added in the constructor so the management client no longer holds
    /// a reference to this view model.
    /// </summary>
    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless and keeps the handler from being removed
        // more than once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _managementApi.ConnectionStateChanged -= OnConnectionChanged;
    }
}
