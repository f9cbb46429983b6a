/*
 * Turns one RadioState snapshot into bindable properties for a single radio's display. The
 * constructor copies identity, VFO, RIT/XIT, offset and metering values into fields, which
 * CommunityToolkit's [ObservableProperty] turns into change-notifying properties. Read-only
 * computed properties derive display strings, 0–1 bar values and badge flags from those fields.
 * Each NotifyPropertyChangedFor attribute names the derived properties to re-announce when its
 * field is set, so a new derived property must be added to the lists of every field it reads. VFO
 * flags compare against the first two AvailableVfosList entries, and meter readouts prefer dBm,
 * then a normalized 0–1 meter, then raw values.
 */
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Contracts.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// View model for displaying radio state
/// </summary>
public sealed partial class RadioViewModel : ObservableObject
{
    /// <summary>
    /// Initialize from RadioState
    /// </summary>
    public RadioViewModel(RadioState state)
    {
        RadioId = state.RadioId;
        GroupId = state.GroupId;
        RadioName = state.RadioName;
        HandbookId = state.HandbookId;
        Manufacturer = state.Manufacturer;
        Model = state.Model;
        // A zero or negative resolution from the state is stored as 1, so a value of 0 or -5
        // becomes 1 and later step arithmetic never sees a non-positive step.
        FrequencyResolution = state.FrequencyResolution > 0 ? state.FrequencyResolution : 1;
        // FrequencyOffsetsByVfo is filled before FrequencyOffset because FrequencyOffset is
        // derived from that dictionary; setting FrequencyOffset also re-announces
        // MaxTuneFrequencyHz, HasFrequencyOffset and FrequencyOffsetSummary.
        FrequencyOffsetsByVfo = CloneFrequencyOffsets(state);
        FrequencyOffset = CloneFrequencyOffset(FrequencyOffsetsByVfo);
        ConnectionStatus = state.ConnectionStatus;
        ActiveVfo = state.ActiveVfo;
        TxVfo = state.TxVfo;
        // A null or empty receive list becomes a one-item list holding the active VFO, so
        // IsDualWatch is false and only that VFO reads as receiving.
        RxVfos = state.RxVfos != null && state.RxVfos.Count > 0 ? state.RxVfos : new List<string> { state.ActiveVfo };
        Split = state.Split;
        Ptt = state.Ptt;
        BridgeControlledBy = state.BridgeControlledBy;
        AudioCaptureAvailable = state.AudioCaptureAvailable;
        AudioTransmitAvailable = state.AudioTransmitAvailable;
        SupportedModes = state.SupportedModes;
        AvailableVfosList = state.AvailableVfos;
        SignalVfo = state.SignalVfo;
        RxVfoSets = state.RxVfoSets;
        AvailableCommands = state.AvailableCommands;
        // The scopes are copied into a new dictionary with a case-insensitive comparer, so "vfoa"
        // and "VFOA" find the same entry and later edits to the state's dictionary do not show up
        // here.
        CommandVfoScopes = new Dictionary<string, string>(state.CommandVfoScopes, StringComparer.OrdinalIgnoreCase);
        FrequencyGroups = state.FrequencyGroups;

        // Update VFO data
        var firstVfoName = state.AvailableVfos.Count > 0 ? state.AvailableVfos[0] : "VFOA";
        // These names follow the same fallback rules as FirstVfoName and SecondVfoName, so the
        // copied A/B values match the flags. With a single available VFO, both the A and the B
        // fields read that one VFO.
        var secondVfoName = state.AvailableVfos.Count > 1 ? state.AvailableVfos[1] : firstVfoName;

        // If a name has no entry in state.Vfos, the matching fields keep their defaults of 0, null
        // and an empty display string.
        if (state.Vfos.TryGetValue(firstVfoName, out var vfoA))
        {
            VfoAFrequency = vfoA.Frequency;
            VfoAMode = vfoA.Mode;
            VfoAFilterWidth = vfoA.FilterWidth;
            VfoAFrequencyDisplay = FormatFrequency(vfoA.Frequency);
        }
        if (state.Vfos.TryGetValue(secondVfoName, out var vfoB))
        {
            VfoBFrequency = vfoB.Frequency;
            VfoBMode = vfoB.Mode;
            VfoBFilterWidth = vfoB.FilterWidth;
            VfoBFrequencyDisplay = FormatFrequency(vfoB.Frequency);
        }

        // Update RIT and XIT
        RitEnabled = state.Rit.Enabled;
        RitOffset = state.Rit.Offset;
        XitEnabled = state.Xit.Enabled;
        XitOffset = state.Xit.Offset;

        // Update metering
        SignalReadoutDisabled = state.Metering.ReducedBandwidth == true;
        // The flag on the line above is true only when ReducedBandwidth is exactly true, so null
        // leaves readouts enabled. Raw meter values are still copied when readouts are disabled;
        // SMeterDisplay and SMeterSubDisplay then show the hint text instead.
        SMeter = state.Metering.SMeter;
        SignalDbm = state.Metering.SignalDbm;
        SignalDbmSub = state.Metering.SignalDbmSub;
        SMeterMeter = state.Metering.SMeterMeter;
        SMeterSub = state.Metering.SMeterSub;
        SMeterMeterSub = state.Metering.SMeterMeterSub;
        Swr = state.Metering.Swr;
        SwrMeter = state.Metering.SwrMeter;
        Power = state.Metering.Power;
        PowerWatts = state.Metering.PowerWatts;
        PowerMeter = state.Metering.PowerMeter;
        // Rated power comes from the state itself, not from Metering, and scales
        // PowerSettingDisplay and PowerOutBarValue.
        RatedPowerWatts = state.RatedPowerWatts;
        Alc = state.Metering.Alc;
    }
    
