/*
 * Plays 16-bit PCM on a WASAPI render endpoint in shared, event-driven mode. StartAsync opens the
 * device and builds the stream format from the optional requested rate and the mix format's
 * channel count. It then fills the device buffer with silence, starts the client and launches a
 * background render thread. RenderAsync only copies caller data into a ring buffer. The render
 * thread wakes on the device event, moves as much as fits from the ring buffer into the device
 * buffer and pads any shortfall with silence. StopAsync tears this down and clears the session
 * fields so the sink can start again, and an exception on the render thread raises Faulted.
 */
using LORVOLIA.Audio;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.Versioning;

namespace LORVOLIA.Audio.Wasapi;

/// <summary>
/// WASAPI audio sink for rendering 16-bit PCM audio to a render endpoint.
/// Uses event-driven shared-mode mix for low-latency audio output.
/// </summary>
/// <remarks>
/// Thread ownership: StartAsync/StopAsync/DisposeAsync are control-thread methods;
/// the render thread only touches the ring buffer and the render client.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WasapiAudioSink : IAudioSink, IAsyncDisposable
{
    /// <summary>
    /// Endpoint ID passed to MMDeviceEnumerator.GetDevice; it also appears in log messages,
    /// exception text and the render thread's name.
    /// </summary>
    private readonly string _deviceId;
    /// <summary>
    /// When null, the device mix format's sample rate is used; either way the stream is 16-bit with
    /// the mix format's channel count.
    /// </summary>
    private readonly int? _desiredSampleRate;
    private readonly ILogger<WasapiAudioSink> _logger;
    /// <summary>
    /// Collects overflow, starvation, rendered-byte and fault reports for logging; StopAsync resets
    /// it.
    /// </summary>
    private readonly RenderSessionMonitor _session = new();
    private readonly FaultLatch _faultLatch = new();

    /// <summary>
    /// The nullable fields below hold one started session: StartAsync assigns them and StopAsync
    /// sets every one back to null.
    /// </summary>
    private MMDeviceEnumerator? _deviceEnumerator;
    private MMDevice? _device;
    private AudioClient? _audioClient;
    private AudioRenderClient? _renderClient;
    private AutoResetEvent? _bufferEvent;
    private AudioRingBuffer? _ringBuffer;

    private CancellationTokenSource? _cts;
    private Thread? _renderThread;
    private WaveFormat? _sourceWaveFormat;
    /// <summary>
    /// Device buffer size in frames, read after Initialize; the render loop subtracts the current
    /// padding from it.
    /// </summary>
    private int _bufferFrameCount;
    /// <summary>
    /// Holds its default value until StartAsync sets it; RenderAsync rejects buffers whose rate or
    /// channel count differ from it.
    /// </summary>
    private AudioFormat _format;

    public AudioFormat Format => _format;

    /// <summary>
    /// Raised on the render thread, not the caller's, when the render loop ends on an exception
    /// while no stop is pending.
    /// </summary>
    public event Action<Exception>? Faulted;

    internal WasapiAudioSink(string deviceId, int? desiredSampleRate, ILogger<WasapiAudioSink> logger)
    {
        _deviceId = deviceId;
        _desiredSampleRate = desiredSampleRate;
        _logger = logger;
    }

    private void SetDeviceFormat(AudioFormat format)
    {
        _format = format;
    }

    /// <summary>
    /// unsafe is needed to wrap the device buffer pointer in a Span for the silence pre-fill.
    /// </summary>
    public unsafe Task StartAsync(CancellationToken cancellationToken)
    {
        // _audioClient doubles as the started flag; it is non-null only between a successful start
        // and StopAsync.
        if (_audioClient is not null)
            throw new InvalidOperationException("Audio sink is already started.");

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
            throw new AudioDeviceNotPresentException(_deviceId, $"Audio sink: device '{_deviceId}' does not exist.", ex);
        }

        // Only render endpoints are accepted; the device and enumerator are released here because
        // no field owns them yet.
        if (device.DataFlow != DataFlow.Render)
        {
            device.Dispose();
            _deviceEnumerator.Dispose();
            _deviceEnumerator = null;
            throw new InvalidOperationException($"Device '{_deviceId}' is not a render device (expected output).");
        }

        try
        {
            var mixFormat = device.AudioClient.MixFormat;
            var sampleRate = _desiredSampleRate ?? mixFormat.SampleRate;

            // Example: no requested rate on a 48000 Hz stereo mix gives 48000 Hz, 16-bit, 2
            // channels; AutoConvertPcm lets the shared engine convert this to its mix format.
            var waveFormat = new WaveFormat(sampleRate, 16, mixFormat.Channels);

            var audioClient = device.AudioClient;
            // Shared mode with event callback, so the engine signals bufferEvent when it wants
            // data; 2000000 is in 100 ns units, a 200 ms buffer request.
            audioClient.Initialize(
                AudioClientShareMode.Shared,
                AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                2000000,
                0,
                waveFormat,
                Guid.Empty);

            var bufferEvent = new AutoResetEvent(false);
            // The event is registered before audioClient.Start, and the render loop waits on this
            // same AutoResetEvent.
            audioClient.SetEventHandle(bufferEvent.SafeWaitHandle.DangerousGetHandle());

            var renderClient = audioClient.AudioRenderClient;
            var bufferFrameCount = audioClient.BufferSize;

            // Half a second of audio with a floor of 256 frames. Example: 48000 Hz stereo is
            // 192000 bytes/s, giving 96000 bytes, well above 256 x 4 = 1024.
            var ringBufferCapacityBytes = Math.Max(
                waveFormat.AverageBytesPerSecond * 500 / 1000,
                waveFormat.BlockAlign * 256);

            _device = device;
            _audioClient = audioClient;
            _renderClient = renderClient;
            _bufferEvent = bufferEvent;
            _sourceWaveFormat = waveFormat;
            _bufferFrameCount = bufferFrameCount;
            _ringBuffer = new AudioRingBuffer(ringBufferCapacityBytes);

            _cts = new CancellationTokenSource();

            SetDeviceFormat(new AudioFormat(waveFormat.SampleRate, waveFormat.Channels));

            // Pre-fill buffer with silence
            var silenceInt32Ptr = renderClient.GetBuffer(bufferFrameCount);
            // The whole device buffer is zeroed and released before Start, so the endpoint begins
            // with silence while the ring buffer is still empty.
            var bufferSpan = new Span<byte>(silenceInt32Ptr.ToPointer(), bufferFrameCount * waveFormat.BlockAlign);
            bufferSpan.Clear();
            renderClient.ReleaseBuffer(bufferFrameCount, AudioClientBufferFlags.None);

            audioClient.Start();

            // A background thread does not keep the process alive; StopAsync cancels and joins it.
            _renderThread = new Thread(RenderLoop)
            {
                IsBackground = true,
                Name = $"WasapiSinkRenderThread-{_deviceId}"
            };
            _renderThread.Start();

        }
        catch (Exception ex)
        {
            // The local device is disposed here because CleanupOnStartFailure only clears _device
            // without disposing it.
            device.Dispose();
            CleanupOnStartFailure();
            // Any setup failure, not only a missing device, is wrapped as
            // AudioDeviceNotPresentException with the original as inner exception.
            throw new AudioDeviceNotPresentException(_deviceId, $"Audio sink: failed to start for device '{_deviceId}'.", ex);
        }

        return Task.CompletedTask;
    }

    public Task RenderAsync(AudioBuffer buffer, CancellationToken cancellationToken)
    {
        // A null ring buffer means the sink was never started or has been stopped.
        if (_ringBuffer == null)
            throw new InvalidOperationException("Audio sink not started");

        // Buffers are resampled upstream to the endpoint rate (sink.Format); a mismatch
        // would render at the wrong speed, so reject it rather than write garbage.
        if (buffer.Format.SampleRateHz != Format.SampleRateHz || buffer.Format.Channels != Format.Channels)
            throw new ArgumentException(
                $"Buffer format {buffer.Format.SampleRateHz} Hz x{buffer.Format.Channels} does not match the endpoint format {Format.SampleRateHz} Hz x{Format.Channels}. " +
                "Resample the buffer to sink.Format before rendering.",
                nameof(buffer));

        // Drop on overflow rather than block the caller's render loop
        if (_ringBuffer.Write(buffer.Data.Span))
            _session.WarnOverflow(_logger, _deviceId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the session fields without checks, which holds because StartAsync starts this thread
    /// only after assigning them.
    /// </summary>
    private unsafe void RenderLoop()
    {
        var token = _cts!.Token;
        var waveFormat = _sourceWaveFormat!;

        try
        {
            while (!token.IsCancellationRequested)
            {
                // The 200 ms timeout lets the loop see cancellation even when the engine stops
                // signalling.
                if (_bufferEvent!.WaitOne(200))
                {
                    // Rechecked after waking so a stop requested during the wait skips touching
                    // the device buffer.
                    if (token.IsCancellationRequested)
                        break;

                    // Padding is frames queued but not yet played. Example: a 960-frame buffer
                    // with 480 padding leaves 480 frames, 1920 bytes at 16-bit stereo.
                    var numFramesPadding = _audioClient!.CurrentPadding;
                    var numFramesAvailable = _bufferFrameCount - numFramesPadding;

                    if (numFramesAvailable > 0)
                    {
                        var bytesToRead = numFramesAvailable * waveFormat.BlockAlign;
                        // A new array is allocated each pass; Read returns the bytes actually
                        // available, which may be fewer than requested.
                        var sourceBuffer = new byte[bytesToRead];
                        var bytesRead = _ringBuffer!.Read(sourceBuffer);

                        var destinationPtr = _renderClient!.GetBuffer(numFramesAvailable);
                        var destinationSpan = new Span<byte>(destinationPtr.ToPointer(), bytesToRead);

                        if (bytesRead > 0)
                        {
                            sourceBuffer.AsSpan(0, bytesRead).CopyTo(destinationSpan);
                            _session.RecordRendered(bytesRead);
                        }

                        // Any shortfall is zero-filled so the engine plays silence instead of old
                        // buffer contents; starvation is logged only when nothing was read.
                        if (bytesRead < bytesToRead)
                        {
                            destinationSpan[bytesRead..].Clear();
                            if (bytesRead == 0) _session.WarnStarved(_logger, _deviceId);
                        }

                        // The full frame count is released because any unfilled tail was cleared
                        // above.
                        _renderClient.ReleaseBuffer(numFramesAvailable, AudioClientBufferFlags.None);
                    }
                }
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // The when filter keeps exceptions raised during cancellation out of Faulted; other
            // exceptions end the loop and mark the session faulted.
            _logger.LogWarning(ex, "Render loop terminated with exception for device {DeviceId}.", _deviceId);
            _session.MarkFaulted();
            _faultLatch.TryPublish(Faulted, ex, _logger, $"WASAPI sink '{_deviceId}' faulted.");
        }
    }

    /// <summary>
    /// Each step is null-conditional, so calling this on a never-started sink just resets the
    /// session monitor.
    /// </summary>
    public Task StopAsync()
    {
        _cts?.Cancel();
        _renderThread?.Join(TimeSpan.FromSeconds(2));
        // Stopped is reported only if a render thread was created, that is, a start got that far.
        if (_renderThread is not null)
            _session.ReportStopped(_logger, _deviceId);

        try
        {
            // A Stop failure is only logged at debug level so the disposals below still run.
            _audioClient?.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AudioClient.Stop failed during shutdown for {DeviceId}.", _deviceId);
        }

        _audioClient?.Dispose();
        _bufferEvent?.Dispose();
        _device?.Dispose();
        _deviceEnumerator?.Dispose();
        _cts?.Dispose();

        // Drop all session references so a later StartAsync rebuilds cleanly.
        _audioClient = null;
        _renderClient = null;
        _bufferEvent = null;
        _ringBuffer = null;
        _cts = null;
        _renderThread = null;
        _sourceWaveFormat = null;
        _device = null;
        _deviceEnumerator = null;
        _session.Reset();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Undoes a StartAsync that threw during setup; the caller disposes the device itself.
    /// </summary>
    private void CleanupOnStartFailure()
    {
        _cts?.Cancel();
        _audioClient?.Dispose();
        _bufferEvent?.Dispose();
        _deviceEnumerator?.Dispose();
        _cts?.Dispose();

        _audioClient = null;
        _renderClient = null;
        _bufferEvent = null;
        _ringBuffer = null;
        _cts = null;
        _device = null;
        _deviceEnumerator = null;
    }

    /// <summary>
    /// Disposal only calls StopAsync; no other state is released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
