namespace LORVOLIA.Core.Audio;

/// <summary>
/// What <see cref="IWindowsAudioCaptureSource.ListDevicesAsync"/> reports per endpoint. This is the audio
/// half of the spec's "SHALL report physical COM port or audio endpoint presence" liveness check for an
/// audio-routed radio: <see cref="State"/> = <see cref="AudioDeviceState.Active"/> means the
/// endpoint exists and the default capture/render device (per <see cref="IsDefault"/>) resolves.
/// </summary>
public sealed record AudioDeviceDescriptor(
    string Id,
    AudioDeviceDirection Direction,
    string FriendlyName,
    string AdapterName,
    AudioDeviceState State,
    bool IsDefault,
    AudioFormat? MixFormat,
    string ContainerId,
    string? HardwareId = null,
    string? LocationId = null);
