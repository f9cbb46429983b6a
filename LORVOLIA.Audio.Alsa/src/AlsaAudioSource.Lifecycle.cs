using System;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio.Alsa;

public sealed partial class AlsaAudioSource : IAudioSource, IAsyncDisposable
{
    private const int EAgain = 11;

    private readonly string _alsaName;
    private readonly int? _requestedSampleRateHz;
    private readonly Func<AlsaEndpoint> _descriptorSource;
    private readonly ILinuxFileSystem _fs;
    private readonly ILogger<AlsaAudioSource> _logger;
    private readonly CaptureSessionMonitor _session = new();
    private DeviceSession _device;
    private AudioRingBuffer _ring;
    private MeasuredRateProbe _rateProbe;
    private CancellationTokenSource _cts;
    private Thread _thread, _resumeThread;
    private AudioFormat _format;
    private readonly FaultLatch _faultLatch = new();
    private readonly ThrottledWarning _xrunWarning = new(CaptureSessionMonitor.WarningInterval);

    public event Action<AudioBuffer> AudioCaptured;

    public event Action<Exception> Faulted;

    internal AlsaAudioSource(string alsaName, int? requestedSampleRateHz, Func<AlsaEndpoint> descriptorSource, ILinuxFileSystem fs, ILogger<AlsaAudioSource> logger)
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
            throw new InvalidOperationException("The ALSA source is already started.");
        }

        DeviceSession session;
        int rc;
        AlsaEndpoint endpoint = _descriptorSource();
        session = DeviceSession.Open(_alsaName, endpoint, AudioDeviceDirection.Capture, _requestedSampleRateHz, _fs, _logger);
        try
        {
            rc = AlsaInterop.snd_pcm_start(session.Handle);
            if (rc < 0)
            {
                throw AlsaDeviceFailure.ForFailedOpen(_alsaName, rc, AlsaInterop.DescribeError(rc), "snd_pcm_start", Environment.UserName);
            }

            AudioFormat format = session.Format;
            int bytesPerFrame = format.Channels * 2;
            int capacity = Math.Max(format.SampleRateHz * bytesPerFrame * 500 / 1000, bytesPerFrame * 256);
            _device = session;
            _ring = new AudioRingBuffer(capacity);
            _rateProbe = new MeasuredRateProbe(
                _logger,
                "ALSA capture",
                _alsaName,
                format.SampleRateHz,
                endpoint.Descriptor.MixFormat?.SampleRateHz ?? format.SampleRateHz);
            _cts = new CancellationTokenSource();
            Format = format;
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "ALSA capture " + _alsaName };
            _thread.Start();
            _resumeThread = new Thread(DispatchLoop) { IsBackground = true, Name = "ALSA dispatch " + _alsaName };
            _resumeThread.Start();
            _logger.LogInformation(
                "ALSA capture started on {Device} ({Pcm}): {SampleRate} Hz, {Channels} channels, period {PeriodFrames} frames",
                _alsaName, session.DeviceName, format.SampleRateHz, format.Channels, session.PeriodFrames);
        }
        catch
        {
            _cts?.Cancel();
            session.Close();
            _device = null;
            _ring = null;
            _rateProbe = null;
            _cts?.Dispose();
            _cts = null;
            throw;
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
                rc = AlsaInterop.snd_pcm_start(session.Handle);
            }
            if (rc >= 0)
            {
                if (_xrunWarning.TryAcquire())
                {
                    _logger.LogWarning("ALSA capture on {Device} recovered from {Error}", _alsaName, AlsaInterop.DescribeError(error));
                }
                return true;
            }
            error = rc;
        }

        string message = AlsaInterop.DescribeError(error);
        _logger.LogWarning("ALSA capture on {Device} failed: {Error} ({Code})", _alsaName, message, error);
        _faultLatch.TryPublish(Faulted, AlsaDeviceFailure.ForStreamFailure(_alsaName, error, message), _logger, "ALSA capture " + _alsaName + " faulted");
        return false;
    }

    private void DispatchLoop()
    {
        CancellationToken token = _cts.Token;
        try
        {
            CaptureDispatch.Run(_ring, Format, OnAudioCaptured, token, 100);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "ALSA capture dispatch for {Device} failed", _alsaName);
            _faultLatch.TryPublish(Faulted, ex, _logger, "ALSA capture " + _alsaName + " faulted");
        }
    }

    public Task StopAsync()
    {
        _cts?.Cancel();
        bool captureJoined = _thread?.Join(TimeSpan.FromSeconds(2)) ?? true;
        bool dispatchJoined = _resumeThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
        if (_device != null)
        {
            if (captureJoined)
            {
                _device.Close();
            }
            else
            {
                _logger.LogWarning("ALSA capture thread for {Device} did not stop; the device is left open", _alsaName);
            }
        }

        if (dispatchJoined)
        {
            _cts?.Dispose();
        }

        _device = null;
        _ring = null;
        _rateProbe = null;
        _cts = null;
        _thread = null;
        _resumeThread = null;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private void OnAudioCaptured(AudioBuffer buffer)
    {
        AudioCaptured?.Invoke(buffer);
    }
}
