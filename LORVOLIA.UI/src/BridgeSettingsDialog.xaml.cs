/*
 * Code-behind for a content dialog that gathers a bridge's settings, either blank for a new bridge
 * or pre-filled from an existing one for editing. Fields hold the starting values, such as TCP
 * port 17301, the Kenwood profile and a 5-second reconnect interval. Both constructors run
 * InitializeComponent, InitializeDefaults and InitializeBindings in that order. The edit
 * constructor first copies the bridge's values through properties. Once the controls exist, it
 * retitles the dialog, makes the control port read-only and fills the shutdown-policy and password
 * controls.
 */
#pragma warning disable CA1416
using LORVOLIA.Contracts.Configuration;
using Microsoft.UI.Xaml.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public sealed partial class BridgeSettingsDialog : ContentDialog
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Captures the run of digits that ends a string, e.g. "Radio 12" yields "12".
    /// </summary>
    private static readonly Regex _trailingNumberPattern = new(@"(\d+)$", RegexOptions.Compiled);
    private string _deviceId = string.Empty;
    private string _displayName = string.Empty;
    private int _tcpPort = 17301;
    private bool _autoStart = true;
    private GroupShutdownPolicy _shutdownPolicy;
    private string _bridgeProfile = LORVOLIA.Contracts.Configuration.BridgeProfiles.Kenwood;
    private int _icomTcpPort = 4532;
    private readonly IReadOnlyList<string> _usedPorts;
    private bool _suppressBindings;
    private string? _authenticationPassword;
    private readonly IReadOnlyList<RadioConfiguration> _existingRadios = Array.Empty<RadioConfiguration>();
    private bool _autoReconnect = false;
    private bool _autoRadioPower = true;
    private int _reconnectIntervalSeconds = 5;
    private bool _txInterlock = true;
    private bool _authenticationEnabled;
    private string? _radioModelId;

    /// <summary>
    /// Creates the dialog for a new bridge.
    /// </summary>
    /// <param name="usedPorts">TCP ports already taken by other bridges.</param>
    public BridgeSettingsDialog(IReadOnlyList<string>? usedPorts = null)
    {
        // A null list becomes an empty array, so the stored port list is never null.
        _usedPorts = usedPorts ?? Array.Empty<string>();
        InitializeComponent();
        InitializeDefaults();
        InitializeBindings();
    }

    /// <summary>
    /// Creates the dialog in edit mode, pre-filling every field from the existing bridge.
    /// </summary>
    /// <param name="bridge">Bridge being edited.</param>
    /// <param name="usedPorts">TCP ports used by other bridges.</param>
    public BridgeSettingsDialog(GroupViewModel bridge, IReadOnlyList<string>? usedPorts = null)
    {
        _usedPorts = usedPorts ?? Array.Empty<string>();
        // Edit mode: preserve the bridge's identity and populate all fields from it.
        DeviceId = bridge.Id;
        DisplayName = bridge.Name;
        ControlPort = bridge.ControlPort;
        AutoStart = bridge.AutoStart;
        ShutdownPolicy = bridge.ShutdownPolicy;
        // Must be set before TcpPort, whose fallback is derived from the profile.
        BridgeProfile = string.IsNullOrWhiteSpace(bridge.BridgeProfile) ? BridgeProfiles.Kenwood : bridge.BridgeProfile;
        // A stored port of 0 or less is replaced by the default port for the chosen profile.
        TcpPort = bridge.TcpPort > 0 ? bridge.TcpPort : BridgeProfiles.DefaultPortFor(BridgeProfile);
        AutoRadioPower = bridge.AutoRadioPower;
        AutoReconnect = bridge.AutoReconnect;
        // Zero or negative intervals fall back to 5 seconds, the same as the field default.
        ReconnectIntervalSeconds = bridge.ReconnectIntervalSeconds > 0 ? bridge.ReconnectIntervalSeconds : 5;
        TxInterlock = bridge.TxInterlock;
        AuthenticationEnabled = bridge.AuthenticationEnabled;
        AuthenticationPassword = bridge.AuthenticationPassword;
        _existingRadios = bridge.Radios;

        // The control setup below must come after this call, because named controls such as
        // ControlPortBox only exist once it has run.
        InitializeComponent();
        Title = "Edit Virtual Device";
        PrimaryButtonText = "Save Changes";
        ControlPortBox.IsReadOnly = true;
        SelectShutdownPolicy(bridge.ShutdownPolicy);
        // A null password shows as an empty box.
        PasswordBox.Password = AuthenticationPassword ?? string.Empty;
        InitializeDefaults();
        InitializeBindings();
    }
}
