using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

/// <summary>
/// Members of <see cref="RadioControlViewModel"/> that its other part uses and no part held: the
/// command guards, the client and listening handlers, the level meter and notices, and the VFO and
/// frequency helpers.
/// </summary>
public sealed partial class RadioControlViewModel
{
    private bool CanToggleListening() => CanListenToSelectedRadio;

    private bool CanRequestOwnership() => IsConnected && !IsMaster;

    private bool CanSetFrequency() => CanOperateSelectedRadio && IsFrequencyTargetValid();

    private bool CanSendMode() => CanOperateSelectedRadio;

    private bool CanSetModeDirect() => CanOperateSelectedRadio;

    private bool CanSetVfoDirect() => CanOperateSelectedRadio;

    private bool CanSetBand() => CanOperateSelectedRadio;

    /// <summary>An active tune tone keys the radio, so it can be turned off while transmitting.</summary>
    private bool CanToggleTune() =>
        IsConnected && IsMaster && SupportsTuneTone && (IsTuneToneActive || SelectedRadio?.IsTransmitting == false);

    private bool CanEngageTuner() => CanOperateSelectedRadio && SupportsInternalTuner;

    /// <summary>PTT must stay releasable while the radio transmits.</summary>
    private bool CanTransmit() => IsConnected && IsMaster && SelectedRadio is not null;

    private bool CanCopyVfoAToB() => CanOperateSelectedRadio;

    private bool CanCopyVfoBToA() => CanOperateSelectedRadio;

    private bool CanEqualizeVfos() => CanOperateSelectedRadio && SupportsVfoEqualize;

    private bool CanSwapVfos() => CanOperateSelectedRadio;

    private bool CanToggleRxVfo() => CanOperateSelectedRadio && SupportsRxVfoSwitch;

    private bool CanPowerOff() => IsConnected && IsMaster && SelectedRadio is not null;

    private bool CanRunDiagnostics() => CanOperateSelectedRadio && !IsDiagnosticsRunning;

    private bool CanCancelDiagnostics() => IsConnected && IsDiagnosticsRunning;

    private static ObservableCollection<BandOption> CreateBandOptions(IEnumerable<string> names) =>
        new(names.Select(name => new BandOption(name, false)));

    private void OnUi(Action action)
    {
        if (_dispatcherQueue.HasThreadAccess)
            action();
        else
            _dispatcherQueue.TryEnqueue(() => action());
    }

    /// <summary>The saved password for the configured endpoint, else the general control password.</summary>
    private void ApplyConfiguredEndpoint() =>
        ControlPassword = _configuration.GetControlPassword(ServiceHost, ControlPort) ?? _configuration.ControlPassword ?? string.Empty;

    /// <summary>Meter readings are polled only when the hello asked for receive signal; says so once when it did not.</summary>
    private void EnforceRadioPollingGate()
    {
        if (_configuration.ReceiveSignal || _radioPollingGateLogged)
            return;
        _radioPollingGateLogged = true;
        _logger?.LogInformation("Receive signal is off in the configuration; radio meters are not polled.");
    }

    /// <summary>Takes the client's radio list and role, for a session made before the events were seen.</summary>
    private void RefreshSharedState()
    {
        if (_client is null)
            return;
        ApplyRadioStates(_client.Radios);
        IsMaster = _client.IsMaster;
    }

    /// <summary>Replaces the radio view models with the reported states, keeping the selection by radio id.</summary>
    private void ApplyRadioStates(IReadOnlyList<RadioState> states)
    {
        string? selectedId = SelectedRadio?.RadioId;
        Radios.Clear();
        foreach (RadioState state in states)
            Radios.Add(new RadioViewModel(state));
        SelectedRadio = Radios.FirstOrDefault(r => r.RadioId == selectedId) ?? Radios.FirstOrDefault();
        NotifyTxWarningChanged();
    }

    private void ApplyDisconnectedState(string message)
    {
        IsConnected = false;
        IsMaster = false;
        IsTuneToneActive = false;
        IsDiagnosticsRunning = false;
        Radios.Clear();
        SelectedRadio = null;
        NotifyTxWarningChanged();
        StatusMessage = message;
        if (_listeningService.IsRunning)
            _ = StopRadioAudioListeningAsync(message);
    }

