/*
 * Collects one radio's configuration in a dialog, either starting from defaults for a new radio or
 * from an existing RadioConfiguration being edited. In add mode, picking a handbook fetches its
 * details through CatClient and fills in the ID, the name, the connection type, the CIV address
 * and the serial defaults, overwriting only values that were still auto-suggested. In edit mode,
 * the stored values are copied into the backing fields before InitializeComponent, and controls
 * that need explicit values are set afterwards. Both constructors subscribe to
 * CatClient.AudioLevel and Closed, then start background loads of serial ports and audio devices
 * that fill the combo boxes. Most properties are plain stores, a few raise PropertyChanged for
 * bindings, and IsFollower clears ExposedAsTcp when a radio becomes a follower.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Handbook;
using LORVOLIA.Contracts.Protocol.Management;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

public sealed partial class RadioConfigDialog : ContentDialog, System.ComponentModel.INotifyPropertyChanged
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The single gateway for serial ports, audio devices, handbook details and the audio level
    /// monitor; every load and monitor call in this dialog goes through it.
    /// </summary>
    private readonly CatClient _catClient;
    /// <summary>
    /// Set only by the editing constructor; when true, ApplySelectedHandbookAsync returns at once,
    /// so a handbook change never overwrites loaded values.
    /// </summary>
    private readonly bool _isEditMode;
    /// <summary>
    /// Passed to GetAudioDevicesAsync along with the radio ID when the audio device lists are
    /// refreshed.
    /// </summary>
    private readonly string? _currentUser;
    private string _radioId = string.Empty;
    private string _radioName = string.Empty;
    private HandbookSummary? _selectedHandbook;
    private bool _enabled = true;
    private string? _selectedManufacturer;
    /// <summary>
    /// New radios start as serial until a handbook's interface type replaces this in
    /// ApplySelectedHandbookAsync.
    /// </summary>
    private string _selectedConnectionType = ConnectionTypes.Serial;
    private string _selectedProtocol = string.Empty;
    private string? _serialPort;
    /// <summary>
    /// These serial defaults (9600, 8, 1, "None") stay in effect whenever a stored or handbook
    /// value is missing, zero or negative.
    /// </summary>
    private int _baudRate = 9600;
    private int _dataBits = 8;
    private int _stopBits = 1;
    private string _parity = "None";
    private string? _civAddress;
    private string _civAddressText = string.Empty;
    /// <summary>
    /// Filled from the handbook's connection defaults only when the protocol is CIV; a null value
    /// leaves the current CivAddress as it is.
    /// </summary>
    private string? _defaultCivAddress;
    private bool _rtsEnable = false;
    private bool _dtrEnable = false;
    private string? _host;
    /// <summary>
    /// Shared by the TCP, Ecom and Icom branches; for Icom the editing constructor substitutes
    /// 50001 when none is stored.
    /// </summary>
    private int? _port;
    private int _trxIndex = 0;
    private bool _enableTelemetry = false;
    /// <summary>
    /// Records whether the stored connection carried an explicit EnableTelemetry value at all, as
    /// opposed to a null that reads as false.
    /// </summary>
    private bool _hasPersistedTelemetryPreference;
    /// <summary>
    /// Remembers the ID and name that were auto-filled, so a later handbook pick replaces them only
    /// while the user has not typed something different.
    /// </summary>
    private string? _suggestedRadioId;
    private string? _suggestedRadioName;
    private string _slicePair = "A";
    private int? _civDataPort;
    private string? _networkUsername;
    private string? _networkPassword;
    private bool _exposedAsTcp;
    private bool _receiveSignal = true;
    private bool _audioEnabled;
    /// <summary>
    /// Starts as an empty string rather than null, which matches the editing constructor's
    /// conversion of a null stored ID to an empty string.
    /// </summary>
    private string? _audioCaptureDeviceId = string.Empty;
    private string? _audioCaptureDeviceName;
    private string? _audioCaptureDeviceHardwareId;
    private string? _audioCaptureDeviceLocation;
    private string? _audioCaptureChannel = AudioCaptureChannels.LeftMin;
    private string? _audioRenderDeviceId = string.Empty;
    private string? _audioRenderDeviceName;
    private string? _audioRenderDeviceHardwareId;
    private string? _audioRenderDeviceLocation;
    private AudioDeviceOption[] _availableCaptureDeviceOptions = Array.Empty<AudioDeviceOption>();
    private AudioDeviceOption[] _availableRenderDeviceOptions = Array.Empty<AudioDeviceOption>();
    private double _captureLevelPercent;
    private bool _isLevelMonitorRunning;
    private bool _isFollower;
    private bool _followerExposureNoticeOpen;
    private string? _leadingRadioId;
    private bool _frequencyBasisIsDisplay;
    private bool _isBidirectional;
    /// <summary>
    /// A readonly collection exposed through LeadingCandidates and filled by
    /// PopulateLeadingCandidates, so bound lists keep the same instance.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<string> _leadingCandidates = new();
    private bool _reconnectEnabled = true;
    /// <summary>
    /// Five thousand is kept as the interval whenever a stored reconnect interval is zero or
    /// negative.
    /// </summary>
    private int _reconnectInterval = 5000;
    private bool _frequencyOffsetEnabled = false;
    private readonly List<VfoOffsetEntry> _frequencyOffsetRows = new();
    /// <summary>
    /// Compared case-insensitively, so "IC7300" and "ic7300" count as the same rig; the add
    /// constructor replaces this set when seeded rigs are given.
    /// </summary>
    private readonly HashSet<string> _seededRigIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Available handbooks.</summary>
    public HandbookSummary[] AvailableHandbooks { get; set; } = Array.Empty<HandbookSummary>();

    /// <summary>Available manufacturers.</summary>
    public string[] AvailableManufacturers { get; private set; } = Array.Empty<string>();

    /// <summary>Handbooks filtered for selection.</summary>
    public HandbookSummary[] FilteredHandbooks { get; private set; } = Array.Empty<HandbookSummary>();

    /// <summary>Available serial ports, loaded when the dialog is created.</summary>
    public CatClient.ServiceOption[] AvailablePorts { get; set; } = Array.Empty<CatClient.ServiceOption>();

    /// <summary>Initializes a dialog for adding a new radio.</summary>
    public RadioConfigDialog(CatClient catClient, HandbookSummary[] handbooks, IEnumerable<string>? seededRigs = null, IEnumerable<string>? leadingCandidates = null, string? currentUser = null)
    {
        _catClient = catClient;
        AvailableHandbooks = handbooks;
        _currentUser = currentUser;
        // Called before InitializeComponent with no handbook, so the add dialog starts with empty
        // handbook details.
        UpdateSelectedHandbookDetails(null);

        if (seededRigs != null)
        {
            // Replaces the empty default set; duplicates that differ only in case collapse into
            // one entry.
            _seededRigIds = new HashSet<string>(seededRigs, StringComparer.OrdinalIgnoreCase);
        }

        PopulateLeadingCandidates(leadingCandidates);

        // Creates the named controls; every control access that follows depends on this having
        // run.
        InitializeComponent();
        InitializeAddModeControls();
        // Applied after InitializeComponent so the baud rate control exists when the 9600 default
        // is pushed into it.
        ApplyBaudRate(BaudRate);

        // Audio level events from CatClient feed OnAudioLevel while the dialog is open.
        _catClient.AudioLevel += OnAudioLevel;
        this.Closed += OnDialogClosed;

        // Both loads start without being awaited; each catches its own exceptions, so the
        // constructor returns before ports and devices arrive.
        _ = LoadAvailablePortsAsync();
        _ = RefreshAudioDevicesAsync();
    }

    /// <summary>Initializes a dialog for editing an existing radio.</summary>
    public RadioConfigDialog(CatClient catClient, HandbookSummary[] handbooks, RadioConfiguration radioConfig, IEnumerable<string>? leadingCandidates = null, string? currentUser = null)
    {
        _catClient = catClient;
        AvailableHandbooks = handbooks;
        _isEditMode = true;
        _currentUser = currentUser;

        // Candidates are filled before any follower values are applied, so LeadingRadioId can
        // refer to an entry already in the list.
        PopulateLeadingCandidates(leadingCandidates);

        var follow = radioConfig.Follow;
        if (follow != null)
        {
            // Follow is read before ExposedAsTcp is loaded, so at this point ExposedAsTcp is still
            // false, and the IsFollower setter neither clears it nor opens the notice.
            IsFollower = true;
            LeadingRadioId = follow.LeadingRadioId;
            // Only a basis equal to "Display" in any letter case gives true; null or any other
            // text counts as the non-display basis.
            FrequencyBasisIsDisplay = string.Equals(follow.FrequencyBasis, "Display", StringComparison.OrdinalIgnoreCase);
            IsBidirectional = follow.Bidirectional;
        }
        
        // Load configuration values
        RadioId = radioConfig.Id;
        RadioName = radioConfig.Name;
        Enabled = radioConfig.Enabled;
        ExposedAsTcp = radioConfig.ExposedAsTcp;
        ReceiveSignal = radioConfig.ReceiveSignal;
        AudioEnabled = radioConfig.AudioEnabled;
        // A null stored device ID becomes an empty string, the same empty state that add mode uses
        // and that ToggleLevelMonitorAsync rejects.
        AudioCaptureDeviceId = radioConfig.AudioCaptureDeviceId ?? string.Empty;
        AudioCaptureDeviceName = radioConfig.AudioCaptureDeviceName;
        AudioCaptureDeviceHardwareId = radioConfig.AudioCaptureDeviceHardwareId;
        AudioCaptureDeviceLocation = radioConfig.AudioCaptureDeviceLocation;
        // A stored channel that AudioCaptureChannels does not define falls back to LeftMin, so
        // exactly one of the left and right flags reads true.
        AudioCaptureChannel = AudioCaptureChannels.IsDefined(radioConfig.AudioCaptureChannel)
            ? radioConfig.AudioCaptureChannel
            : AudioCaptureChannels.LeftMin;
        AudioRenderDeviceId = radioConfig.AudioRenderDeviceId ?? string.Empty;
        AudioRenderDeviceName = radioConfig.AudioRenderDeviceName;
        AudioRenderDeviceHardwareId = radioConfig.AudioRenderDeviceHardwareId;
        AudioRenderDeviceLocation = radioConfig.AudioRenderDeviceLocation;
        // The handbook is matched by Id; if no summary matches, SelectedHandbook stays null and
        // the protocol below becomes empty.
        SelectedHandbook = handbooks.FirstOrDefault(h => h.Id == radioConfig.Handbook);
        UpdateSelectedHandbookDetails(SelectedHandbook);
        // Normalize yields null for a type it does not recognise, and
        // NormalizeFallbackConnectionType then chooses the type; the result decides which
        // connection branch below is read.
        var normalizedConnectionType = ConnectionTypes.Normalize(radioConfig.Connection?.Type)
            ?? NormalizeFallbackConnectionType(radioConfig.Connection?.Type);
        SelectedConnectionType = normalizedConnectionType;
        _selectedProtocol = SelectedHandbook?.Protocol ?? string.Empty;

        if (radioConfig.Connection != null)
        {
            // Set from the stored connection only, before the per-type branches, so it holds for
            // every connection type.
            _hasPersistedTelemetryPreference = radioConfig.Connection.EnableTelemetry.HasValue;
            
            if (SelectedConnectionType == ConnectionTypes.Serial)
            {
                SerialPort = radioConfig.Connection.SerialPort;
                // Only positive stored numbers replace the defaults; for example, a stored
                // BaudRate of 0 or null leaves 9600.
                if (radioConfig.Connection.BaudRate is int b && b > 0) BaudRate = b;
                if (radioConfig.Connection.DataBits is int d && d > 0) DataBits = d;
                if (radioConfig.Connection.StopBits is int s && s > 0) StopBits = s;
                // An empty or null stored parity keeps the current value, which is "None" unless
                // already changed.
                Parity = string.IsNullOrEmpty(radioConfig.Connection.Parity) ? Parity : radioConfig.Connection.Parity;
                CivAddress = radioConfig.Connection.CivAddress;
                CivAddressText = CivAddress ?? string.Empty;
                // Called with the loaded text so the CIV editing controls match whether an address
                // is present.
                UpdateCivAddressEditingVisibility(CivAddressText);
                RtsEnable = radioConfig.Connection.RtsEnable ?? false;
                DtrEnable = radioConfig.Connection.DtrEnable ?? false;
            }
            else if (SelectedConnectionType == ConnectionTypes.Tcp)
            {
                Host = radioConfig.Connection.Host;
                Port = radioConfig.Connection.Port;
                TrxIndex = radioConfig.Connection.TrxIndex ?? 0;
                // A missing telemetry flag reads as false here, while
                // _hasPersistedTelemetryPreference still records that it was missing.
                EnableTelemetry = radioConfig.Connection.EnableTelemetry ?? false;
            }
            else if (SelectedConnectionType == ConnectionTypes.Ecom)
            {
                Host = radioConfig.Connection.Host;
                Port = radioConfig.Connection.Port;
                // Blank becomes "A" and anything else is upper-cased, so a stored "b" loads as
                // "B".
                SlicePair = string.IsNullOrWhiteSpace(radioConfig.Connection.SlicePair)
                    ? "A"
                    : radioConfig.Connection.SlicePair.ToUpperInvariant();
            }
            else if (SelectedConnectionType == ConnectionTypes.Icom)
            {
                Host = radioConfig.Connection.Host;
                // The Icom control port falls back to 50001 and the CIV data port to 50002 when
                // either is missing.
                Port = radioConfig.Connection.Port ?? 50001;
                CivDataPort = radioConfig.Connection.CivDataPort ?? 50002;
                CivAddress = radioConfig.Connection.CivAddress;
                CivAddressText = CivAddress ?? string.Empty;
                NetworkUsername = radioConfig.Connection.NetworkUsername;
                NetworkPassword = radioConfig.Connection.NetworkPassword;
            }
        }

        if (radioConfig.Reconnect != null)
        {
            ReconnectEnabled = radioConfig.Reconnect.Enabled;
            // A non-positive stored interval keeps the 5000 default, while the enabled flag is
            // always copied.
            ReconnectInterval = radioConfig.Reconnect.Interval > 0 ? radioConfig.Reconnect.Interval : ReconnectInterval;
        }

        if (radioConfig.FrequencyOffset != null)
        {
            FrequencyOffsetEnabled = radioConfig.FrequencyOffset.Enabled;
        }

        // Runs after every backing field is loaded, so values read while the controls are set up
        // already reflect the stored configuration.
        InitializeComponent();

        // Update dialog title and button
        Title = "Radio Configuration";
        // Edit mode relabels the primary button; the add dialog keeps the label from its markup.
        PrimaryButtonText = "==Save==";
        
        // Disable ID editing in Edit Mode
        RadioIdTextBox.IsReadOnly = true;

        // Disable frequency offset VFO combos in edit mode
        FrequencyOffsetVfo_A.IsEnabled = false;
        // The VFO choices stay locked while editing, so an existing radio's VFO mapping cannot be
        // changed here.
        FrequencyOffsetVfo_B.IsEnabled = false;
        
        // Ensure UI reflects the loaded values
        UpdateConnectionVisibility(true);
        // Visibility and selection helpers run only now, because they need the controls that
        // InitializeComponent created.
        UpdateProtocolSpecificVisibility();
        UpdateCivAddressEditingVisibility(CivAddressText);
        ApplyParity(Parity);
        ApplyBaudRate(BaudRate);

        // Number boxes are set only when a port was stored; otherwise they keep their markup
        // defaults.
        if (SelectedConnectionType == ConnectionTypes.Tcp && Port.HasValue)
        {
            TcpPortNumberBox.Value = Port.Value;
            TcpTrxIndexNumberBox.Value = TrxIndex;
        }

        if (SelectedConnectionType == ConnectionTypes.Ecom && Port.HasValue)
        {
            EcomPortNumberBox.Value = Port.Value;
            // The Ecom slice pair is pushed to its control only inside the port check, so a stored
            // Ecom radio without a port keeps the control's default.
            ApplyEcomSlicePair(SlicePair);
        }

        if (SelectedConnectionType == ConnectionTypes.Icom)
        {
            if (Port.HasValue)
            {
                IcomPortNumberBox.Value = Port.Value;
            }
            if (CivDataPort.HasValue)
            {
                IcomCivDataPortNumberBox.Value = CivDataPort.Value;
            }
            // Null credentials show as empty text and an empty password box, rather than being
            // left unset.
            IcomUsernameTextBox.Text = NetworkUsername ?? string.Empty;
            IcomPasswordBox.Password = NetworkPassword ?? string.Empty;
        }

        // Populate frequency offset combos from stored VFO mappings, or fall back to defaults
        var vfoOptions = radioConfig.FrequencyOffset?.Vfos.Keys.ToList() ?? new List<string> { "OFF" };
        SetFrequencyOffsetCombos(vfoOptions, radioConfig.FrequencyOffset);
        // Later replaces the combos with the handbook's VFO list when it loads, or falls back to
        // the stored keys again if it fails.
        _ = LoadFrequencyOffsetOptionsAsync(radioConfig.FrequencyOffset);

        // Same subscriptions and background loads as add mode, placed after the controls exist.
        _catClient.AudioLevel += OnAudioLevel;
        this.Closed += OnDialogClosed;

        _ = LoadAvailablePortsAsync();
        _ = RefreshAudioDevicesAsync();
    }

    /// <summary>
    /// Raised only by the properties that call OnPropertyChanged; the plain stores below change
    /// without any notification.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    // === Basic Information ===
    public string RadioId
    {
        get => _radioId;
        // Stores without notification; ApplySelectedHandbookAsync writes the auto-filled ID into
        // RadioIdTextBox itself.
        set { _radioId = value; }
    }

    public string RadioName
    {
        get => _radioName;
        set { _radioName = value; }
    }
    
    public HandbookSummary? SelectedHandbook
    {
        get => _selectedHandbook;
        set
        {
            // Compares instances, not contents, so assigning a different but equal summary still
            // raises the three text notifications.
            if (!ReferenceEquals(_selectedHandbook, value))
            {
                _selectedHandbook = value;
                OnPropertyChanged(nameof(SelectedHandbookNameText));
                OnPropertyChanged(nameof(SelectedHandbookStatusText));
                // Notifies a details text by literal name alongside the two computed texts above,
                // so each binding on these texts is refreshed.
                OnPropertyChanged("SelectedHandbookDetailsText");
            }
        }
    }
    
    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; }
    }
    
    public string? SelectedManufacturer
    {
        get => _selectedManufacturer;
        set
        {
            // A manufacturer change refreshes only the handbook name text; FilteredHandbooks is
            // not touched here.
            if (_selectedManufacturer != value)
            {
                _selectedManufacturer = value;
                OnPropertyChanged(nameof(SelectedHandbookNameText));
            }
        }
    }
    
    /// <summary>
    /// Falls back to a prompt whenever no handbook is selected.
    /// </summary>
    public string SelectedHandbookNameText => SelectedHandbook?.DisplayName ?? "Select a handbook...";
    /// <summary>
    /// A handbook with blank status gives "Status: Untouched — complete your rig configuration";
    /// with status "Ready" it gives "Status: Ready", and with no handbook it gives an empty string.
    /// </summary>
    public string SelectedHandbookStatusText => SelectedHandbook != null 
        ? "Status: " + (string.IsNullOrWhiteSpace(SelectedHandbook.Status) 
            ? "Untouched — complete your rig configuration" 
            : SelectedHandbook.Status) 
        : string.Empty;

    // === Connection Type ===
    public string SelectedConnectionType
    {
        get => _selectedConnectionType;
        // Changed only by the constructors and by ApplySelectedHandbookAsync, always through the
        // same Normalize-then-fallback rule.
        private set
        {
            _selectedConnectionType = value;
        }
    }

    // === Serial Configuration ===
    public string? SerialPort
    {
        get => _serialPort;
        set
        {
            _serialPort = value;
        }
    }

    /// <summary>
    /// Stores without notification, so ApplyBaudRate is called after each change that should appear
    /// in the control.
    /// </summary>
    public int BaudRate
    {
        get => _baudRate;
        set
        {
            _baudRate = value;
        }
    }

    public int DataBits
    {
        get => _dataBits;
        set
        {
            _dataBits = value;
        }
    }

    public int StopBits
    {
        get => _stopBits;
        set
        {
            _stopBits = value;
        }
    }

    public string Parity
    {
        get => _parity;
        set
        {
            _parity = value;
        }
    }

    public string? CivAddress
    {
        get => _civAddress;
        set { _civAddress = value; }
    }

    public string CivAddressText
    {
        get => _civAddressText;
        set
        {
            // Raises only on a real change, so setting the same text twice does not re-notify
            // bindings.
            if (_civAddressText != value)
            {
                _civAddressText = value;
                OnPropertyChanged(nameof(CivAddressText));
            }
        }
    }

    public bool RtsEnable
    {
        get => _rtsEnable;
        set
        {
            _rtsEnable = value;
        }
    }

    public bool DtrEnable
    {
        get => _dtrEnable;
        set
        {
            _dtrEnable = value;
        }
    }

    // === TCP Configuration ===
    public string? Host
    {
        get => _host;
        set
        {
            _host = value;
        }
    }

    /// <summary>
    /// One port value serves TCP, Ecom and Icom; which number box shows it depends on
    /// SelectedConnectionType.
    /// </summary>
    public int? Port
    {
        get => _port;
        set
        {
            _port = value;
        }
    }

    public int TrxIndex
    {
        get => _trxIndex;
        set
        {
            _trxIndex = value;
        }
    }

    public bool EnableTelemetry
    {
        get => _enableTelemetry;
        set
        {
            _enableTelemetry = value;
        }
    }

    /// <summary>
    /// Held in upper case by the editing constructor; blank input there becomes "A".
    /// </summary>
    public string SlicePair
    {
        get => _slicePair;
        set
        {
            _slicePair = value;
        }
    }

    public int? CivDataPort
    {
        get => _civDataPort;
        set
        {
            _civDataPort = value;
        }
    }

    public string? NetworkUsername
    {
        get => _networkUsername;
        set
        {
            _networkUsername = value;
        }
    }

    public string? NetworkPassword
    {
        get => _networkPassword;
        set
        {
            _networkPassword = value;
        }
    }

    // === Telnet Server ===
    public bool ExposedAsTcp
    {
        get => _exposedAsTcp;
        set { _exposedAsTcp = value; }
    }

    public bool ReceiveSignal
    {
        get => _receiveSignal;
        set { _receiveSignal = value; }
    }

    // === Audio Radio Binding ===
    public bool AudioEnabled
    {
        get => _audioEnabled;
        set { _audioEnabled = value; }
    }

    public string? AudioCaptureDeviceId
    {
        get => _audioCaptureDeviceId;
        set { _audioCaptureDeviceId = value; }
    }

    public string? AudioCaptureDeviceName
    {
        get => _audioCaptureDeviceName;
        set { _audioCaptureDeviceName = value; }
    }

    public string? AudioCaptureDeviceHardwareId
    {
        get => _audioCaptureDeviceHardwareId;
        set { _audioCaptureDeviceHardwareId = value; }
    }

    public string? AudioCaptureDeviceLocation
    {
        get => _audioCaptureDeviceLocation;
        set { _audioCaptureDeviceLocation = value; }
    }

    public string? AudioCaptureChannel
    {
        get => _audioCaptureChannel;
        set { _audioCaptureChannel = value; }
    }

    public bool AudioCaptureChannelIsLeft
    {
        // Compares case-insensitively, so a channel stored in different letter case still checks
        // the left option.
        get => string.Equals(AudioCaptureChannel, AudioCaptureChannels.LeftMin, StringComparison.OrdinalIgnoreCase);
        set
        {
            // A false value is ignored, so unchecking one channel option never leaves
            // AudioCaptureChannel empty; only checking the other option changes it.
            if (value)
            {
                AudioCaptureChannel = AudioCaptureChannels.LeftMin;
            }
        }
    }

    public bool AudioCaptureChannelIsRight
    {
        get => string.Equals(AudioCaptureChannel, AudioCaptureChannels.RightPlus, StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
            {
                // Mirrors the left setter: only a true value writes RightPlus, and false leaves
                // the current channel.
                AudioCaptureChannel = AudioCaptureChannels.RightPlus;
            }
        }
    }

    public string? AudioRenderDeviceId
    {
        get => _audioRenderDeviceId;
        set { _audioRenderDeviceId = value; }
    }

    public string? AudioRenderDeviceName
    {
        get => _audioRenderDeviceName;
        set { _audioRenderDeviceName = value; }
    }

    public string? AudioRenderDeviceHardwareId
    {
        get => _audioRenderDeviceHardwareId;
        set { _audioRenderDeviceHardwareId = value; }
    }

    public string? AudioRenderDeviceLocation
    {
        get => _audioRenderDeviceLocation;
        set { _audioRenderDeviceLocation = value; }
    }

    public AudioDeviceOption[] AvailableCaptureDeviceOptions
    {
        get => _availableCaptureDeviceOptions;
        private set { _availableCaptureDeviceOptions = value; }
    }

    public AudioDeviceOption[] AvailableRenderDeviceOptions
    {
        get => _availableRenderDeviceOptions;
        private set { _availableRenderDeviceOptions = value; }
    }

    public double CaptureLevelPercent
    {
        get => _captureLevelPercent;
        set
        {
            // Raises on change only; StopLevelMonitorAsync resets this to 0 so the meter empties
            // when monitoring ends.
            if (_captureLevelPercent != value)
            {
                _captureLevelPercent = value;
                OnPropertyChanged(nameof(CaptureLevelPercent));
            }
        }
    }

    public bool IsLevelMonitorRunning
    {
        get => _isLevelMonitorRunning;
        set
        {
            // Also refreshes LevelMonitorButtonText, because that text is computed from this flag
            // and has no notification of its own.
            if (_isLevelMonitorRunning != value)
            {
                _isLevelMonitorRunning = value;
                OnPropertyChanged(nameof(IsLevelMonitorRunning));
                OnPropertyChanged(nameof(LevelMonitorButtonText));
            }
        }
    }

    /// <summary>
    /// The same button starts and stops monitoring; ToggleLevelMonitorAsync chooses which by this
    /// flag.
    /// </summary>
    public string LevelMonitorButtonText => IsLevelMonitorRunning ? "Stop" : "Test";

    // === Follower Configuration ===
    // Candidate leading-radio ids for the Follower section.
    public System.Collections.ObjectModel.ObservableCollection<string> LeadingCandidates => _leadingCandidates;

    public bool IsFollower
    {
        get => _isFollower;
        set
        {
            if (_isFollower != value)
            {
                _isFollower = value;
                // A follower is never exposed as a server: clear ExposedAsTcp and
                // show a notice so the change does not pass silently.
                if (value && ExposedAsTcp)
                {
                    // ExposedAsTcp is written through its plain setter, so the notice bar opened
                    // below is what makes the change visible.
                    ExposedAsTcp = false;
                    FollowerExposureNoticeOpen = true;
                    Logger.Info("ExposedAsTcp cleared — radio '{radioId}' is a follower and cannot be served", RadioId);
                }
                else if (!value)
                {
                    // Turning follower off closes the notice, while ExposedAsTcp stays false until
                    // set again.
                    FollowerExposureNoticeOpen = false;
                }
                OnPropertyChanged(nameof(IsFollower));
                // FollowerSectionEnabled is computed from IsFollower, so it has to be notified
                // here by hand.
                OnPropertyChanged(nameof(FollowerSectionEnabled));
            }
        }
    }

    /// <summary>
    /// Visibility flag for the follower / ExposedAsTcp notice bar. Set when IsFollower
    /// turns on and clears a previously set ExposedAsTcp.
    /// </summary>
    public bool FollowerExposureNoticeOpen
    {
        get => _followerExposureNoticeOpen;
        private set
        {
            // Raises only on a real change, so repeated clearing causes no extra notifications.
            if (_followerExposureNoticeOpen != value)
            {
                _followerExposureNoticeOpen = value;
                OnPropertyChanged(nameof(FollowerExposureNoticeOpen));
            }
        }
    }

    /// <summary>Mirrors IsFollower.</summary>
    public bool FollowerSectionEnabled => IsFollower;

    public string? LeadingRadioId
    {
        get => _leadingRadioId;
        // Like the other follower values, this raises only when the value actually changes.
        set { if (_leadingRadioId != value) { _leadingRadioId = value; OnPropertyChanged(nameof(LeadingRadioId)); } }
    }

    public bool FrequencyBasisIsDisplay
    {
        get => _frequencyBasisIsDisplay;
        set { if (_frequencyBasisIsDisplay != value) { _frequencyBasisIsDisplay = value; OnPropertyChanged(nameof(FrequencyBasisIsDisplay)); } }
    }

    public bool IsBidirectional
    {
        get => _isBidirectional;
        set { if (_isBidirectional != value) { _isBidirectional = value; OnPropertyChanged(nameof(IsBidirectional)); } }
    }

    // === Reconnect Configuration ===
    public bool ReconnectEnabled
    {
        get => _reconnectEnabled;
        set { if (_reconnectEnabled != value) { _reconnectEnabled = value; OnPropertyChanged(nameof(ReconnectEnabled)); } }
    }

    public int ReconnectInterval
    {
        get => _reconnectInterval;
        // Stores without notification, unlike ReconnectEnabled above.
        set { _reconnectInterval = value; }
    }

    // === Frequency Offset Configuration ===
    public bool FrequencyOffsetEnabled
    {
        get => _frequencyOffsetEnabled;
        set
        {
            if (_frequencyOffsetEnabled != value)
            {
                _frequencyOffsetEnabled = value;
                OnPropertyChanged(nameof(FrequencyOffsetEnabled));
                // Visibility is refreshed inside the change check, so it runs only when the flag
                // flips.
                UpdateFrequencyOffsetUIVisibility();
            }
        }
    }

    // === Event handlers ===
    private async void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click handler hands its work to TaskRunner.RunAsync with a label, keeping the
        // awaited work out of the async void handler itself.
        await TaskRunner.RunAsync("Refresh serial ports", LoadAvailablePortsAsync);
    }

    private async void RefreshAudioDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        await TaskRunner.RunAsync("Refresh audio devices", RefreshAudioDevicesAsync);
    }

    private async void LevelMonitorButton_Click(object sender, RoutedEventArgs e)
    {
        await TaskRunner.RunAsync("Toggle audio level monitor", ToggleLevelMonitorAsync);
    }

    private async void HandbookDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element is passed through as the anchor for the details flyout.
        await TaskRunner.RunAsync("Show handbook details", () => ShowHandbookDetailsAsync(sender));
    }

    /// <summary>
    /// Wraps ApplySelectedHandbookAsync in TaskRunner.RunAsync the same way as the click handlers.
    /// </summary>
    private async void ApplySelectedHandbook()
    {
        await TaskRunner.RunAsync("Apply handbook selection", ApplySelectedHandbookAsync);
    }

    // === Loading ===
    private async Task LoadAvailablePortsAsync()
    {
        try
        {
            AvailablePorts = await _catClient.GetAvailablePortsAsync();
            // ItemsSource is cleared before being reassigned, so the combo box rebuilds its items
            // from the new array.
            SerialPortComboBox.ItemsSource = null;
            SerialPortComboBox.ItemsSource = AvailablePorts;
            // Selects the first port that IsSelectedPort accepts; with no match the selection
            // becomes null.
            SerialPortComboBox.SelectedItem = AvailablePorts.FirstOrDefault(IsSelectedPort);
        }
        catch
        {
        }
    }

    private async Task RefreshAudioDevicesAsync()
    {
        try
        {
            // A blank ID is sent as null, so a new radio without an ID still gets a device list.
            var radioId = string.IsNullOrWhiteSpace(RadioId) ? null : RadioId;
            var devices = await _catClient.GetAudioDevicesAsync(_currentUser, radioId);
            // Shows unavailable devices whenever the configuration service or its setting is
            // absent.
            var showUnavailable = AppServices.GetServiceProvider().GetService<LorvoLiaClientConfiguration>()?.ShowUnavailableAudioDevices ?? true;

            // The current device IDs are passed in, so the builder can consider the already chosen
            // devices when building each list.
            AvailableCaptureDeviceOptions = BuildAudioDeviceOptions(devices, "Capture", showUnavailable, AudioCaptureDeviceId);
            AvailableRenderDeviceOptions = BuildAudioDeviceOptions(devices, "Render", showUnavailable, AudioRenderDeviceId);

            // Same clear-then-assign refresh as the port list, done for both device combo boxes.
            CaptureDeviceComboBox.ItemsSource = null;
            CaptureDeviceComboBox.ItemsSource = AvailableCaptureDeviceOptions;
            RenderDeviceComboBox.ItemsSource = null;
            RenderDeviceComboBox.ItemsSource = AvailableRenderDeviceOptions;

            // Reselects the first option matching the current capture and render choices; a device
            // no longer listed leaves that selection null.
            CaptureDeviceComboBox.SelectedItem = AvailableCaptureDeviceOptions.FirstOrDefault(IsSelectedCaptureOption);
            RenderDeviceComboBox.SelectedItem = AvailableRenderDeviceOptions.FirstOrDefault(IsSelectedRenderOption);
        }
        catch
        {
        }
    }

    private async Task LoadFrequencyOffsetOptionsAsync(FrequencyOffsetConfiguration? offsets)
    {
        // Without a handbook there is no VFO list to fetch, so the only choice offered is "OFF".
        if (SelectedHandbook == null)
        {
            SetFrequencyOffsetCombos(new[] { "OFF" }, offsets);
            return;
        }

        try
        {
            var details = await _catClient.GetHandbookDetailsAsync(SelectedHandbook.Id);
            ApplyHandbookDetails(details);
            // An empty handbook VFO list still offers "OFF", so the combos never end up with no
            // options.
            SetFrequencyOffsetCombos(details.AvailableVfos.Count > 0 ? details.AvailableVfos : new List<string> { "OFF" }, offsets);
        }
        catch
        {
            // If the details fail to load, the stored VFO keys are used again, or "OFF" when none
            // are stored.
            SetFrequencyOffsetCombos(offsets?.Vfos.Keys.ToList() ?? new List<string> { "OFF" }, offsets);
        }
    }

    // === Audio level monitor ===
    private async Task ToggleLevelMonitorAsync()
    {
        // A running monitor is stopped by the same call that starts it.
        if (IsLevelMonitorRunning)
        {
            await StopLevelMonitorAsync();
            return;
        }

        // Without a capture device, a status message is shown and nothing is started.
        if (string.IsNullOrEmpty(AudioCaptureDeviceId))
        {
            SetLevelMonitorStatus("Select an audio capture device first.");
            return;
        }

        try
        {
            await _catClient.StartAudioLevelMonitorAsync(AudioCaptureDeviceId);
            // The running flag is set only after the start call returns, so a failed start leaves
            // the button showing "Test".
            IsLevelMonitorRunning = true;
        }
        catch (Exception ex)
        {
            SetLevelMonitorStatus("Level monitor failed: " + ex.Message);
        }
    }

    private async Task StopLevelMonitorAsync()
    {
        if (!IsLevelMonitorRunning)
        {
            return;
        }

        try
        {
            await _catClient.StopAudioLevelMonitorAsync();
        }
        catch
        {
        }
        finally
        {
            // Runs even when the stop call throws, so the flag and the level meter always reset.
            IsLevelMonitorRunning = false;
            CaptureLevelPercent = 0;
        }
    }

    // === Handbook ===
    private async Task ShowHandbookDetailsAsync(object sender)
    {
        // Needs both a handbook and a FrameworkElement sender to anchor the flyout; otherwise it
        // returns without showing anything.
        if (SelectedHandbook == null || sender is not FrameworkElement anchor)
        {
            return;
        }

        try
        {
            var details = await _catClient.GetHandbookDetailsAsync(SelectedHandbook.Id);
            var text = new StringBuilder();
            text.AppendLine($"Manufacturer: {details.Manufacturer}");
            text.AppendLine($"Model: {details.Model}");
            text.AppendLine($"Interface: {details.InterfaceType}");
            text.AppendLine($"Protocol: {details.Protocol}");
            text.AppendLine($"VFOs: {string.Join(", ", details.AvailableVfos)}");
            // Append, not AppendLine, so the modes line carries no trailing newline of its own.
            text.Append($"Modes: {string.Join(", ", details.SupportedModes)}");

            var errors = details.ValidationErrors;
            if (errors != null && errors.Length > 0)
            {
                // The first AppendLine ends the modes line and the second adds a blank line before
                // the errors heading.
                text.AppendLine();
                text.AppendLine();
                text.AppendLine("Errors:");
                foreach (var error in errors)
                {
                    text.AppendLine($"  - {error}");
                }
            }

            var warnings = details.ValidationWarnings;
            if (warnings != null && warnings.Length > 0)
            {
                // After errors, whose lines already end in newlines, this adds one blank line;
                // with no errors it only ends the modes line, so warnings follow with no blank
                // line.
                text.AppendLine();
                text.AppendLine("Warnings:");
                foreach (var warning in warnings)
                {
                    text.AppendLine($"  - {warning}");
                }
            }

            // TrimEnd removes the newline left by the last error or warning line.
            ShowDetailsFlyout(anchor, "Handbook: " + SelectedHandbook.DisplayName, text.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            ShowDetailsFlyout(anchor, "Error", "Could not load handbook details: " + ex.Message);
        }
    }

    private async Task ApplySelectedHandbookAsync()
    {
        // Edit mode never applies handbook defaults, which protects stored values from being
        // overwritten.
        if (SelectedHandbook == null || _isEditMode)
        {
            return;
        }

        try
        {
            UpdateConnectionVisibility(true);

            // The ID is regenerated only when it is blank or still equals the last suggestion; for
            // example, after picking one handbook and then another, the suggested ID is replaced,
            // but an ID typed by hand is kept.
            if (string.IsNullOrWhiteSpace(RadioId) || string.Equals(RadioId, _suggestedRadioId, StringComparison.Ordinal))
            {
                RadioId = BuildRadioIdFromHandbook(SelectedHandbook.Id);
                _suggestedRadioId = RadioId;
                RadioIdTextBox.Text = RadioId;
            }

            if (string.IsNullOrWhiteSpace(RadioName) || string.Equals(RadioName, _suggestedRadioName, StringComparison.Ordinal))
            {
                // The suggested name is the manufacturer and model joined by a space, replaced
                // under the same rule as the ID.
                RadioName = SelectedHandbook.Manufacturer + " " + SelectedHandbook.Model;
                _suggestedRadioName = RadioName;
                RadioNameTextBox.Text = RadioName;
            }

            // The connection type follows the handbook's interface type using the same normalizing
            // rule as the editing constructor.
            SelectedConnectionType = ConnectionTypes.Normalize(SelectedHandbook.InterfaceType)
                ?? NormalizeFallbackConnectionType(SelectedHandbook.InterfaceType);
            _selectedProtocol = SelectedHandbook.Protocol ?? string.Empty;
            UpdateConnectionTypeSelection();
            UpdateProtocolSpecificVisibility();

            var details = await _catClient.GetHandbookDetailsAsync(SelectedHandbook.Id);
            ApplyHandbookDetails(details);
            // Passes null offsets, so a new radio's VFO combos start from the handbook list with
            // no stored mapping.
            SetFrequencyOffsetCombos(details.AvailableVfos.Count > 0 ? details.AvailableVfos : new List<string> { "OFF" }, null);

            // Closed first so an earlier handbook's message does not stay open; errors take
            // precedence over warnings, and only the first message is shown.
            HandbookValidationInfoBar.IsOpen = false;
            var errors = details.ValidationErrors;
            if (errors != null && errors.Length > 0)
            {
                HandbookValidationInfoBar.Severity = InfoBarSeverity.Error;
                HandbookValidationInfoBar.Title = "Handbook error";
                HandbookValidationInfoBar.Message = errors[0];
                HandbookValidationInfoBar.IsOpen = true;
            }
            else
            {
                var warnings = details.ValidationWarnings;
                if (warnings != null && warnings.Length > 0)
                {
                    HandbookValidationInfoBar.Severity = InfoBarSeverity.Warning;
                    HandbookValidationInfoBar.Title = "Handbook warning";
                    HandbookValidationInfoBar.Message = warnings[0];
                    HandbookValidationInfoBar.IsOpen = true;
                }
            }

            // The CIV default applies only to a CIV protocol, matched in any letter case; a null
            // default keeps the current address.
            if (string.Equals(_selectedProtocol, "CIV", StringComparison.OrdinalIgnoreCase))
            {
                _defaultCivAddress = details.ConnectionDefaults.CivAddress;
                if (_defaultCivAddress != null)
                {
                    CivAddress = _defaultCivAddress;
                }
                CivAddressText = CivAddress ?? string.Empty;
                UpdateCivAddressEditingVisibility(CivAddressText);
            }

            // Only handbook defaults that are present override the current serial settings; absent
            // ones leave the current values.
            if (SelectedConnectionType == ConnectionTypes.Serial)
            {
                var defaults = details.ConnectionDefaults;
                if (defaults.BaudRate.HasValue) BaudRate = defaults.BaudRate.Value;
                if (defaults.DataBits.HasValue) DataBits = defaults.DataBits.Value;
                if (defaults.StopBits.HasValue) StopBits = defaults.StopBits.Value;
                if (!string.IsNullOrEmpty(defaults.Parity))
                {
                    Parity = defaults.Parity;
                    ApplyParity(Parity);
                }
                if (defaults.RtsEnable.HasValue) RtsEnable = defaults.RtsEnable.Value;
                if (defaults.DtrEnable.HasValue) DtrEnable = defaults.DtrEnable.Value;

                // These controls are written directly because the serial properties raise no
                // PropertyChanged.
                ApplyBaudRate(BaudRate);
                DataBitsNumberBox.Value = DataBits;
                StopBitsNumberBox.Value = StopBits;
                RtsCheckBox.IsChecked = RtsEnable;
                DtrCheckBox.IsChecked = DtrEnable;
            }
        }
        catch
        {
        }
    }

    private sealed partial class VfoOffsetEntry
    {
        private bool _isEnabled;
        private string? _label;
        private double _offset;
        private string _vfo = string.Empty;
        /// <summary>
        /// The three step values start at 1, and the unit starts as "Hz".
        /// </summary>
        private long _offsetStep = 1L;
        private string _unit = "Hz";
        /// <summary>
        /// Minimum and maximum start as NaN; every comparison with NaN is false until real bounds
        /// are assigned.
        /// </summary>
        private double _minimum = double.NaN;
        private long _minimumStep = 1L;
        private double _maximum = double.NaN;
        private long _maximumStep = 1L;
        /// <summary>
        /// Holds the controls for this entry in a readonly list whose instance is never replaced.
        /// </summary>
        private readonly List<Control> _controls = new();
    }
}
