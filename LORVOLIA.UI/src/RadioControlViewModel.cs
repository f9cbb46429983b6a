/*
 * Lets the UI connect to a radio control service, follow the radios it reports, send commands to
 * the selected radio (frequency, band, mode, VFO, split, PTT, tune tone, tuner, power,
 * diagnostics) and start or stop local receive audio. The constructor takes a shared session
 * client, seeds the endpoint from configuration and subscribes to client events, listening-service
 * status, connection messages and a 100 ms dispatcher timer. Most commands follow one pattern:
 * check the client and selection, set IsBusy, await one client call, turn its RadioCommandResult
 * or exception into StatusMessage, then clear IsBusy in finally. Command availability is
 * recomputed from IsConnected, IsMaster and SelectedRadio through the generated notification
 * attributes. Dispose detaches the messenger, timer, listening-service, observed-radio and client
 * subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LORVOLIA.Contracts.Configuration;

/// <summary>
/// Binding model for operating the selected radio through the control service.
/// </summary>
public sealed partial class RadioControlViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Optional; every log call goes through ?. so a missing logger just means no logging.
    /// </summary>
    private readonly ILogger<RadioControlViewModel>? _logger;
    /// <summary>
    /// Captured from the constructing thread and used to create the refresh timer, so the view
    /// model must be built on a thread that has a DispatcherQueue; GetForCurrentThread returns null
    /// on other threads and CreateTimer would then fail.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly LorvoLiaClientConfiguration _configuration;
    private readonly ListeningService _listeningService;
    private readonly AudioInputService _audioInputService;
    private readonly SystemServices _systemServices;
    /// <summary>
    /// Ticks every 100 ms on the UI dispatcher into OnRefreshTimerTick; Dispose stops it and
    /// removes the handler.
    /// </summary>
    private readonly DispatcherQueueTimer _refreshTimer;
    /// <summary>
    /// Nullable, so each command starts by checking it; the constructor sets it from its non-null
    /// argument.
    /// </summary>
    private RadioSessionClient? _client;
    /// <summary>
    /// Cleared in Dispose together with the timer stop; StartLevelMeter and StopLevelMeter manage
    /// it during listening.
    /// </summary>
    private bool _levelMeterRunning;
    /// <summary>
    /// Makes Dispose run once and makes SetAudioStreamingAsync do nothing after disposal.
    /// </summary>
    private bool _disposed;
    private bool _audioWarningEvaluationScheduled;
    private bool _radioPollingGateLogged;
    /// <summary>
    /// Radio whose PropertyChanged is hooked to OnObservedRadioPropertyChanged; Dispose unhooks it
    /// and clears the reference so the radio no longer calls back into a disposed view model.
    /// </summary>
    private RadioViewModel? _observedRadio;

    private readonly ObservableCollection<BandOption> _availableModes = new();
    /// <summary>
    /// HF keys come from BandPlan.BandNames; the single VHF, UHF and SHF keys below match the "2m",
    /// "70cm" and "23cm" cases in SetBandAsync, which ignores any name it does not map.
    /// </summary>
    private readonly ObservableCollection<BandOption> _hfBandKeys = CreateBandOptions(BandPlan.BandNames);
    private readonly ObservableCollection<BandOption> _vhfBandKeys = CreateBandOptions(["2m"]);
    private readonly ObservableCollection<BandOption> _uhfBandKeys = CreateBandOptions(["70cm"]);
    private readonly ObservableCollection<BandOption> _shfBandKeys = CreateBandOptions(["23cm"]);
    /// <summary>
    /// Filled elsewhere in the class; exposed unchanged as AvailableVfos.
    /// </summary>
    private readonly ObservableCollection<BandOption> _availableVfos = new();

    public RadioControlViewModel(
        RadioSessionClient client,
        LorvoLiaClientConfiguration configuration,
        ListeningService listeningService,
        AudioInputService audioInputService,
        SystemServices systemServices,
        ILogger<RadioControlViewModel>? logger = null)
    {
        _logger = logger;
        _client = client;
        _configuration = configuration;
        // The handler is a static lambda that receives the recipient as a parameter, so it
        // captures nothing and the weak messenger does not keep this instance alive; Dispose
        // unregisters it.
        WeakReferenceMessenger.Default.Register<RadioControlViewModel, ConnectionChangedMessage>(
            this,
            static (recipient, message) => recipient.OnConnectionChangedMessage(message));
        _listeningService = listeningService;
        _audioInputService = audioInputService;
        _systemServices = systemServices;

        // Must come before CreateTimer below, which needs the queue.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        Radios.CollectionChanged += OnRadiosCollectionChanged;

        _refreshTimer = _dispatcherQueue.CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
        _refreshTimer.Tick += OnRefreshTimerTick;

        // Blank configuration falls back to loopback and a port of 0 or less falls back to 17301;
        // for example ControlPort = -1 gives ControlPort 17301.
        ServiceHost = string.IsNullOrWhiteSpace(_configuration.ControlHost) ? "127.0.0.1" : _configuration.ControlHost;
        ControlPort = _configuration.ControlPort > 0 ? _configuration.ControlPort : 17301;
        // Runs after the defaults above so ApplyConfiguredEndpoint sees the final host and port
        // values.
        ApplyConfiguredEndpoint();

        // Each of these six client subscriptions is removed in Dispose; a new one added here needs
        // a matching removal there.
        _client.ConnectionChanged += OnStatusChanged;
        _client.SessionStateChanged += OnSessionChanged;
        _client.RadioListReceived += OnRadiosUpdated;
        _client.SpotReceived += OnSpotReceived;
        _client.ChangeReceived += OnNotificationReceived;
        _client.ErrorOccurred += OnClientErrorOccurred;
        _listeningService.StatusChanged += OnListeningStatusChanged;

        // When the shared client is already connected, the view adopts its state without
        // reconnecting, taking the role from the client instead of assuming slave.
        if (_client.IsConnected)
        {
            IsConnected = true;
            IsMaster = _client.IsMaster;
            StatusMessage = "Hosted in single-instance shell.";
            ScheduleAudioWarningEvaluation();
        }
    }

    /// <summary>
    /// Changing the connection state re-evaluates every command listed here; a new command that
    /// depends on connection must be added to this list or its button will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTuneVfoA))]
    [NotifyPropertyChangedFor(nameof(CanTuneVfoB))]
    [NotifyCanExecuteChangedFor(nameof(SetFrequencyCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetVfoCommand))]
    [NotifyCanExecuteChangedFor(nameof(TogglePttCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleListeningCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSplitCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoAtoBCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoBtoACommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoEqualizeCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoSwapCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleRxVfoCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDiagnosticsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetModeDirectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetVfoDirectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetBandCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerOffCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTuneToneCommand))]
    [NotifyCanExecuteChangedFor(nameof(EngageTunerCommand))]
    [NotifyPropertyChangedFor(nameof(CanOperateSelectedRadio))]
    [NotifyPropertyChangedFor(nameof(SessionRole))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(CanListenToSelectedRadio))]
    [NotifyPropertyChangedFor(nameof(IsWaitingForRadios))]
    public partial bool IsConnected { get; set; }

    /// <summary>
    /// True only while connected with an empty radio list, so a disconnected view does not show a
    /// waiting state.
    /// </summary>
    public bool IsWaitingForRadios => IsConnected && Radios.Count == 0;

    /// <summary>
    /// Disconnection overrides the master flag; IsConnected false with IsMaster true still gives
    /// Disconnected.
    /// </summary>
    public SyncRole SessionRole => IsConnected
        ? (IsMaster ? SyncRole.Master : SyncRole.Slave)
        : SyncRole.Disconnected;

    /// <summary>
    /// Text follows SessionRole, so it changes whenever IsConnected or IsMaster raise their
    /// notifications.
    /// </summary>
    public string ConnectionStatus => SessionRole switch
    {
        SyncRole.Slave => "Connected (Slave)",
        SyncRole.Master => "Connected (Master)",
        _ => "Disconnected"
    };

    [ObservableProperty]
    private string _serviceHost = "127.0.0.1";

    [ObservableProperty]
    private int _controlPort = 17301;

    [ObservableProperty]
    private string _controlPassword = string.Empty;

    /// <summary>
    /// Master status gates operating commands and also RequestOwnershipCommand, which only this
    /// property re-evaluates; DisplayedRadioPtt and DisplayedRadioSplit depend on it as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTuneVfoA))]
    [NotifyPropertyChangedFor(nameof(CanTuneVfoB))]
    [NotifyCanExecuteChangedFor(nameof(SetFrequencyCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetVfoCommand))]
    [NotifyCanExecuteChangedFor(nameof(TogglePttCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleListeningCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSplitCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoAtoBCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoBtoACommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoEqualizeCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoSwapCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleRxVfoCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDiagnosticsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetModeDirectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetVfoDirectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetBandCommand))]
    [NotifyCanExecuteChangedFor(nameof(RequestOwnershipCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerOffCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTuneToneCommand))]
    [NotifyCanExecuteChangedFor(nameof(EngageTunerCommand))]
    [NotifyPropertyChangedFor(nameof(IsNotMaster))]
    [NotifyPropertyChangedFor(nameof(CanOperateSelectedRadio))]
    [NotifyPropertyChangedFor(nameof(DisplayedRadioPtt))]
    [NotifyPropertyChangedFor(nameof(DisplayedRadioSplit))]
    [NotifyPropertyChangedFor(nameof(SessionRole))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    public partial bool IsMaster { get; set; }

    public bool IsNotMaster => !IsMaster;

    [ObservableProperty]
    private string _statusMessage = "Connect to LORVOLIAService to load radios.";

    /// <summary>
    /// Set by most commands before their awaited client call and reset in finally, so it returns to
    /// false whether the call succeeds, fails or throws.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTxWarning))]
    private string _txWarningMessage = string.Empty;

    /// <summary>
    /// Derived from the message text: any non-empty warning shows, and clearing the text hides it.
    /// </summary>
    public bool HasTxWarning => !string.IsNullOrEmpty(TxWarningMessage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAudioDeviceWarning))]
    private string _audioDeviceWarningMessage = string.Empty;

    public bool HasAudioDeviceWarning => !string.IsNullOrEmpty(AudioDeviceWarningMessage);

    /// <summary>
    /// Observed collection; the constructor attaches OnRadiosCollectionChanged to it.
    /// </summary>
    public ObservableCollection<RadioViewModel> Radios { get; } = [];

    /// <summary>
    /// Selection drives almost every command and capability flag; TogglePttCommand appears twice in
    /// this list, which only raises its CanExecuteChanged twice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRadio))]
    [NotifyCanExecuteChangedFor(nameof(SetFrequencyCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetVfoCommand))]
    [NotifyCanExecuteChangedFor(nameof(TogglePttCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSplitCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoAtoBCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoBtoACommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoEqualizeCommand))]
    [NotifyCanExecuteChangedFor(nameof(VfoSwapCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleRxVfoCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDiagnosticsCommand))]
    [NotifyPropertyChangedFor(nameof(CanTuneVfoA))]
    [NotifyPropertyChangedFor(nameof(CanTuneVfoB))]
    [NotifyPropertyChangedFor(nameof(HasHfBands))]
    [NotifyPropertyChangedFor(nameof(HasVhfBands))]
    [NotifyPropertyChangedFor(nameof(HasUhfBands))]
    [NotifyPropertyChangedFor(nameof(HasShfBands))]
    [NotifyCanExecuteChangedFor(nameof(SetModeDirectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetVfoDirectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetBandCommand))]
    [NotifyCanExecuteChangedFor(nameof(TogglePttCommand))]
    [NotifyPropertyChangedFor(nameof(CanOperateSelectedRadio))]
    [NotifyPropertyChangedFor(nameof(IsSelectedRadioTransmitting))]
    [NotifyPropertyChangedFor(nameof(DisplayedRadioPtt))]
    [NotifyPropertyChangedFor(nameof(DisplayedRadioSplit))]
    [NotifyPropertyChangedFor(nameof(CanListenToSelectedRadio))]
    [NotifyCanExecuteChangedFor(nameof(PowerOffCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTuneToneCommand))]
    [NotifyCanExecuteChangedFor(nameof(EngageTunerCommand))]
    [NotifyPropertyChangedFor(nameof(SupportsTuneTone))]
    [NotifyPropertyChangedFor(nameof(SupportsInternalTuner))]
    [NotifyPropertyChangedFor(nameof(SupportsVfoEqualize))]
    [NotifyPropertyChangedFor(nameof(SupportsRxVfoSwitch))]
    public partial RadioViewModel? SelectedRadio { get; set; }

    /// <summary>
    /// Each capability flag is false when nothing is selected, because the null-conditional result
    /// is compared with true.
    /// </summary>
    public bool SupportsRxVfoSwitch => SelectedRadio?.SupportsCapability("RxVfoSwitch") == true;

    public bool SupportsVfoEqualize => SelectedRadio?.SupportsCapability("VfoEqualize") == true;

    public bool SupportsTuneTone => SelectedRadio?.SupportsCapability("TuneTone") == true;

    public bool SupportsInternalTuner => SelectedRadio?.SupportsCapability("InternalTuner") == true;

    /// <summary>
    /// Local view of the tune tone state; ToggleTuneToneAsync flips it only after the service
    /// accepts the request.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleTuneToneCommand))]
    public partial bool IsTuneToneActive { get; set; }

    /// <summary>
    /// RunDiagnosticsAsync sets it before sending; in this file it is cleared only when the start
    /// request fails or throws.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunDiagnosticsCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDiagnosticsCommand))]
    public partial bool IsDiagnosticsRunning { get; set; }

    public bool HasSelectedRadio => SelectedRadio is not null;

    /// <summary>
    /// Group names are compared case-insensitively, so "hf" also counts; a radio with null
    /// FrequencyGroups shows no bands.
    /// </summary>
    public bool HasHfBands => SelectedRadio?.FrequencyGroups?.Contains("HF", StringComparer.OrdinalIgnoreCase) == true;

    public bool HasVhfBands => SelectedRadio?.FrequencyGroups?.Contains("VHF", StringComparer.OrdinalIgnoreCase) == true;

    public bool HasUhfBands => SelectedRadio?.FrequencyGroups?.Contains("UHF", StringComparer.OrdinalIgnoreCase) == true;

    public bool HasShfBands => SelectedRadio?.FrequencyGroups?.Contains("SHF", StringComparer.OrdinalIgnoreCase) == true;

    [ObservableProperty]
    private string _frequencyInput = string.Empty;

    public ObservableCollection<BandOption> AvailableModes => _availableModes;

    public ObservableCollection<BandOption> HfBandKeys => _hfBandKeys;

    public ObservableCollection<BandOption> VhfBandKeys => _vhfBandKeys;

    public ObservableCollection<BandOption> UhfBandKeys => _uhfBandKeys;

    public ObservableCollection<BandOption> ShfBandKeys => _shfBandKeys;

    [ObservableProperty]
    private string? _selectedMode;

    public ObservableCollection<BandOption> AvailableVfos => _availableVfos;

    /// <summary>
    /// A new VFO choice re-evaluates SetFrequencyCommand, since the target VFO affects whether
    /// tuning is allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetFrequencyCommand))]
    private string? _selectedVfo;

    public bool IsSelectedRadioTransmitting => SelectedRadio?.IsTransmitting == true;

    /// <summary>
    /// Scans all radios on each read, unlike IsSelectedRadioTransmitting, which checks only the
    /// selection.
    /// </summary>
    public bool IsAnyRadioTransmitting => Radios.Any(r => r.IsTransmitting);

    /// <summary>
    /// Every condition must hold: for example a connected master whose selected radio is
    /// transmitting gets false, so controls lock during TX.
    /// </summary>
    public bool CanOperateSelectedRadio =>
        IsConnected
        && IsMaster
        && SelectedRadio is not null
        && !SelectedRadio.IsTransmitting;

    /// <summary>
    /// A slave session always shows PTT and split as off, even when the radio reports them on.
    /// </summary>
    public bool DisplayedRadioPtt => IsMaster ? SelectedRadio?.Ptt == true : false;

    public bool DisplayedRadioSplit => IsMaster ? SelectedRadio?.Split == true : false;

    /// <summary>
    /// Stays true while already listening to the selected radio so the user can still stop, even if
    /// AudioCaptureAvailable has since turned false.
    /// </summary>
    public bool CanListenToSelectedRadio => IsListeningToSelectedRadio || (IsConnected && SelectedRadio?.AudioCaptureAvailable == true);

    /// <summary>
    /// The selection counts as listened to only if the listening service is running and its RadioId
    /// matches exactly (ordinal, case-sensitive).
    /// </summary>
    public bool IsListeningToSelectedRadio =>
        SelectedRadio is not null
        && _listeningService.IsRunning
        && string.Equals(_listeningService.RadioId, SelectedRadio.RadioId, StringComparison.Ordinal);

    public string ListenButtonText => IsListeningToSelectedRadio ? "Stop Listen" : "Listen";

    [ObservableProperty]
    private double _audioListenLevel;

    /// <summary>
    /// Needs a selected radio; with none, no warning is shown whatever IsFrequencyTargetValid would
    /// return.
    /// </summary>
    public bool HasFrequencyTargetWarning => SelectedRadio is not null && !IsFrequencyTargetValid();

    public string FrequencyTargetWarning
    {
        get
        {
            if (SelectedRadio is null || !HasFrequencyTargetWarning)
            {
                return string.Empty;
            }

            // With no VFO chosen the message names the active VFO as the target.
            string targetVfo = string.IsNullOrWhiteSpace(SelectedVfo) ? SelectedRadio.ActiveVfo : SelectedVfo;
            return $"The radio is tuned on {SelectedRadio.ActiveVfo}; frequency changes for {targetVfo} are not available.";
        }
    }

    /// <summary>
    /// Label switches to "RX VFO" when CanSelectRxVfo allows choosing a receive VFO, otherwise the
    /// selector only reflects the active one.
    /// </summary>
    public string VfoSelectorLabel => CanSelectRxVfo() ? "RX VFO" : "Active VFO";

    /// <summary>
    /// Both flags pass the radio's own VFO names, or null when nothing is selected, to CanTuneVfo.
    /// </summary>
    public bool CanTuneVfoA => CanTuneVfo(SelectedRadio?.FirstVfoName);

    public bool CanTuneVfoB => CanTuneVfo(SelectedRadio?.SecondVfoName);

    public void Dispose()
    {
        // A second call returns at once, so handlers are never removed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        WeakReferenceMessenger.Default.Unregister<ConnectionChangedMessage>(this);
        // The level meter flag is cleared before the timer stops, so no further metering runs
        // after disposal.
        _levelMeterRunning = false;
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnRefreshTimerTick;
        _listeningService.StatusChanged -= OnListeningStatusChanged;

        if (_observedRadio is not null)
        {
            _observedRadio.PropertyChanged -= OnObservedRadioPropertyChanged;
            _observedRadio = null;
        }

        // Only the client subscriptions added in the constructor are removed; the client itself is
        // not disconnected here.
        if (_client is not null)
        {
            _client.ConnectionChanged -= OnStatusChanged;
            _client.SessionStateChanged -= OnSessionChanged;
            _client.RadioListReceived -= OnRadiosUpdated;
            _client.SpotReceived -= OnSpotReceived;
            _client.ChangeReceived -= OnNotificationReceived;
            _client.ErrorOccurred -= OnClientErrorOccurred;
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Snapshot of the client so the whole connect sequence uses one instance.
        RadioSessionClient? client = _client;
        if (client is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            StatusMessage = $"Connecting to {ServiceHost}:{ControlPort}...";
            // An open session is closed first, so repeated Connect presses reconnect instead of
            // stacking sessions.
            if (client.IsConnected)
            {
                _logger?.LogInformation("Closing the existing control session before reconnecting.");
                await client.DisconnectAsync();
            }

            // The host is normalized before use, and the trimmed value is written back to the
            // bound property.
            ServiceHost = string.IsNullOrWhiteSpace(ServiceHost) ? "127.0.0.1" : ServiceHost.Trim();
            await client.ConnectAsync(ServiceHost, ControlPort, ControlPassword, _configuration.ReceiveSignal);
            // Runs after the connection succeeds and before the view marks itself connected, so
            // dependent command states are recomputed afterwards.
            EnforceRadioPollingGate();
            IsConnected = true;
            IsMaster = client.IsMaster;
            // Refreshed before the status text, which reports how many radios are known at that
            // moment, e.g. "Connected with 2 radio(s).".
            RefreshSharedState();
            StatusMessage = Radios.Count > 0 ? $"Connected with {Radios.Count} radio(s)." : "Connected, waiting for radio status.";
            _logger?.LogInformation("Connected to control service at {Host}:{Port} as {Role}", ServiceHost, ControlPort, SessionRole);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Control connect failed.");
            StatusMessage = $"Connect failed: {ex.Message}";
            // On failure only IsConnected is reset; IsMaster keeps its previous value, but
            // SessionRole still reads Disconnected.
            IsConnected = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // A failed disconnect is only logged, so the view still falls through to the disconnected
        // state below.
        try
        {
            if (_client is not null && _client.IsConnected)
            {
                await _client.DisconnectAsync();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Control disconnect failed.");
        }

        ApplyDisconnectedState("Disconnected");
    }

    [RelayCommand(CanExecute = nameof(CanToggleListening))]
    private async Task ToggleListeningAsync()
    {
        // Snapshot of the selection so stop, start and messages all refer to one radio even if the
        // selection changes during an await.
        RadioViewModel? radio = SelectedRadio;
        if (radio is null)
        {
            return;
        }

        try
        {
            // A second press on the radio already being heard stops playback instead of starting
            // another stream.
            if (IsListeningToSelectedRadio)
            {
                await _listeningService.StopAsync();
                StopLevelMeter();
                NotifyListeningStateChanged();
                StatusMessage = $"Stopped listening to {radio.RadioName}.";
                return;
            }

            // Playback is requested at 48000 Hz with 2 channels and the configured output device
            // and jitter buffer.
            OpenResult startResult = await _listeningService.StartAsync(radio.RadioId, _configuration.AudioOutputDeviceId, 48000, 2, _configuration.AudioJitterBufferMs);
            // Any result other than Opened or OpenedOnDefault is a failure; the meter is stopped
            // and bindings refreshed so the button returns to "Listen".
            if (startResult is not OpenResult.Opened and not OpenResult.OpenedOnDefault)
            {
                StopLevelMeter();
                NotifyListeningStateChanged();
                StatusMessage = $"Unable to start listening to {radio.RadioName}.";
                return;
            }

            StartLevelMeter();
            NotifyListeningStateChanged();

            // The saved output device was missing and playback fell back to the default, which
            // RememberDefaultOutputDevice records.
            if (startResult == OpenResult.OpenedOnDefault)
            {
                RememberDefaultOutputDevice();
                StatusMessage = $"Listening to {radio.RadioName} (saved device unavailable, using default output).";
            }
            else
            {
                StatusMessage = $"Listening to {radio.RadioName}.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions take the same cleanup path as a failed start, so the meter never keeps
            // running after a failed start.
            _logger?.LogError(ex, "Failed to start receive audio listening for radio {RadioId}", radio.RadioId);
            StopLevelMeter();
            NotifyListeningStateChanged();
            StatusMessage = $"Listen failed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanRequestOwnership))]
    private async Task RequestOwnershipAsync()
    {
        if (_client is null || !IsConnected)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // IsMaster changes only when the service reports success; a refused request leaves the
            // role as it was and shows the service's error.
            RadioCommandResult result = await _client.TakeControlAsync();
            if (result.Success)
            {
                IsMaster = true;
                StatusMessage = "Master control granted.";
                _logger?.LogInformation("Master control requested on {Host}:{Port}", ServiceHost, ControlPort);
            }
            else
            {
                StatusMessage = $"Could not take control: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Control take-control failed.");
            StatusMessage = $"Could not take control: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSetFrequency))]
    private async Task SetFrequencyAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        // Invalid text is reported without setting IsBusy or calling the service.
        long? frequencyHz = ParseFrequencyInput(FrequencyInput);
        if (!frequencyHz.HasValue)
        {
            StatusMessage = "Invalid frequency value.";
            return;
        }

        IsBusy = true;

        try
        {
            // The target VFO comes from GetSelectedVfoIndex, so the same input can tune a
            // different VFO depending on SelectedVfo.
            RadioCommandResult result = await _client.SetFrequencyAsync(SelectedRadio.RadioId, frequencyHz.Value, GetSelectedVfoIndex());
            StatusMessage = result.Success ? $"Requested {FormatFrequency(frequencyHz.Value)}" : $"Frequency failed: {result.ErrorMessage}";
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set frequency on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"Frequency failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSendMode))]
    private async Task SetModeAsync()
    {
        // An empty mode selection does nothing and shows no message.
        if (_client is null || SelectedRadio is null || string.IsNullOrEmpty(SelectedMode))
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.SetModeAsync(SelectedRadio.RadioId, SelectedMode, GetSelectedVfoIndex());
            StatusMessage = result.Success ? $"Mode set to {SelectedMode}" : $"Mode failed: {result.ErrorMessage}";
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set mode {Mode} on radio {RadioId}", SelectedMode, SelectedRadio.RadioId);
            StatusMessage = $"Mode failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSendMode))]
    private async Task SetVfoAsync()
    {
        if (_client is null || SelectedRadio is null || string.IsNullOrEmpty(SelectedVfo))
        {
            return;
        }

        // When the radio does not allow choosing a receive VFO, nothing is sent and only the
        // current VFO is reported.
        if (!CanSelectRxVfo())
        {
            StatusMessage = $"Active VFO is {SelectedVfo}";
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.SetVfoAsync(SelectedRadio.RadioId, SelectedVfo);
            StatusMessage = result.Success ? $"VFO set to {SelectedVfo}" : $"VFO failed: {result.ErrorMessage}";
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set VFO {Vfo} on radio {RadioId}", SelectedVfo, SelectedRadio.RadioId);
            StatusMessage = $"VFO failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSetModeDirect))]
    private async Task SetModeDirectAsync(string? mode)
    {
        if (_client is null || SelectedRadio is null || string.IsNullOrEmpty(mode))
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.SetModeAsync(SelectedRadio.RadioId, mode, GetSelectedVfoIndex());
            StatusMessage = result.Success ? $"Mode set to {mode}" : $"Mode failed: {result.ErrorMessage}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set mode {Mode} on radio {RadioId}", mode, SelectedRadio.RadioId);
            StatusMessage = $"Mode failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSetVfoDirect))]
    private async Task SetVfoDirectAsync(string? vfo)
    {
        RadioViewModel? radio = SelectedRadio;
        if (_client is null || radio is null || string.IsNullOrEmpty(vfo))
        {
            return;
        }

        // Without receive VFO selection the choice is kept locally without a service call;
        // otherwise SelectedVfo changes only after the service accepts it.
        if (!CanSelectRxVfo())
        {
            SelectedVfo = vfo;
            StatusMessage = $"Active VFO is {vfo}";
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.SetVfoAsync(radio.RadioId, vfo);
            if (result.Success)
            {
                SelectedVfo = vfo;
                StatusMessage = $"VFO set to {vfo}";
            }
            else
            {
                StatusMessage = $"VFO failed: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set VFO {Vfo} on radio {RadioId}", vfo, radio.RadioId);
            StatusMessage = $"VFO failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSetBand))]
    private async Task SetBandAsync(string? bandName)
    {
        // The master and TX conditions are checked again at run time, since state may change
        // between CanExecute and execution.
        if (_client is null || SelectedRadio is null || !IsMaster || SelectedRadio.IsTransmitting)
        {
            return;
        }

        // Maps a band key to a fixed frequency in Hz, e.g. "20m" gives 14074000 and "70cm" gives
        // 432174000; an unknown or null name gives 0.
        long frequencyHz = bandName switch
        {
            "160m" => 1840000L,
            "80m" => 3573000L,
            "60m" => 5357000L,
            "40m" => 7074000L,
            "30m" => 10136000L,
            "20m" => 14074000L,
            "17m" => 18100000L,
            "15m" => 21074000L,
            "12m" => 24915000L,
            "10m" => 28074000L,
            "6m" => 50313000L,
            "2m" => 144174000L,
            "70cm" => 432174000L,
            "23cm" => 1296174000L,
            _ => 0L
        };

        // Zero marks an unmapped band, so nothing is sent and no message is shown.
        if (frequencyHz == 0)
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioViewModel selectedRadio = SelectedRadio;
            // Band changes always go to the radio's active VFO, not to SelectedVfo as
            // SetFrequencyAsync does.
            RadioCommandResult result = await _client.SetFrequencyAsync(selectedRadio.RadioId, frequencyHz, selectedRadio.ActiveVfo);
            StatusMessage = result.Success ? $"Band set to {bandName}" : $"Frequency failed: {result.ErrorMessage}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set band {Band}", bandName);
            StatusMessage = $"Frequency failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Public step-tuning entry point; every rejected case returns silently and exceptions are only
    /// logged, so callers never see a failure other than a status message for a refused command.
    /// </summary>
    public async Task NudgeFrequencyAsync(string vfoName, long delta)
    {
        try
        {
            if (_client is null || SelectedRadio is null || !IsConnected || !IsMaster)
            {
                return;
            }

            if (string.IsNullOrEmpty(vfoName) || SelectedRadio.IsTransmitting)
            {
                return;
            }

            // Radios with the ActiveVfoOnly restriction ignore nudges for any VFO other than the
            // active one, compared case-insensitively.
            if (SelectedRadio.HasRestriction("ActiveVfoOnly") && !string.Equals(vfoName, SelectedRadio.ActiveVfo, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A name matching FirstVfoName reads VfoAFrequency; any other name reads
            // VfoBFrequency.
            long currentHz = string.Equals(vfoName, SelectedRadio.FirstVfoName, StringComparison.OrdinalIgnoreCase)
                ? SelectedRadio.VfoAFrequency
                : SelectedRadio.VfoBFrequency;
            // The result is clamped to 0 and to the VFO's maximum: 500 Hz with delta -1000 gives
            // 0, and 14074000 with delta -100 gives 14073900.
            long targetHz = currentHz + delta;
            if (targetHz < 0)
            {
                targetHz = 0;
            }

            long maximumHz = SelectedRadio.GetMaxFrequency(vfoName);
            if (targetHz > maximumHz)
            {
                targetHz = maximumHz;
            }

            // When clamping leaves the frequency unchanged, for example nudging down at 0 Hz, no
            // command is sent.
            if (targetHz == currentHz)
            {
                return;
            }

            RadioCommandResult result = await _client.SetFrequencyAsync(SelectedRadio.RadioId, targetHz, vfoName);
            if (!result.Success)
            {
                StatusMessage = $"Tune failed: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to tune {Vfo}", vfoName);
        }
    }

    [RelayCommand(CanExecute = nameof(CanToggleTune))]
    private async Task ToggleTuneToneAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        // The desired state is computed before the await so the request and the later local update
        // agree.
        bool activate = !IsTuneToneActive;
        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.ToggleTuneToneAsync(SelectedRadio.RadioId, activate);
            if (result.Success)
            {
                IsTuneToneActive = activate;
                StatusMessage = activate ? "Tune tone on" : "Tune tone off";
                NotifyTxWarningChanged();
            }
            else
            {
                StatusMessage = $"Tune tone failed: {result.ErrorMessage}";
                // Failures are also passed to NotifyAudioDeviceErrorResult so device-related
                // errors can raise the audio warning.
                NotifyAudioDeviceErrorResult(result);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to toggle tune tone {ActivateState} on radio {RadioId}", activate ? "on" : "off", SelectedRadio.RadioId);
            StatusMessage = $"Tune tone failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEngageTuner))]
    private async Task EngageTunerAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        // No IsBusy is set here; on success the "Configuring..." text stays until something else
        // replaces it.
        StatusMessage = $"Configuring {SelectedRadio.RadioName} for tune...";

        try
        {
            RadioCommandResult result = await _client.EngageTunerAsync(SelectedRadio.RadioId);
            if (!result.Success)
            {
                StatusMessage = $"Tuner failed: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            // Uses ?. because the selection can be cleared while the request is awaited.
            _logger?.LogError(ex, "Failed to engage tuner on radio {RadioId}", SelectedRadio?.RadioId);
            StatusMessage = $"Tuner failed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanTransmit))]
    private async Task TogglePttAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // Snapshot so the PTT request and TX audio target the same radio even if the selection
            // changes during the awaits.
            RadioViewModel selectedRadio = SelectedRadio;
            // The new PTT state is the opposite of what the radio reports now, not of a locally
            // kept flag.
            bool shouldEnablePtt = !selectedRadio.Ptt;
            RadioCommandResult result = await _client.SetPttAsync(selectedRadio.RadioId, shouldEnablePtt);
            if (result.Success)
            {
                StatusMessage = shouldEnablePtt ? "PTT requested." : "PTT release requested.";
                NotifyTxWarningChanged();
                if (shouldEnablePtt)
                {
                    // After a successful key-up the microphone session is started; after release
                    // the input session is stopped.
                    await StartTransmitAudioAsync(selectedRadio);
                }
                else
                {
                    await _audioInputService.StopSessionAsync();
                }
            }
            else
            {
                StatusMessage = $"PTT failed: {result.ErrorMessage}";
                NotifyAudioDeviceErrorResult(result);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to toggle PTT on radio {RadioId}", SelectedRadio?.RadioId);
            StatusMessage = $"PTT failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task StartTransmitAudioAsync(RadioViewModel radio)
    {
        // When configuration does not send the microphone on PTT, the radio stays keyed without
        // audio and the earlier status text stays.
        if (!_configuration.ShouldTransmitMicrophoneOnPtt())
        {
            return;
        }

        if (!radio.AudioTransmitAvailable)
        {
            StatusMessage = "PTT requested, but TX audio is not available.";
            _logger?.LogWarning("TX audio start skipped for radio {RadioId}: TX audio is not available", radio.RadioId);
            return;
        }

        OpenResult startResult = await _audioInputService
            .EnsureSessionStartedAsync(_configuration.AudioInputDeviceId, radio.RadioId);
        // A missing input device stops the configured audio but does not release PTT; the radio
        // stays keyed and the message says so.
        if (startResult == OpenResult.DeviceMissing)
        {
            StopConfiguredAudioForPttRelease();
            StatusMessage = "PTT engaged, but the audio input device is unavailable.";
            return;
        }

        // Any other result besides Opened is shown through FormatAudioSenderStartFailure while PTT
        // stays engaged.
        if (startResult != OpenResult.Opened)
        {
            StatusMessage = FormatAudioSenderStartFailure(startResult);
            return;
        }

        StatusMessage = "PTT engaged with TX audio.";
    }

    [RelayCommand(CanExecute = nameof(CanSendMode))]
    private async Task ToggleSplitAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The new split state is the opposite of the radio's reported split.
            bool enableSplit = !SelectedRadio.Split;
            RadioCommandResult result = await _client.ToggleSplitAsync(SelectedRadio.RadioId, enableSplit, null);
            StatusMessage = result.Success
                ? $"Split {(enableSplit ? "on" : "off")}"
                : $"Split failed: {result.ErrorMessage}";
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to toggle split on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"Split failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopyVfoAToB))]
    private async Task VfoAtoBAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The three VFO copy and swap commands below follow the same pattern and differ only
            // in the client call and the status text.
            RadioCommandResult result = await _client.VfoAToBAsync(SelectedRadio.RadioId);
            StatusMessage = result.Success ? "A > B complete" : $"A > B failed: {result.ErrorMessage}";
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to copy VFO A to B on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"A > B failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopyVfoBToA))]
    private async Task VfoBtoAAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.VfoBToAAsync(SelectedRadio.RadioId);
            StatusMessage = result.Success ? "B > A complete" : $"B > A failed: {result.ErrorMessage}";
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to copy VFO B to A on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"B > A failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEqualizeVfos))]
    private async Task VfoEqualizeAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.VfoEqualizeAsync(SelectedRadio.RadioId);
            StatusMessage = result.Success ? "A = B complete" : $"A = B failed: {result.ErrorMessage}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to equalize VFOs on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"A = B failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSwapVfos))]
    private async Task VfoSwapAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.VfoSwapAsync(SelectedRadio.RadioId);
            StatusMessage = result.Success ? "A <> B complete" : $"A <> B failed: {result.ErrorMessage}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to swap VFOs on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"A <> B failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanToggleRxVfo))]
    private async Task ToggleRxVfoAsync(string? vfo)
    {
        RadioViewModel? radio = SelectedRadio;
        if (_client is null || radio is null || string.IsNullOrWhiteSpace(vfo))
        {
            return;
        }

        IsBusy = true;

        try
        {
            // Membership in RxVfos decides the direction, compared case-insensitively: if RxVfos
            // holds "A" and vfo is "a", A is removed from RX audio; otherwise it is added.
            bool currentReceiveSource = radio.RxVfos.Contains(vfo, StringComparer.OrdinalIgnoreCase);
            RadioCommandResult result = await _client.ToggleRxVfoAsync(radio.RadioId, vfo, !currentReceiveSource);

            StatusMessage = result.Success
                ? currentReceiveSource
                    ? $"{vfo} removed from RX audio."
                    : $"{vfo} added to RX audio."
                : $"{vfo} RX toggle failed: {result.ErrorMessage}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to toggle {Vfo} RX on radio {RadioId}", vfo, radio.RadioId);
            StatusMessage = $"{vfo} RX toggle failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPowerOff))]
    private async Task PowerOffAsync()
    {
        RadioViewModel? radio = SelectedRadio;
        if (_client is null || radio is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            RadioCommandResult result = await _client.PowerOffAsync(radio.RadioId);
            if (result.Success)
            {
                StatusMessage = "Power Off command sent";
                // A successful power off also refreshes the TX warning, as after PTT and tune tone
                // changes.
                NotifyTxWarningChanged();
            }
            else
            {
                StatusMessage = $"Power Off failed: {result.ErrorMessage}";
                NotifyAudioDeviceErrorResult(result);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to power off radio {RadioId}", radio.RadioId);
            StatusMessage = $"Power Off failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunDiagnostics))]
    private async Task RunDiagnosticsAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        // No IsBusy here; the running flag drives the Run and Cancel commands instead, and a
        // successful start leaves it set.
        IsDiagnosticsRunning = true;
        StatusMessage = "Running diagnostics...";

        try
        {
            RadioCommandResult result = await _client.RunDiagnosticsAsync(SelectedRadio.RadioId);
            if (!result.Success)
            {
                IsDiagnosticsRunning = false;
                StatusMessage = $"Diagnostics failed: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            IsDiagnosticsRunning = false;
            _logger?.LogError(ex, "Failed to run diagnostics on radio {RadioId}", SelectedRadio.RadioId);
            StatusMessage = $"Diagnostics failed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelDiagnostics))]
    private async Task CancelDiagnosticsAsync()
    {
        if (_client is null || SelectedRadio is null)
        {
            return;
        }

        // Cancellation failures are only logged, so the "Cancelling diagnostics..." text stays
        // whatever happens.
        StatusMessage = "Cancelling diagnostics...";

        try
        {
            await _client.CancelDiagnosticsAsync(SelectedRadio.RadioId);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to cancel diagnostics on radio {RadioId}", SelectedRadio.RadioId);
        }
    }

    private async Task SetAudioStreamingAsync(bool enable)
    {
        try
        {
            // Snapshot of the client; the call does nothing after disposal, without a connection
            // or without an audio channel.
            RadioSessionClient? client = _client;
            if (_disposed || client is null || !client.IsConnected || !client.HasAudioChannel)
            {
                return;
            }

            // A rejection is logged as a warning and exceptions as errors; neither is rethrown nor
            // shown in StatusMessage.
            RadioCommandResult result = await client.SetAudioStreamingAsync(enable);
            if (!result.Success)
            {
                _logger?.LogWarning("Audio streaming request ({Enabled}) was rejected: {Error}", enable, result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Audio streaming request failed.");
        }
    }

    private async Task StopRadioAudioListeningAsync(string reason)
    {
        try
        {
            // A failed stop is logged only at debug level with the given reason, which is used
            // nowhere else.
            await _listeningService.StopAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Listening shutdown failed ({Reason})", reason);
        }

        // The meter stop, binding refresh and status text run even if stopping the service threw,
        // so the UI always shows listening as stopped.
        StopLevelMeter();
        NotifyListeningStateChanged();
        StatusMessage = "Listening stopped.";
    }
}
