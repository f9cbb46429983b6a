using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio;

/// <summary>
/// Single-shot measured device-rate probe shared by the input/output adapters. Counts frames
/// against a clock start and, once the window elapses, latches a single
/// info line (within tolerance) or a single warning (outside tolerance).
/// </summary>
public sealed class MeasuredRateProbe
{
    /// <summary>Default measurement window before the single rate attribution is emitted.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(3);

    /// <summary>Relative slack around the requested rate the measured throughput may sit within.</summary>
    public const double Tolerance = 0.02;

    private readonly ILogger _logger;
    private readonly string _direction;
    private readonly string _deviceId;
    private readonly int _requestedSampleRateHz;
    private readonly int _nativeSampleRateHz;
    private readonly TimeSpan _window;
    private readonly TimeProvider _clock;
    private readonly long _startTimestamp;
    private long _accumulatedFrames;
    private int _completed;

    /// <param name="logger">Receives the single one-shot measured-rate information line or warning once the window elapses.</param>
    /// <param name="direction">Stream label rendered into the info/warning message (e.g. "input"/"output").</param>
    /// <param name="deviceId">Device identifier rendered into the info/warning message.</param>
    /// <param name="requestedSampleRateHz">The rate the plugin asked the backend to run at; the measured value is judged relative to it.</param>
    /// <param name="nativeSampleRateHz">The device's actual default rate; reported alongside the measured rate.</param>
    /// <param name="window">Measurement window; defaults to <see cref="DefaultWindow"/> so tests may use a tiny value.</param>
    /// <param name="timeProvider">Injected clock fake; defaults to <see cref="TimeProvider.System"/>.</param>
    public MeasuredRateProbe(
        ILogger logger,
        string direction,
        string deviceId,
        int requestedSampleRateHz,
        int nativeSampleRateHz,
        TimeSpan? window = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _direction = direction;
        _deviceId = deviceId;
        _requestedSampleRateHz = requestedSampleRateHz;
        _nativeSampleRateHz = nativeSampleRateHz;
        _window = window ?? DefaultWindow;
        _clock = timeProvider ?? TimeProvider.System;
        // The window is measured from construction, not from the first frame, so a late-starting
        // stream reads low.
        _startTimestamp = _clock.GetTimestamp();
    }

    /// <summary>True after the window elapsed and the single attribution line was emitted.</summary>
    public bool Completed => Volatile.Read(ref _completed) == 1;

    /// <summary>
    /// Accumulates <paramref name="frames"/> against the clock start and, once the window has
    /// elapsed, emits the single measured-rate attribution (info within tolerance of
    /// <c>requestedSampleRateHz</c>, else a warning).
    /// Never blocks and never throws: the single guard covers the clock work as well as both
    /// logger calls, so a misbehaving logger sink (or a broken probe clock) can never surface
    /// an error.
    /// </summary>
    public void AddFrames(int frames)
    {
        // This cheap check skips all work after completion, but the exchange below still decides
        // the single winner.
        if (Completed)
        {
            return;
        }

        try
        {
            // Frames are counted even on calls that return early, so the total covers the whole
            // elapsed span.
            System.Threading.Interlocked.Add(ref _accumulatedFrames, frames);
            var elapsed = _clock.GetElapsedTime(_startTimestamp);
            // The zero guard keeps a non-positive window from dividing by a zero elapsed time
            // below.
            if (elapsed < _window || elapsed <= TimeSpan.Zero)
            {
                return;
            }

            // Single winner: only one attribution line per probe lifetime, staying lock-free
            // for the callback thread.
            if (Interlocked.Exchange(ref _completed, 1) == 1)
            {
                return;
            }

            // Example: 144000 frames over 3.0 s gives 48000 Hz. Against a 48000 request the
            // deviation is 0, which is within 0.02.
            var measuredRateHz = Interlocked.Read(ref _accumulatedFrames) / elapsed.TotalSeconds;
            // Clamping to 1 avoids dividing by zero when the requested rate is 0 or negative.
            var requested = Math.Max(_requestedSampleRateHz, 1);
            var deviation = Math.Abs(measuredRateHz - requested) / requested;
            // The tolerance is relative: at 48000 Hz requested, anything outside 47040 to 48960 Hz
            // warns.
            if (deviation > Tolerance)
            {
                _logger.LogWarning(
                    "Measured {Direction} rate for device '{DeviceId}' is {Measured:F1} Hz after {Seconds:F2} s, diverging from requested {Requested} Hz (device native rate is {Native} Hz; design 8.3.3).",
                    _direction,
                    _deviceId,
                    measuredRateHz,
                    elapsed.TotalSeconds,
                    _requestedSampleRateHz,
                    _nativeSampleRateHz);
            }
            else
            {
                _logger.LogInformation(
                    "Measured {Direction} rate for device '{DeviceId}' is {Measured:F1} Hz, matching requested {Requested} Hz (device native rate is {Native} Hz; design 8.3.3).",
                    _direction,
                    _deviceId,
                    measuredRateHz,
                    _requestedSampleRateHz,
                    _nativeSampleRateHz);
            }
        }
        catch
        {
            // Best-effort only: a logging/clock failure must never propagate out of the audio
            // callback; the plugin must keep running with correct audio.
        }
    }
}
