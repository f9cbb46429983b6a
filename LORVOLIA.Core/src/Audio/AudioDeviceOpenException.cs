namespace LORVOLIA.Core.Audio;

/// <summary>
/// Thrown when a device is present but cannot be opened right now — held by another process, the
/// shared-format probe rejected every candidate rate, or the open itself faulted. What callers do with
/// this (retry on a held device vs. disable on an unsupported one) is intent detail layered above this
/// call (spec §14.8 lease/ownership).
/// </summary>
public sealed class AudioDeviceOpenException : Exception
{
    /// <summary>
    /// The device that failed to open; with Failure it lets callers choose between retrying and
    /// disabling without parsing the message.
    /// </summary>
    public string DeviceId { get; }

    /// <summary>
    /// Sorts the failure so callers can tell a held device from an unsupported one; OperatorMessage
    /// is for display only.
    /// </summary>
    public AudioDeviceOpenFailure Failure { get; }

    /// <summary>
    /// A short, prompt-ready account of exactly what was asked for vs. what the device or Windows reported
    /// here (no Windows namespace/stack prefix) — so a surface that catches this and shows the raw message
    /// shows something actionable, not <c>&ldquo;HRESULT&rdquo;</c> or a stack frame.
    /// </summary>
    public string OperatorMessage { get; }

    public AudioDeviceOpenException(string deviceId, AudioDeviceOpenFailure failure, string operatorMessage, Exception? innerException)
        : base(operatorMessage, innerException)
    {
        DeviceId = deviceId;
        Failure = failure;
        OperatorMessage = operatorMessage;
    }
}
