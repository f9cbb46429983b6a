namespace LORVOLIA.Core.Audio;

/// <summary>
/// Thrown by <see cref="IWindowsAudioCaptureSource.OpenAsync"/> when the requested device is absent or
/// lost. Distinct from <see cref="AudioDeviceOpenException"/> (device present but held/unsupported/
/// failed) — presence is a separate, higher-priority condition (spec's liveness-before-all rule).
/// </summary>
public sealed class AudioDeviceNotPresentException : Exception
{
    public AudioDeviceNotPresentException(string deviceId, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        // Kept apart from the message so callers can match the missing device without parsing
        // text.
        this.DeviceId = deviceId;
    }

    public string DeviceId { get; }
}