    /// <summary>Follows the selected radio's own changes and refills its mode and VFO choices.</summary>
    partial void OnSelectedRadioChanged(RadioViewModel? value)
    {
        if (_observedRadio is not null)
            _observedRadio.PropertyChanged -= OnObservedRadioPropertyChanged;
        _observedRadio = value;
        if (value is not null)
            value.PropertyChanged += OnObservedRadioPropertyChanged;

        _availableModes.Clear();
        _availableVfos.Clear();
        if (value is null)
            return;
        foreach (string mode in value.SupportedModes)
            _availableModes.Add(new BandOption(mode, string.Equals(mode, value.VfoAMode, StringComparison.OrdinalIgnoreCase)));
        foreach (string vfo in value.AvailableVfosList)
            _availableVfos.Add(new BandOption(vfo, string.Equals(vfo, value.ActiveVfo, StringComparison.OrdinalIgnoreCase)));
        ScheduleAudioWarningEvaluation();
    }

    private void OnObservedRadioPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanOperateSelectedRadio));
        OnPropertyChanged(nameof(IsSelectedRadioTransmitting));
        OnPropertyChanged(nameof(DisplayedRadioPtt));
        OnPropertyChanged(nameof(DisplayedRadioSplit));
        OnPropertyChanged(nameof(CanListenToSelectedRadio));
        OnPropertyChanged(nameof(CanTuneVfoA));
        OnPropertyChanged(nameof(CanTuneVfoB));
        foreach (IRelayCommand command in new IRelayCommand[]
        {
            SetFrequencyCommand, SetModeCommand, SetVfoCommand, TogglePttCommand, ToggleListeningCommand, ToggleSplitCommand,
            VfoAtoBCommand, VfoBtoACommand, VfoEqualizeCommand, VfoSwapCommand, ToggleRxVfoCommand, RunDiagnosticsCommand,
            SetModeDirectCommand, SetVfoDirectCommand, SetBandCommand, PowerOffCommand, ToggleTuneToneCommand, EngageTunerCommand,
        })
            command.NotifyCanExecuteChanged();
        NotifyTxWarningChanged();
    }

    private void OnRadiosCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsWaitingForRadios));
        OnPropertyChanged(nameof(IsAnyRadioTransmitting));
    }

    private void OnConnectionChangedMessage(ConnectionChangedMessage message) => OnUi(() =>
    {
        if (!message.IsConnected && IsConnected)
            ApplyDisconnectedState("Disconnected");
    });

    private void OnStatusChanged(object? sender, bool connected) => OnUi(() =>
    {
        if (!connected)
        {
            ApplyDisconnectedState("Connection to LORVOLIAService lost.");
            return;
        }

        IsConnected = true;
        IsMaster = _client?.IsMaster == true;
        ScheduleAudioWarningEvaluation();
    });

    private void OnSessionChanged(object? sender, SessionStateEventArgs e) => OnUi(() => IsMaster = e.IsMaster);

    private void OnRadiosUpdated(object? sender, RadioListEventArgs e) => OnUi(() => ApplyRadioStates(e.Radios));

    /// <summary>A spot carries nothing this view reads, so it is only logged.</summary>
    private void OnSpotReceived(object? sender, SpotEventArgs e) => _logger?.LogTrace("Spot received");

    /// <summary>Ends the diagnostics run it reports and listening whose stream the group stopped.</summary>
    private void OnNotificationReceived(object? sender, ChangeEventArgs e) => OnUi(() =>
    {
        if (e.Name == ControlEvents.DiagnosticsCompleted && (e.RadioId is null || e.RadioId == SelectedRadio?.RadioId))
        {
            IsDiagnosticsRunning = false;
            StatusMessage = "Diagnostics finished.";
        }
        else if (e.Name == ControlEvents.AudioStreamStopped && _listeningService.IsRunning
            && (e.RadioId is null || e.RadioId == _listeningService.RadioId))
        {
            _ = StopRadioAudioListeningAsync(e.Name);
        }
    });

    private void OnClientErrorOccurred(object? sender, string message) => OnUi(() => StatusMessage = message);

    private void OnListeningStatusChanged(object? sender, EventArgs e) => OnUi(() =>
    {
        if (!_listeningService.IsRunning)
            StopLevelMeter();
        NotifyListeningStateChanged();
    });

    private void NotifyListeningStateChanged()
    {
        OnPropertyChanged(nameof(IsListeningToSelectedRadio));
        OnPropertyChanged(nameof(ListenButtonText));
        OnPropertyChanged(nameof(CanListenToSelectedRadio));
        ToggleListeningCommand.NotifyCanExecuteChanged();
    }

    private void StartLevelMeter()
    {
        _levelMeterRunning = true;
        _refreshTimer.Start();
    }

    private void StopLevelMeter()
    {
        _levelMeterRunning = false;
        _refreshTimer.Stop();
        AudioListenLevel = 0;
    }

    private void OnRefreshTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (_levelMeterRunning)
            AudioListenLevel = _listeningService.Level;
    }

    /// <summary>A missing saved output was replaced by the default: later starts go to the default at once.</summary>
    private void RememberDefaultOutputDevice()
    {
        _configuration.AudioOutputDeviceId = null;
        _configuration.AudioOutputDeviceName = null;
    }

    /// <summary>Names the keyed radio, or an active tune tone; empty when nothing transmits.</summary>
    private void NotifyTxWarningChanged()
    {
        TxWarningMessage = Radios.FirstOrDefault(r => r.IsTransmitting) is { } keyed
            ? $"{keyed.RadioName} is transmitting."
            : IsTuneToneActive ? "Tune tone is on." : string.Empty;
        OnPropertyChanged(nameof(IsAnyRadioTransmitting));
    }

    /// <summary>Shows the service's message when a command failed on an audio device.</summary>
    private void NotifyAudioDeviceErrorResult(RadioCommandResult result)
    {
        if (result.ErrorCode is ErrorCodes.AudioNotAvailable or ErrorCodes.AudioDeviceOpenFailed or ErrorCodes.AudioDeviceNotPresent)
            AudioDeviceWarningMessage = result.ErrorMessage ?? result.ErrorCode;
    }

    /// <summary>Warns, once per UI turn, when PTT would send the microphone but the radio takes no TX audio.</summary>
    private void ScheduleAudioWarningEvaluation()
    {
        if (_audioWarningEvaluationScheduled)
            return;
        _audioWarningEvaluationScheduled = true;
        _dispatcherQueue.TryEnqueue(() =>
        {
            _audioWarningEvaluationScheduled = false;
            AudioDeviceWarningMessage = _configuration.ShouldTransmitMicrophoneOnPtt() && SelectedRadio is { AudioTransmitAvailable: false } radio
                ? $"{radio.RadioName} takes no TX audio; PTT will not send the microphone."
                : string.Empty;
        });
    }

    private void StopConfiguredAudioForPttRelease() => _ = _audioInputService.StopSessionAsync();

    private static string FormatAudioSenderStartFailure(OpenResult result) => result switch
    {
        OpenResult.AccessDenied => "PTT engaged, but access to the audio input was denied.",
        OpenResult.DeviceBusy => "PTT engaged, but the audio input device is busy.",
        OpenResult.StreamRefused => "PTT engaged, but the service refused the TX audio stream.",
        _ => "PTT engaged, but TX audio could not start.",
    };

    /// <summary>The radio switches its RX VFO: it has two VFOs and no command limited to the active one.</summary>
    private bool CanSelectRxVfo() =>
        SelectedRadio is { } radio && radio.AvailableVfosList.Count > 1 && !radio.HasRestriction("ActiveVfoOnly");

    /// <summary>A radio limited to its active VFO tunes only that one.</summary>
    private bool CanTuneVfo(string? vfo) =>
        !string.IsNullOrEmpty(vfo) && CanOperateSelectedRadio
        && (!SelectedRadio!.HasRestriction("ActiveVfoOnly") || string.Equals(vfo, SelectedRadio.ActiveVfo, StringComparison.OrdinalIgnoreCase));

    /// <summary>The VFO the frequency command targets (the selector's, else the active one) can be tuned.</summary>
    private bool IsFrequencyTargetValid()
    {
        RadioViewModel? radio = SelectedRadio;
        return radio is null
            || !radio.HasRestriction("ActiveVfoOnly")
            || string.Equals(GetSelectedVfoIndex(), radio.ActiveVfo, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The VFO commands target: the selector's choice, else the radio's active VFO.</summary>
    private string? GetSelectedVfoIndex() => string.IsNullOrWhiteSpace(SelectedVfo) ? SelectedRadio?.ActiveVfo : SelectedVfo;

    /// <summary>
    /// Hz from typed text: one decimal separator means MHz ("14.074", "14,074"), several dots group
    /// the digits of Hz ("14.074.000", as displayed), plain digits are Hz. Null when not positive or
    /// above the selected radio's limit.
    /// </summary>
    private long? ParseFrequencyInput(string text)
    {
        string value = text.Replace(" ", string.Empty).Trim();
        long hz;
        if (value.Count(c => c == '.') > 1)
        {
            if (!long.TryParse(value.Replace(".", string.Empty), NumberStyles.None, CultureInfo.InvariantCulture, out hz))
                return null;
        }
        else if (value.Contains('.') || value.Contains(','))
        {
            if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal mhz)
                || mhz > long.MaxValue / 1_000_000)
                return null;
            hz = (long)Math.Round(mhz * 1_000_000m);
        }
        else if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out hz))
        {
            return null;
        }

        return hz > 0 && hz <= (SelectedRadio?.MaxTuneFrequencyHz ?? long.MaxValue) ? hz : null;
    }

    private static string FormatFrequency(long hz) => (hz / 1_000_000m).ToString("0.000###", CultureInfo.InvariantCulture) + " MHz";
}
