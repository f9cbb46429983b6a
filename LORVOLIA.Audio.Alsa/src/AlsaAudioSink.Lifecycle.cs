using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio.Alsa;

public sealed partial class AlsaAudioSink : IAudioSink, IAsyncDisposable
{
    private const int EAgain = 11;

    private readonly string _alsaName;
    private readonly int? _requestedSampleRateHz;
    private readonly Func<AlsaEndpoint> _descriptorSource;
    private readonly ILinuxFileSystem _fs;
    private readonly ILogger<AlsaAudioSink> _logger;
    private readonly RenderSessionMonitor _session = new();
    private DeviceSession _device;
    private AudioRingBuffer _ring;
    private CancellationTokenSource _cts;
    private Thread _thread;
    private AudioFormat _format;
    private readonly FaultLatch _faultLatch = new();
    private readonly ThrottledWarning _xrunWarning = new(RenderSessionMonitor.WarningInterval);

    public event Action<Exception> Faulted;

    internal AlsaAudioSink(string alsaName, int? requestedSampleRateHz, Func<AlsaEndpoint> descriptorSource, ILinuxFileSystem fs, ILogger<AlsaAudioSink> logger)
    {
        _alsaName = alsaName;
        _requestedSampleRateHz = requestedSampleRateHz;
        _descriptorSource = descriptorSource;
        _fs = fs;
        _logger = logger;
    }

    public AudioFormat Format { get => _format; private set => _format = value; }

    public Task StartAsync(CancellationToken ct)
    {
        if (_device != null)
        {
            throw new InvalidOperationException("The ALSA sink is already started.");
        }

        AlsaEndpoint endpoint = _descriptorSource();
        DeviceSession session = DeviceSession.Open(_alsaName, endpoint, AudioDeviceDirection.Render, _requestedSampleRateHz, _fs, _logger);
        try
        {
            AudioFormat format = session.Format;
            int bytesPerFrame = format.Channels * 2;
            int capacity = Math.Max(format.SampleRateHz * bytesPerFrame * 500 / 1000, bytesPerFrame * 256);
            _device = session;
            _ring = new AudioRingBuffer(capacity);
            _cts = new CancellationTokenSource();
            Format = format;
            _thread = new Thread(RenderLoop) { IsBackground = true, Name = "ALSA render " + _alsaName };
            _thread.Start();
            _logger.LogInformation(
                "ALSA playback started on {Device} ({Pcm}): {SampleRate} Hz, {Channels} channels, period {PeriodFrames} frames",
                _alsaName, session.DeviceName, format.SampleRateHz, format.Channels, session.PeriodFrames);
        }
        catch
        {
            session.Close();
            _device = null;
            _ring = null;
            _cts?.Dispose();
            _cts = null;
            throw;
        }

        return Task.CompletedTask;
    }

    public Task RenderAsync(AudioBuffer buffer, CancellationToken ct)
    {
        if (_ring is null)
        {
            throw new InvalidOperationException("The ALSA sink is not started.");
        }

        if (buffer.Format.SampleRateHz != Format.SampleRateHz || buffer.Format.Channels != Format.Channels)
        {
            throw new ArgumentException(
                $"Buffer format {buffer.Format.SampleRateHz} Hz / {buffer.Format.Channels} ch does not match " +
                $"the sink format {Format.SampleRateHz} Hz / {Format.Channels} ch.",
                nameof(buffer));
        }

        if (_ring.Write(buffer.Data.Span))
        {
            _session.WarnOverflow(_logger, _alsaName);
        }

        return Task.CompletedTask;
    }

    private bool TryRecover(DeviceSession session, int error)
    {
        if (-error == EAgain)
        {
            return true;
        }

        if (AlsaDeviceFailure.IsRecoverable(error))
        {
            int rc = AlsaInterop.snd_pcm_recover(session.Handle, error, 1);
            if (rc >= 0)
            {
                if (_xrunWarning.TryAcquire())
                {
                    _logger.LogWarning("ALSA playback on {Device} recovered from {Error}", _alsaName, AlsaInterop.DescribeError(error));
                }
                return true;
            }
            error = rc;
        }

        string message = AlsaInterop.DescribeError(error);
        _logger.LogWarning("ALSA playback on {Device} failed: {Error} ({Code})", _alsaName, message, error);
        _session.MarkFaulted();
        _faultLatch.TryPublish(Faulted, AlsaDeviceFailure.ForStreamFailure(_alsaName, error, message), _logger, "ALSA playback " + _alsaName + " faulted");
        return false;
    }

    public Task StopAsync()
    {
        _cts?.Cancel();
        bool joined = _thread?.Join(TimeSpan.FromSeconds(2)) ?? true;
        if (_thread != null)
        {
            _session.ReportStopped(_logger, _alsaName);
        }

        if (_device != null)
        {
            if (joined)
            {
                _device.Close();
            }
            else
            {
                _logger.LogWarning("ALSA render thread for {Device} did not stop; the device is left open", _alsaName);
            }
        }

        if (joined)
        {
            _cts?.Dispose();
        }

        _device = null;
        _ring = null;
        _cts = null;
        _thread = null;
        _session.Reset();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
