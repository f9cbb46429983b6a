using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVOLIA.Core.Audio;

public enum AudioStreamStatus
{
    Available,
    NotConfigured,
    BackendUnavailable,
    DeviceOpenFailed,
    DeviceNotPresent,
    /// <summary>The device is held by another client at open time.</summary>
    AlreadyInUse,
    /// <summary>The device's rate conflicts with another active endpoint of the same direction.</summary>
    RateConflict,
    /// <summary>The stream opened, but not at the requested format.</summary>
    FormatMismatch,
    ShuttingDown
}

public enum AudioDeviceOpenFailure
{
    Unspecified,
    Busy,
    AccessDenied,
    FormatRefused,
    /// <summary>The device refused the node or the open faulted for another reason.</summary>
    Faulted
}

public enum AudioDeviceState
{
    Active,
    Disabled,
    NotPresent,
    Unplugged
}

/// <summary>
/// Interleaved 16-bit PCM; SampleCount counts frames (one sample per channel).
/// </summary>
public record AudioBuffer(AudioFormat Format, ReadOnlyMemory<byte> Data)
{
    public int SampleCount => Format.Channels <= 0 ? 0 : Data.Length / (2 * Format.Channels);
}

/// <summary>
/// Outcome of one endpoint-recovery attempt.
/// </summary>
public enum AudioEndpointRecoveryOutcome
{
    NotConfigured,
    SavedEndpointUsable,
    RefusedHardwareIdMismatch,
    ReplacedByLocationMatch,
    ReplacedByExplicitHardwareIdPreferOnly,
    RefusedDifferentLocation,
    Ambiguous,
    RefusedNoCandidate
}

public enum AudioDeviceDirection
{
    Capture,
    Render
}

public interface IAudioDeviceEnumerator
{
    Task<IReadOnlyList<AudioDeviceDescriptor>> EnumerateCaptureDevicesAsync(CancellationToken ct);
    Task<IReadOnlyList<AudioDeviceDescriptor>> EnumerateRenderDevicesAsync(CancellationToken ct);

    IAudioSource OpenSource(
        string deviceId,
        int? requestedSampleRateHz = null);

    IAudioSink OpenSink(
        string deviceId,
        int? requestedSampleRateHz = null);
}

public enum AudioSampleFormat
{
    Float32,
    Int16
}

public interface IAudioDrainable
{
    /// <summary>
    /// The returned TimeSpan reports how long the drain took, which is at most maxWait.
    /// </summary>
    Task<TimeSpan> DrainAsync(TimeSpan maxWait, CancellationToken ct);
}

public interface IAudioSessionSourceProvider
{
    int SessionCaptureSampleRateHz { get; }

    IAudioSource OpenSessionCaptureSource();
}

public interface IAudioSessionSinkProvider
{
    int SessionTransmitSampleRateHz { get; }

    IAudioSink OpenSessionTransmitSink();

    /// <summary>
    /// This switches transmit audio onto the session path; TransmitAudioStalled reports a stall
    /// together with a message.
    /// </summary>
    void EnableTransmitOverSession(bool enabled);

    event Action<string>? TransmitAudioStalled;
}

public interface IAudioSink : IAsyncDisposable
{
    AudioFormat Format { get; }
    event Action<Exception>? Faulted;
    Task StartAsync(CancellationToken ct);
    Task RenderAsync(AudioBuffer buffer, CancellationToken ct);
    Task StopAsync();
}

public interface IAudioSource : IAsyncDisposable
{
    AudioFormat Format { get; }
    event Action<AudioBuffer>? AudioCaptured;
    event Action<Exception>? Faulted;
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
}

public interface ISerialPortContainerResolver
{
    /// <summary>
    /// Returns null when the port cannot be matched to a hardware container.
    /// </summary>
    string? TryGetContainerId(string portName);
}