    [ObservableProperty]
    private string _radioId = string.Empty;
    
    /// <summary>
    /// Backend group id this radio state belongs to (e.g. "flrig.ic7300", "hamlib.flex6600", "catapult").
    /// </summary>
    [ObservableProperty]
    private string _groupId = string.Empty;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _radioName = string.Empty;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelDisplay))]
    private string _handbookId = string.Empty;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelDisplay))]
    private string _manufacturer = string.Empty;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelDisplay))]
    private string _model = string.Empty;

    /// <summary>
    /// Falls back to RadioId when RadioName is null, empty or only whitespace.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RadioName))
            {
                return RadioId;
            }

            return RadioName;
        }
    }

    /// <summary>
    /// Joins manufacturer and model and trims the result, so Manufacturer "Icom" with an empty
    /// Model gives "Icom". When both are blank, HandbookId is shown instead.
    /// </summary>
    public string ModelDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Manufacturer) && string.IsNullOrWhiteSpace(Model))
            {
                return HandbookId;
            }

            return $"{Manufacturer} {Model}".Trim();
        }
    }
    
    /// <summary>
    /// Only Connected counts as connected; every other status makes IsRadioDisconnected true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRadioConnected))]
    [NotifyPropertyChangedFor(nameof(IsRadioDisconnected))]
    private RadioConnectionStatus _connectionStatus = RadioConnectionStatus.Disconnected;
    
    /// <summary>
    /// True if radio is connected, false if disconnected
    /// </summary>
    public bool IsRadioConnected => ConnectionStatus == RadioConnectionStatus.Connected;
    
    /// <summary>
    /// True if radio is disconnected
    /// </summary>
    public bool IsRadioDisconnected => !IsRadioConnected;
    
    [ObservableProperty]
    private int _frequencyResolution = 1;
    
    /// <summary>
    /// Compatibility copy of the active VFO's configured next-tune offset.
    /// New code should prefer VFO-specific configurations from FrequencyOffsetsByVfo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxTuneFrequencyHz))]
    [NotifyPropertyChangedFor(nameof(HasFrequencyOffset))]
    [NotifyPropertyChangedFor(nameof(FrequencyOffsetSummary))]
    private VfoFrequencyOffsetConfiguration? _frequencyOffset;

    /// <summary>
    /// Configured next-tune offsets keyed by VFO name (VFOA, VFOB, MAIN, SUB, ...).
    /// </summary>
    public Dictionary<string, VfoFrequencyOffsetConfiguration> FrequencyOffsetsByVfo { get; private set; } = 
        new Dictionary<string, VfoFrequencyOffsetConfiguration>(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Maximum typed frequency for this radio's backend.
    /// Base frequency is 2 GHz; a valid enabled offset increments the range by its expanded Hz value.
    /// </summary>
    public long MaxTuneFrequencyHz
    {
        get
        {
            // The offset is read once into a local, so the null and enabled checks all apply to
            // the same object.
            var offset = FrequencyOffset;

            // This is the same rule as HasFrequencyOffset: a missing, disabled or non-positive
            // offset leaves the limit at 2,000,000,000 Hz.
            if (offset == null || !offset.Enabled || offset.OffsetHz <= 0)
            {
                return 2_000_000_000L;
            }

            // The sum is computed in a checked context so a huge offset saturates at long.MaxValue
            // instead of wrapping to a negative limit. An offset of 10,000,000,000 gives
            // 12,000,000,000.
            try
            {
                return checked(2_000_000_000L + FrequencyOffset!.OffsetHz);
            }
            catch (OverflowException)
            {
                return long.MaxValue;
            }
        }
    }
    
    /// <summary>
    /// Whether this radio has the next-tune offset feature enabled and configured.
    /// </summary>
    public bool HasFrequencyOffset
    {
        get
        {
            var offset = FrequencyOffset;
            return offset != null && offset.Enabled && offset.OffsetHz > 0;
        }
    }
    
    /// <summary>
    /// Human-readable summary of the configured next-tune offset.
    /// Prefers the user label; otherwise formats the parsed value in the largest whole unit.
    /// </summary>
    public string FrequencyOffsetSummary
    {
        get
        {
            if (!HasFrequencyOffset)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(FrequencyOffset!.Label))
            {
                return FrequencyOffset.Label!;
            }

            var hz = FrequencyOffset.OffsetHz;

            // Picks the largest unit that divides the offset exactly. 2,000,000,000 gives "Up/Dn 2
            // GHz". 1,500,000,000 is not a whole GHz count, so it becomes "Up/Dn 1500 MHz". 12,500
            // leaves a remainder of 500 against kHz and becomes "Up/Dn 12500 Hz".
            if (hz >= 1_000_000_000L && hz % 1_000_000_000L == 0)
            {
                return $"Up/Dn {hz / 1_000_000_000L} GHz";
            }

            if (hz >= 1_000_000L && hz % 1_000_000L == 0)
            {
                return $"Up/Dn {hz / 1_000_000L} MHz";
            }

            if (hz >= 1_000L && hz % 1_000L == 0)
            {
                return $"Up/Dn {hz / 1_000L} kHz";
            }

            return $"Up/Dn {hz} Hz";
        }
    }
    
    /// <summary>
    /// IsVfoAActive and IsVfoBActive compare this with ==, which is case-sensitive, while the TX
    /// flags compare TxVfo without regard to case.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVfoAActive))]
    [NotifyPropertyChangedFor(nameof(IsVfoBActive))]
    [NotifyPropertyChangedFor(nameof(IsVfoATx))]
    [NotifyPropertyChangedFor(nameof(IsVfoBTx))]
    [NotifyPropertyChangedFor(nameof(ShowVfoARxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBRxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoATxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBTxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoASignal))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSignal))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private string _activeVfo = "VFOA";
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVfoATx))]
    [NotifyPropertyChangedFor(nameof(IsVfoBTx))]
    [NotifyPropertyChangedFor(nameof(ShowVfoARxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBRxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoATxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBTxBadge))]
    [NotifyPropertyChangedFor(nameof(IsVfoATransmitting))]
    [NotifyPropertyChangedFor(nameof(IsVfoBTransmitting))]
    private string _txVfo = "VFOA";
    
    /// <summary>
    /// The generated setter raises notifications only when a new list is assigned; adding to or
    /// removing from the existing list updates none of the RX flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVfoARx))]
    [NotifyPropertyChangedFor(nameof(IsVfoBRx))]
    [NotifyPropertyChangedFor(nameof(IsDualWatch))]
    [NotifyPropertyChangedFor(nameof(ShowVfoARxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBRxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private List<string> _rxVfos = new() { "VFOA" };
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVfoATx))]
    [NotifyPropertyChangedFor(nameof(IsVfoBTx))]
    [NotifyPropertyChangedFor(nameof(ShowVfoARxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBRxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoATxBadge))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBTxBadge))]
    private bool _split;
    
    /// <summary>
    /// While PTT is set, all three signal indicators read false and the transmitting flags follow
    /// TxVfo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransmitting))]
    [NotifyPropertyChangedFor(nameof(IsVfoATransmitting))]
    [NotifyPropertyChangedFor(nameof(IsVfoBTransmitting))]
    [NotifyPropertyChangedFor(nameof(ShowVfoASignal))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSignal))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private bool _ptt;

    /// <summary>
    /// Stable name of the bridge that currently holds write authority over this radio.
    /// Null/empty when no bridge is controlling (common case).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BridgeControlled))]
    [NotifyPropertyChangedFor(nameof(BridgeBadgeText))]
    private string? _bridgeControlledBy;
    
    /// <summary>
    /// True if radio audio capture is available
    /// </summary>
    [ObservableProperty]
    private bool _audioCaptureAvailable;
    
    /// <summary>
    /// True if radio audio transmit is available
    /// </summary>
    [ObservableProperty]
    private bool _audioTransmitAvailable;
    
    /// <summary>
    /// True if a bridge currently controls this radio. Used to render the
    /// "Bridge: ON" badge next to the group label.
    /// </summary>
    public bool BridgeControlled => !string.IsNullOrEmpty(BridgeControlledBy);

    /// <summary>
    /// Uppercased bridge name, formatted for the badge label (e.g. "AETHERSDR").
    /// </summary>
    public string BridgeBadgeText => BridgeControlledBy?.ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// AvailableVfosList is a plain auto-property, so replacing it raises no change notifications
    /// for these names or for the flags built on them.
    /// </summary>
    public string FirstVfoName => AvailableVfosList.Count > 0 ? AvailableVfosList[0] : "VFOA";

    public string SecondVfoName => AvailableVfosList.Count > 1 ? AvailableVfosList[1] : FirstVfoName;

    public string FirstVfoLabel => "VFO " + FirstVfoName;

    public string SecondVfoLabel => "VFO " + SecondVfoName;

    /// <summary>
    /// Both active flags can be true at once when only one VFO is available, because SecondVfoName
    /// then equals FirstVfoName.
    /// </summary>
    public bool IsVfoAActive => ActiveVfo == FirstVfoName;

    public bool IsVfoBActive => ActiveVfo == SecondVfoName;

    /// <summary>
    /// List.Contains uses the default string comparison, so the RX check is case-sensitive.
    /// </summary>
    public bool IsVfoARx => RxVfos.Contains(FirstVfoName);

    public bool IsVfoBRx => RxVfos.Contains(SecondVfoName);

    /// <summary>
    /// A list such as ["MAIN", "SUB"] counts as dual watch; a single entry does not.
    /// </summary>
    public bool IsDualWatch => RxVfos.Count > 1;

    /// <summary>
    /// The comparison ignores case, so a TxVfo of "vfoa" still marks the first VFO as transmitting.
    /// </summary>
    public bool IsVfoATx => string.Equals(TxVfo, FirstVfoName, StringComparison.OrdinalIgnoreCase);

    public bool IsVfoBTx => string.Equals(TxVfo, SecondVfoName, StringComparison.OrdinalIgnoreCase);

    public bool ShowVfoARxBadge => IsVfoARx;

    public bool ShowVfoBRxBadge => IsVfoBRx;

    public bool ShowVfoATxBadge => IsVfoATx;

    public bool ShowVfoBTxBadge => IsVfoBTx;

    public bool IsTransmitting => Ptt;

    /// <summary>
    /// True only while PTT is keyed and the first VFO is the TX VFO; when both names are the same,
    /// both transmitting flags are true together.
    /// </summary>
    public bool IsVfoATransmitting => Ptt && IsVfoATx;

    public bool IsVfoBTransmitting => Ptt && IsVfoBTx;

    /// <summary>
    /// Hidden whenever PTT is set, whatever ShouldShowSignal returns.
    /// </summary>
    public bool ShowVfoASignal => !Ptt && ShouldShowSignal(FirstVfoName, IsVfoAActive);

    public bool ShowVfoBSignal => !Ptt && ShouldShowSignal(SecondVfoName, IsVfoBActive);

    /// <summary>
    /// The sub meter for the second VFO appears only when there is sub data, that VFO is receiving,
    /// and its main signal indicator is not already shown, so at most one of the two appears at a
    /// time.
    /// </summary>
    public bool ShowVfoBSubSignal => !Ptt && HasSMeterSub && IsVfoBRx && !ShowVfoBSignal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowVfoASignal))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSignal))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private string? _signalVfo;
    
    /// <summary>
    /// A plain settable property; assigning it raises no change notification.
    /// </summary>
    public List<List<string>>? RxVfoSets { get; set; }

    [ObservableProperty]
    private long _vfoAFrequency;
    
    [ObservableProperty]
    private string? _vfoAMode;
    
    [ObservableProperty]
    private string _vfoAFrequencyDisplay = string.Empty;
    
    [ObservableProperty]
    private int _vfoAFilterWidth;
    
    [ObservableProperty]
    private long _vfoBFrequency;
    
    [ObservableProperty]
    private string? _vfoBMode;
    
    [ObservableProperty]
    private string _vfoBFrequencyDisplay = string.Empty;
    
    [ObservableProperty]
    private int _vfoBFilterWidth;
    
    [ObservableProperty]
    private bool _ritEnabled;
    
    [ObservableProperty]
    private int _ritOffset;
    
    [ObservableProperty]
    private bool _xitEnabled;
    
    [ObservableProperty]
    private int _xitOffset;

    /// <summary>
    /// Returned in place of the S-meter text by both display getters when readouts are disabled.
    /// </summary>
    public string SignalReadoutDisabledHint => "Read API is off for this radio. Turn it on to display live SWR, power, ALC, and S-meter readings.";

    public bool SignalReadoutEnabled => !SignalReadoutDisabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignalReadoutEnabled))]
    [NotifyPropertyChangedFor(nameof(SMeterDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterBarScale))]
    [NotifyPropertyChangedFor(nameof(SMeterSubDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterSubBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterSub))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private bool _signalReadoutDisabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SMeterDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterBarScale))]
    private int _sMeter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SMeterDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterBarScale))]
    private float? _signalDbm;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SMeterDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterBarScale))]
    private float? _sMeterMeter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SMeterSubDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterSubBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterSub))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private int? _sMeterSub;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SMeterSubDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterSubBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterSub))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private float? _sMeterMeterSub;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SMeterSubDisplay))]
    [NotifyPropertyChangedFor(nameof(SMeterSubBarValue))]
    [NotifyPropertyChangedFor(nameof(HasSMeterSub))]
    [NotifyPropertyChangedFor(nameof(ShowVfoBSubSignal))]
    private float? _signalDbmSub;

    /// <summary>
    /// True when readouts are enabled and any one of the three sub readings has a value.
    /// </summary>
    public bool HasSMeterSub => !SignalReadoutDisabled && (SignalDbmSub.HasValue || SMeterMeterSub.HasValue || SMeterSub.HasValue);

    /// <summary>
    /// Tries sources in a fixed order: dBm as an S-unit plus signed dBm (for example -73.4 becomes
    /// "-73dBm"), then the normalized meter as a percentage (0.42 becomes "42"), then the raw
    /// integer, and otherwise a dash.
    /// </summary>
    public string SMeterSubDisplay
    {
        get
        {
            if (SignalReadoutDisabled) return SignalReadoutDisabledHint;

            if (SignalDbmSub.HasValue)
                return $"{SignalStrengthFormatter.ToSUnit(SignalDbmSub.Value)} ({SignalDbmSub.Value:+0;-0}dBm)";
            if (SMeterMeterSub.HasValue)
                return $"{SMeterMeterSub.Value * 100f:F0}";
            if (SMeterSub.HasValue)
                return SMeterSub.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "—";
        }
    }

    /// <summary>
    /// Uses the same source order as the display but returns 0 when no sub reading exists; this
    /// getter does not check SignalReadoutDisabled.
    /// </summary>
    public double SMeterSubBarValue
    {
        get
        {
            if (SignalDbmSub.HasValue)
                return Clamp01(SignalStrengthFormatter.ToNormalized(SignalDbmSub.Value));
            if (SMeterMeterSub.HasValue)
                return Math.Clamp(SMeterMeterSub.Value, 0.0, 1.0);
            return 0.0;
        }
    }

    /// <summary>
    /// Unlike the sub display, this never shows a dash: SMeter is a non-nullable int, so it is the
    /// final fallback.
    /// </summary>
    public string SMeterDisplay
    {
        get
        {
            if (SignalReadoutDisabled) return SignalReadoutDisabledHint;

            if (SignalDbm.HasValue)
                return $"{SignalStrengthFormatter.ToSUnit(SignalDbm.Value)} ({SignalDbm.Value:+0;-0}dBm)";
            if (SMeterMeter.HasValue)
                return $"{SMeterMeter.Value * 100f:F0}";
            return SMeter.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A raw SMeter reading gives a bar scale only for S0 through S9; a value of 12 or -1 does not.
    /// </summary>
    public bool HasSMeterBarScale
        => !SignalReadoutDisabled && (SignalDbm.HasValue || SMeterMeter.HasValue || (SMeter >= 0 && SMeter <= 9));

    public double SMeterBarValue
    {
        get
        {
            if (SignalDbm.HasValue)
                return Clamp01(SignalStrengthFormatter.ToNormalized(SignalDbm.Value));
            if (SMeterMeter.HasValue)
                return Math.Clamp(SMeterMeter.Value, 0.0, 1.0);
            // The raw S-unit maps linearly onto the bar: S5 gives 5/9 ≈ 0.556, and values outside
            // 0–9 are clamped to 0 or 1.
            return Math.Clamp(SMeter / 9.0, 0.0, 1.0);
        }
    }
    
    /// <summary>
    /// Only this ratio field drives HasSwrRatio; the normalized SwrMeter does not.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwrDisplay))]
    [NotifyPropertyChangedFor(nameof(SwrBarValue))]
    [NotifyPropertyChangedFor(nameof(SwrIndicatorOpacity))]
    [NotifyPropertyChangedFor(nameof(HasSwrRatio))]
    private float? _swr;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwrDisplay))]
    [NotifyPropertyChangedFor(nameof(SwrBarValue))]
    [NotifyPropertyChangedFor(nameof(SwrIndicatorOpacity))]
    private float? _swrMeter;
    
    public string SwrDisplay
    {
        get
        {
            if (Swr.HasValue)
            {
                // Shown with two decimals using the invariant culture, so 1.5 becomes "1.50"
                // regardless of the UI locale.
                return Swr.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            }

            if (SwrMeter.HasValue)
            {
                return $"{SwrMeter.Value * 100f:F0}";
            }

            return "—";
        }
    }
    
    public double SwrBarValue
    {
        get
        {
            if (Swr.HasValue)
            {
                // SWR 1.0 = perfect (0%), SWR 3.0 = bad (100%)
                var swr = Swr.Value;
                // The ratio is mapped linearly from 1.0 to 3.0: SWR 2.0 gives 0.5, and 3.5 is
                // clamped to 1.
                return Math.Clamp((swr - 1.0f) / 2.0f, 0f, 1f);
            }

            if (SwrMeter.HasValue)
            {
                return Math.Clamp(SwrMeter.Value, 0f, 1f);
            }

            return 0.0;
        }
    }

    /// <summary>
    /// The indicator is dimmed to 0.45 opacity when neither an SWR ratio nor a meter value is
    /// present.
    /// </summary>
    public double SwrIndicatorOpacity => Swr.HasValue || SwrMeter.HasValue ? 1 : 0.45;

    public bool HasSwrRatio => Swr.HasValue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerSettingDisplay))]
    private int _power;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerSettingDisplay))]
    [NotifyPropertyChangedFor(nameof(PowerOutDisplay))]
    [NotifyPropertyChangedFor(nameof(PowerOutBarValue))]
    [NotifyPropertyChangedFor(nameof(HasPowerOutBarScale))]
    private int? _ratedPowerWatts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerOutDisplay))]
    [NotifyPropertyChangedFor(nameof(PowerOutBarValue))]
    [NotifyPropertyChangedFor(nameof(HasPowerOutBarScale))]
    [NotifyPropertyChangedFor(nameof(PowerOutIndicatorOpacity))]
    private float? _powerWatts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerOutDisplay))]
    [NotifyPropertyChangedFor(nameof(PowerOutBarValue))]
    [NotifyPropertyChangedFor(nameof(HasPowerOutBarScale))]
    [NotifyPropertyChangedFor(nameof(PowerOutIndicatorOpacity))]
    private float? _powerMeter;

    /// <summary>
    /// Power is treated as a percentage of rated power and uses integer division. Power 50 with 100
    /// W rated gives "Pwr 50 (50W)"; Power 33 with 10 W rated gives 330 / 100 = 3, shown as "(3W)".
    /// </summary>
    public string PowerSettingDisplay => RatedPowerWatts is > 0
        ? $"Pwr {Power} ({Power * RatedPowerWatts.Value / 100}W)"
        : $"Pwr {Power}";

    public string PowerOutDisplay
    {
        get
        {
            // Watts are shown with one decimal, so 5 becomes "5.0W". Otherwise the normalized
            // meter is shown as a percentage, and a dash appears when neither value exists.
            if (PowerWatts.HasValue)
                return $"{PowerWatts.Value:F1}W";
            if (PowerMeter.HasValue)
                return $"{PowerMeter.Value * 100f:F0}";
            return "—";
        }
    }

    public double PowerOutBarValue
    {
        get
        {
            // Measured watts are scaled against rated power only when the rating is positive: 50 W
            // of 100 W gives 0.5. Without a rating, the normalized meter is used.
            if (PowerWatts.HasValue && RatedPowerWatts is > 0)
                return Math.Clamp(PowerWatts.Value / RatedPowerWatts.Value, 0f, 1f);
            if (PowerMeter.HasValue)
                return Math.Clamp(PowerMeter.Value, 0f, 1f);
            return 0.0;
        }
    }

    /// <summary>
    /// Mirrors the branches of PowerOutBarValue, so a bar scale exists exactly when the bar has a
    /// real source.
    /// </summary>
    public bool HasPowerOutBarScale => PowerMeter.HasValue || (PowerWatts.HasValue && RatedPowerWatts is > 0);

    /// <summary>
    /// Dimmed to 0.45 when no output power reading of either kind is present.
    /// </summary>
    public double PowerOutIndicatorOpacity => PowerWatts.HasValue || PowerMeter.HasValue ? 1 : 0.45;

    [ObservableProperty]
    private int _alc;
    
    /// <summary>
    /// List of supported frequency step modes (CH and HZ) from handbook
    /// </summary>
    public IReadOnlyList<string> SupportedModes { get; private set; } = new List<string>();
    
    /// <summary>
    /// Available VFOs for this radio
    /// </summary>
    public List<string> AvailableVfosList { get; private set; } = new();

    /// <summary>
    /// Frequency group labels for this radio's handbook (e.g. "ALL BANDS", "HF", "VHF", "UHF").
    /// </summary>
    public IReadOnlyList<string> FrequencyGroups { get; private set; } = new List<string> { "ALL BANDS", "HF", "VHF", "UHF" };
    
    [ObservableProperty]
    private IReadOnlyList<string> _availableCommands = new List<string>();

    /// <summary>
    /// Replaced in the constructor by a case-insensitive copy of the state's scopes, so lookups
    /// ignore the case of command names.
    /// </summary>
    public Dictionary<string, string> CommandVfoScopes { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

}
