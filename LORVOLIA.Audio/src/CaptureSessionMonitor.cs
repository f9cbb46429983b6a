using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio;

/// <summary>
/// Shared capture-leg health monitor (ring-buffer overflow throttling) extracted across the
/// input adapters so their semantics stay in lockstep.
/// </summary>
public sealed class CaptureSessionMonitor
{
    /// <summary>Throttle interval applied to the overflow warning.</summary>
    public static readonly TimeSpan WarningInterval = TimeSpan.FromSeconds(5);

    private readonly ThrottledWarning _overflowWarning;

    /// <param name="timeProvider">Injectable clock for the overflow throttle; defaults to <see cref="TimeProvider.System"/>.</param>
    public CaptureSessionMonitor(TimeProvider? timeProvider = null)
    {
        _overflowWarning = new ThrottledWarning(WarningInterval, timeProvider);
    }

    /// <summary>
    /// Logs a throttled warning for a ring-buffer overflow, dropping samples rather than blocking
    /// the real-time callback.
    /// </summary>
    /// <param name="logger">Sink for the warning, throttled to one per <see cref="WarningInterval"/>.</param>
    /// <param name="deviceId">Device identifier stamped into the warning.</param>
    public void WarnOverflow(ILogger logger, string deviceId)
    {
        // TryAcquire and the logger both sit inside the guard, so neither can throw into the
        // callback thread.
        try
        {
            // The throttle is per monitor instance, so each capture session keeps its own 5 s
            // window.
            if (_overflowWarning.TryAcquire())
            {
                logger.LogWarning(
                    "Audio capture ring buffer full for device '{DeviceId}'; dropping samples (backpressure per design 8.5).",
                    deviceId);
            }
        }
        catch
        {
            // A logging failure must never propagate out of a real-time callback.
        }
    }
}
