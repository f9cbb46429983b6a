using LORVOLIA.Core.Audio;

namespace LORVOLIA.Core.Services;

/// <summary>
/// A running audio level monitor: the device it watches, its audio source
/// and the token source that stops it.
/// </summary>
internal sealed record AudioLevelMonitorSession(
    string DeviceId,
    IAudioSource Source,
    CancellationTokenSource Cts);
