using LORVOLIA.Contracts.Configuration;

/// <summary>Members of <see cref="RadioSettingsViewModel"/> that its other part uses and no part held.</summary>
public sealed partial class RadioSettingsViewModel
{
    /// <summary>The first enabled, positive VFO offset of an enabled offset configuration.</summary>
    private VfoFrequencyOffsetConfiguration? ActiveOffset() =>
        FrequencyOffset is { Enabled: true } offsets ? offsets.Vfos.Values.FirstOrDefault(v => v.Enabled && v.OffsetHz > 0) : null;

    /// <summary>A one-line summary of the connection: the serial port and rate, or host and port.</summary>
    private void InitConnectionProperties() =>
        ConnectionSummary = ConnectionTypes.Normalize(Connection.Type) == ConnectionTypes.Serial
            ? $"{Connection.SerialPort} @ {Connection.BaudRate}"
            : $"{Connection.Host}:{Connection.Port}";

    /// <summary>The radio as configuration again: the fields the constructor reads.</summary>
    public RadioConfiguration ToConfiguration() => new()
    {
        Id = Id,
        Name = Name,
        Handbook = Handbook,
        Enabled = Enabled,
        ExposedAsTcp = ExposedAsTcp,
        ReceiveSignal = ReceiveSignal,
        AudioEnabled = AudioEnabled,
        AudioCaptureDeviceId = AudioCaptureDeviceId,
        AudioCaptureDeviceName = AudioCaptureDeviceName,
        AudioCaptureDeviceHardwareId = AudioCaptureDeviceHardwareId,
        AudioCaptureDeviceLocation = AudioCaptureDeviceLocation,
        AudioRenderDeviceId = AudioRenderDeviceId,
        AudioRenderDeviceName = AudioRenderDeviceName,
        AudioRenderDeviceHardwareId = AudioRenderDeviceHardwareId,
        AudioRenderDeviceLocation = AudioRenderDeviceLocation,
        Connection = Connection,
        FrequencyOffset = FrequencyOffset,
        Reconnect = Reconnect,
        Follow = FollowEnabled
            ? new FollowConfiguration { LeadingRadioId = LeadingRadioId, FrequencyBasis = FrequencyBasis, Bidirectional = Bidirectional }
            : null,
    };
}
