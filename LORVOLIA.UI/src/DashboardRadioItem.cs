/*
 * Holds a converter that maps a connection status to a coloured brush, and a bindable view model
 * of one radio's settings and live state. The second constructor copies a RadioConfiguration into
 * observable properties, including the optional follow settings. Derived properties such as
 * IsFollower, FollowsCaption and StatusDisplayName take no storage of their own. They are
 * refreshed through NotifyPropertyChangedFor on the fields they read, or through the hand-written
 * FrequencyOffset setter.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// Matching ignores case because the value's text is lowered first. A null value becomes "unknown"
/// and gets the grey default. For example, "Connected" and "online" both give the green brush (16,
/// 124, 16).
/// </summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, string language) =>
        (value?.ToString()?.ToLower() ?? "unknown") switch
        {
            "connected" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 124, 16)),
            "online" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 124, 16)),
            "disabled" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 128, 128, 128)),
            "disconnected" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 196, 43, 28)),
            "reconnecting" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 185, 0)),
            _ => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 128, 128, 128))
        };
    public object ConvertBack(object? value, Type targetType, object? parameter, string language) =>
        throw new NotImplementedException();
}

public sealed partial class RadioSettingsViewModel : ObservableObject
{
    [ObservableProperty]
    private string id = string.Empty;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string handbook = string.Empty;

    [ObservableProperty]
    private bool enabled = true;

    [ObservableProperty]
    private bool exposedAsTcp = false;

    [ObservableProperty]
    private bool receiveSignal = false;

    [ObservableProperty]
    private bool audioEnabled = false;

    [ObservableProperty]
    private string? audioCaptureDeviceId;

    [ObservableProperty]
    private string? audioCaptureDeviceName;

    [ObservableProperty]
    private string? audioCaptureDeviceHardwareId;

    [ObservableProperty]
    private string? audioCaptureDeviceLocation;

    [ObservableProperty]
    private string? audioRenderDeviceId;

    [ObservableProperty]
    private string? audioRenderDeviceName;

    [ObservableProperty]
    private string? audioRenderDeviceHardwareId;

    [ObservableProperty]
    private string? audioRenderDeviceLocation;

    /// <summary>
    /// Changing this raises change notifications for IsFollower and FollowsCaption, since both read
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFollower))]
    [NotifyPropertyChangedFor(nameof(FollowsCaption))]
    private bool followEnabled = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFollower))]
    [NotifyPropertyChangedFor(nameof(FollowsCaption))]
    private string leadingRadioId = string.Empty;

    /// <summary>
    /// Holds Display unless the loaded follow settings supply a non-blank basis.
    /// </summary>
    [ObservableProperty]
    private string frequencyBasis = FrequencyBasisValues.Display;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FollowsCaption))]
    private bool bidirectional = false;

    /// <summary>
    /// Follow must be switched on and the leader id must be non-blank. FollowEnabled true with
    /// LeadingRadioId "  " still gives false.
    /// </summary>
    public bool IsFollower => FollowEnabled && !string.IsNullOrWhiteSpace(LeadingRadioId);

    /// <summary>
    /// Empty when not following. With LeadingRadioId "R2" and Bidirectional true it reads "Follows
    /// R2 (two-way lock on)"; otherwise "Follows R2".
    /// </summary>
    public string FollowsCaption =>
        !IsFollower ? string.Empty
        : Bidirectional ? "Follows " + LeadingRadioId + " (two-way lock on)" : "Follows " + LeadingRadioId;

    [ObservableProperty]
    private string connectionType = "TCP";

    [ObservableProperty]
    private string connectionSummary = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusDisplayName))]
    private RadioConnectionStatus connectionStatus = RadioConnectionStatus.Unknown;

    /// <summary>
    /// Only three statuses get fixed text; any other falls back to its enum name, so Unknown shows
    /// "Unknown".
    /// </summary>
    public string StatusDisplayName => ConnectionStatus switch
    {
        RadioConnectionStatus.Connected => "Connected",
        RadioConnectionStatus.Connecting => "Connecting",
        RadioConnectionStatus.Reconnecting => "Reconnecting",
        _ => ConnectionStatus.ToString()
    };

    [ObservableProperty]
    private DateTime? lastSeen;

    [ObservableProperty]
    private string? errorMessage;

    public ConnectionConfiguration Connection { get; set; } = new();
    public ReconnectConfiguration Reconnect { get; set; } = new();

    private FrequencyOffsetConfiguration? frequencyOffset;
    /// <summary>
    /// Written by hand rather than generated, so its setter raises notifications for the dependent
    /// names itself, on every assignment.
    /// </summary>
    public FrequencyOffsetConfiguration? FrequencyOffset
    {
        get => frequencyOffset;
        set
        {
            frequencyOffset = value;
            OnPropertyChanged(nameof(HasFrequencyOffset));
            OnPropertyChanged(nameof(FrequencyOffsetSummary));
            OnPropertyChanged("FrequencyOffsetSelfCheck");
        }
    }

    /// <summary>
    /// Reads through ActiveOffset rather than the backing field, the same way
    /// FrequencyOffsetSummary does.
    /// </summary>
    public bool HasFrequencyOffset => ActiveOffset() != null;

    public string FrequencyOffsetSummary
    {
        get
        {
            var f = ActiveOffset();
            if (f == null) return string.Empty;
            // A non-blank label takes priority over the numeric formatting.
            if (!string.IsNullOrWhiteSpace(f.Label)) return f.Label;
            var hz = f.OffsetHz;
            // Picks the largest unit whose threshold the offset reaches. For example, 2_000_000
            // gives "+2 MHz" and 500 gives "+500 Hz".
            if (hz >= 1_000_000_000) return $"+{hz / 1_000_000_000} GHz";
            if (hz >= 1_000_000) return $"+{hz / 1_000_000} MHz";
            if (hz >= 1_000) return $"+{hz / 1_000} kHz";
            return $"+{hz} Hz";
        }
    }

    /// <summary>
    /// Leaves every field at its declared default: enabled, TCP connection type and Unknown status.
    /// </summary>
    public RadioSettingsViewModel()
    {
    }

    public RadioSettingsViewModel(RadioConfiguration config)
    {
        Id = config.Id;
        Name = config.Name;
        Handbook = config.Handbook;
        Enabled = config.Enabled;
        ExposedAsTcp = config.ExposedAsTcp;
        ReceiveSignal = config.ReceiveSignal;
        AudioEnabled = config.AudioEnabled;
        AudioCaptureDeviceId = config.AudioCaptureDeviceId;
        AudioCaptureDeviceName = config.AudioCaptureDeviceName;
        AudioCaptureDeviceHardwareId = config.AudioCaptureDeviceHardwareId;
        AudioCaptureDeviceLocation = config.AudioCaptureDeviceLocation;
        AudioRenderDeviceId = config.AudioRenderDeviceId;
        AudioRenderDeviceName = config.AudioRenderDeviceName;
        AudioRenderDeviceHardwareId = config.AudioRenderDeviceHardwareId;
        AudioRenderDeviceLocation = config.AudioRenderDeviceLocation;
        Connection = config.Connection;
        // Set through the property, not the field, so the dependent offset notifications fire
        // during loading.
        FrequencyOffset = config.FrequencyOffset;
        Reconnect = config.Reconnect;
        // Connection type is taken from the connection settings, not stored separately in the
        // configuration.
        ConnectionType = config.Connection.Type;

        // When Follow is null, the follow fields keep their defaults: off, no leader, Display
        // basis and one-way.
        if (config.Follow is { } follow)
        {
            FollowEnabled = true;
            LeadingRadioId = follow.LeadingRadioId;
            // A blank basis in the loaded settings falls back to Display.
            FrequencyBasis = string.IsNullOrWhiteSpace(follow.FrequencyBasis)
                ? FrequencyBasisValues.Display
                : follow.FrequencyBasis;
            Bidirectional = follow.Bidirectional;
        }

        // Called last, once every setting above has been copied.
        InitConnectionProperties();
    }
}
