/*
 * Captures audio from a WASAPI capture endpoint in shared, event-driven mode and delivers it to
 * subscribers as AudioBuffer values. StartAsync opens the device, sets up a 16-bit stream at the
 * requested or mix-format rate, starts the client, and then starts two background threads. The
 * capture thread drains each signalled packet into a ring buffer and writes silence for packets
 * flagged silent. The dispatch thread passes that ring buffer to CaptureDispatch.Run, which uses
 * OnAudioBufferReady as its callback to raise AudioCaptured. StopAsync cancels and joins both
 * threads, stops and disposes the client, and clears the fields so the source can start again;
 * exceptions on either thread raise Faulted.
 */
using LORVOLIA.Audio;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.Versioning;

namespace LORVOLIA.Audio.Wasapi;

/// <summary>
/// WASAPI audio source for capturing audio from a capture endpoint.
/// Uses event-driven capture for low-latency audio input.
/// </summary>
/// <remarks>
/// Thread ownership: StartAsync/StopAsync/DisposeAsync are control-thread methods; only
/// the capture and dispatch threads touch the ring buffers and subscribers.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class WasapiAudioSource : IAudioSource, IAsyncDisposable
{
    private readonly string _deviceId;
    private readonly int? _desiredSampleRate;
    private readonly ILogger<WasapiAudioSource> _logger;
    /// <summary>
    /// Used by the capture thread to report ring-buffer overflow.
    /// </summary>
    private readonly CaptureSessionMonitor _session = new();
    /// <summary>
    /// Shared by the capture and dispatch threads; both pass their exceptions through TryPublish to
    /// Faulted.
    /// </summary>
    private readonly FaultLatch _faultLatch = new();

    private MMDeviceEnumerator? _deviceEnumerator;
    private MMDevice? _device;
    private AudioClient? _audioClient;
    private AudioCaptureClient? _captureClient;
    private AutoResetEvent? _frameEvent;
    private AudioRingBuffer? _ringBuffer;

    private CancellationTokenSource? _cts;
    private Thread? _captureThread;
    private Thread? _dispatchThread;
    private WaveFormat? _waveFormat;
    /// <summary>
    /// Receives the frame count of every captured packet; it is built with both the stream rate and
    /// the mix-format rate.
    /// </summary>
    private MeasuredRateProbe? _rateProbe;

    private AudioFormat _format;

    public AudioFormat Format => _format;

    /// <summary>
    /// Raised only through OnAudioBufferReady, which is handed to CaptureDispatch.Run on the
    /// dispatch thread.
    /// </summary>
    public event Action<AudioBuffer>? AudioCaptured;

    /// <summary>
    /// Can be raised from either the capture thread or the dispatch thread.
    /// </summary>
    public event Action<Exception>? Faulted;

    internal WasapiAudioSource(string deviceId, int? desiredSampleRate, ILogger<WasapiAudioSource> logger)
    {
        _deviceId = deviceId;
        _desiredSampleRate = desiredSampleRate;
        _logger = logger;
    }

    private void SetDeviceFormat(AudioFormat format)
    {
        _format = format;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A non-null _audioClient marks a running session.
        if (_audioClient is not null)
            throw new InvalidOperationException("Audio source is already started.");

        _deviceEnumerator = new MMDeviceEnumerator();
        MMDevice device;
        try
        {
            device = _deviceEnumerator.GetDevice(_deviceId);
        }
        catch (Exception ex)
        {
            _deviceEnumerator.Dispose();
            _deviceEnumerator = null;
            throw new AudioDeviceNotPresentException(_deviceId, $"Audio source: device '{_deviceId}' does not exist.", ex);
        }

        // Only capture endpoints are accepted; the device and enumerator are released here because
        // no field owns them yet.
        if (device.DataFlow != DataFlow.Capture)
        {
            device.Dispose();
            _deviceEnumerator.Dispose();
            _deviceEnumerator = null;
            throw new InvalidOperationException($"Device '{_deviceId}' is not a capture device (expected input).");
        }

        try
        {
            var mixFormat = device.AudioClient.MixFormat;
            var sampleRate = _desiredSampleRate ?? mixFormat.SampleRate;

            // As in the sink, the stream is 16-bit at the requested or mix rate with the mix
            // channel count, and the engine converts through AutoConvertPcm.
            var waveFormat = new WaveFormat(sampleRate, 16, mixFormat.Channels);

            var audioClient = device.AudioClient;
            audioClient.Initialize(
                AudioClientShareMode.Shared,
                AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                2000000,
                0,
                waveFormat,
                Guid.Empty);

            // The engine signals this when capture data is ready, and CaptureLoop waits on it.
            var frameEvent = new AutoResetEvent(false);
            audioClient.SetEventHandle(frameEvent.SafeWaitHandle.DangerousGetHandle());

            // Half a second of audio with a 256-frame floor, holding data between the capture and
            // dispatch threads.
            var ringBufferCapacityBytes = Math.Max(
                waveFormat.AverageBytesPerSecond * 500 / 1000,
                waveFormat.BlockAlign * 256);

            _device = device;
            _audioClient = audioClient;
            _captureClient = audioClient.AudioCaptureClient;
            _frameEvent = frameEvent;
            _waveFormat = waveFormat;
            _ringBuffer = new AudioRingBuffer(ringBufferCapacityBytes);
            // The two rates differ only when a desired rate was given.
            _rateProbe = new MeasuredRateProbe(_logger, "MeasuredRateWarning", _deviceId, waveFormat.SampleRate, mixFormat.SampleRate);

            _cts = new CancellationTokenSource();

            // Format is set before the threads start because DispatchLoop passes it to
            // CaptureDispatch.Run.
            SetDeviceFormat(new AudioFormat(waveFormat.SampleRate, waveFormat.Channels));

            // The client starts before the threads, and an early signal stays set on the
            // AutoResetEvent until CaptureLoop waits.
            audioClient.Start();

            _captureThread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Name = $"WasapiSourceCaptureThread-{_deviceId}"
            };
            _captureThread.Start();

            _dispatchThread = new Thread(DispatchLoop)
            {
                IsBackground = true,
                Name = $"WasapiSourceDispatchThread-{_deviceId}"
            };
            _dispatchThread.Start();
        }
        catch (Exception ex)
        {
            // Disposed here because CleanupOnStartFailure only clears _device without disposing
            // it.
            device.Dispose();
            CleanupOnStartFailure();
            throw new AudioDeviceNotPresentException(_deviceId, $"Audio source: failed to start for device '{_deviceId}'.", ex);
        }

        return Task.CompletedTask;
    }

    private unsafe void CaptureLoop()
    {
        var token = _cts!.Token;

        try
        {
            while (!token.IsCancellationRequested)
            {
                // The 200 ms timeout lets the loop notice cancellation when no events arrive.
                if (_frameEvent!.WaitOne(200))
                {
                    var packetSize = _captureClient!.GetNextPacketSize();

                    // One event may cover several packets, so the loop drains until the next
                    // packet size is zero.
                    while (packetSize != 0)
                    {
                        var bufferPtr = _captureClient.GetBuffer(out var framesToRead, out var flags);
                        // Example: 480 frames at 16-bit stereo, BlockAlign 4, is 1920 bytes.
                        var bytesToRead = framesToRead * _waveFormat!.BlockAlign;

                        // Counted before the size check, so zero-frame packets also reach the
                        // probe.
                        _rateProbe?.AddFrames(framesToRead);

                        if (bytesToRead > 0)
                        {
                            bool overflowed;

                            // Silent packets go through WriteSilence instead of copying the device
                            // buffer; its result is treated as the overflow flag.
                            if ((flags & AudioClientBufferFlags.Silent) != 0)
                                overflowed = WriteSilence(bytesToRead);
                            else
                            {
                                var sourceSpan = new ReadOnlySpan<byte>(bufferPtr.ToPointer(), bytesToRead);
                                overflowed = _ringBuffer!.Write(sourceSpan);
                            }

                            if (overflowed)
                                _session.WarnOverflow(_logger, _deviceId);
                        }

                        // Every GetBuffer is matched by ReleaseBuffer with the same frame count,
                        // including zero-byte packets.
                        _captureClient.ReleaseBuffer(framesToRead);
                        packetSize = _captureClient.GetNextPacketSize();
                    }
                }
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // The when filter keeps cancellation-time exceptions out of Faulted; any other
            // exception ends the capture loop.
            _logger.LogWarning(ex, "Capture thread terminated with exception for device {DeviceId}.", _deviceId);
            _faultLatch.TryPublish(Faulted, ex, _logger, $"WASAPI source '{_deviceId}' faulted.");
        }
    }

    private void DispatchLoop()
    {
        var token = _cts!.Token;

        try
        {
            // Drains the ring buffer filled by CaptureLoop, with OnAudioBufferReady as the
            // callback and the shared cancellation token.
            CaptureDispatch.Run(_ringBuffer!, Format, OnAudioBufferReady, token, 100);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Dispatch thread terminated with exception for device {DeviceId}.", _deviceId);
            _faultLatch.TryPublish(Faulted, ex, _logger, $"WASAPI source '{_deviceId}' faulted.");
        }
    }

    /// <summary>
    /// Each thread gets up to 2 s to join, so stopping can wait up to 4 s before the client is
    /// stopped.
    /// </summary>
    public Task StopAsync()
    {
        _cts?.Cancel();
        _captureThread?.Join(TimeSpan.FromSeconds(2));
        _dispatchThread?.Join(TimeSpan.FromSeconds(2));

        try
        {
            // A failing Stop is logged at debug level so the disposals below still run.
            _audioClient?.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AudioClient.Stop failed during shutdown for {DeviceId}.", _deviceId);
        }

        _audioClient?.Dispose();
        _frameEvent?.Dispose();
        _device?.Dispose();
        _deviceEnumerator?.Dispose();
        _cts?.Dispose();

        // Drop all session references so a later StartAsync rebuilds cleanly.
        _audioClient = null;
        _captureClient = null;
        _frameEvent = null;
        _ringBuffer = null;
        _cts = null;
        _captureThread = null;
        _dispatchThread = null;
        _waveFormat = null;
        _device = null;
        _deviceEnumerator = null;
        _rateProbe = null;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Undoes a StartAsync that threw during setup; the caller disposes the device itself.
    /// </summary>
    private void CleanupOnStartFailure()
    {
        _cts?.Cancel();
        _audioClient?.Dispose();
        _frameEvent?.Dispose();
        _deviceEnumerator?.Dispose();
        _cts?.Dispose();

        _audioClient = null;
        _captureClient = null;
        _frameEvent = null;
        _ringBuffer = null;
        _cts = null;
        _device = null;
        _deviceEnumerator = null;
        _rateProbe = null;
    }

    /// <summary>
    /// Disposal only calls StopAsync; no other state is released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private void OnAudioBufferReady(AudioBuffer buffer)
    {
        // ?.Invoke reads the delegate once, so an unsubscribe during dispatch cannot lead to a
        // call on null.
        AudioCaptured?.Invoke(buffer);
    }
}
