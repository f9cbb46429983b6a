using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>
/// Plays the receive audio of one radio on an output device: opens the radio's RX stream through
/// <see cref="RadioSessionClient"/>, buffers its frames and starts playback once the jitter buffer
/// holds its length of audio. WASAPI output is Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ListeningService : IDisposable
{
    private readonly RadioSessionClient _client;
    private readonly ILogger<ListeningService>? _logger;
    private readonly object _gate = new();
    private WasapiOut? _output;
    private BufferedWaveProvider? _buffer;
    private TimeSpan _jitter;
    private bool _playing;
    private uint _streamId;

    public ListeningService(RadioSessionClient client, ILogger<ListeningService>? logger = null)
    {
        _client = client;
        _logger = logger;
        _client.AudioReceived += OnAudioReceived;
        _client.ConnectionChanged += OnConnectionChanged;
    }

    /// <summary>Raised when listening starts or stops.</summary>
    public event EventHandler? StatusChanged;

    public bool IsRunning => _output is not null;

    /// <summary>The radio being listened to; null when stopped.</summary>
    public string? RadioId { get; private set; }

    /// <summary>Peak of the last played frame, 0 to 1.</summary>
    public double Level { get; private set; }

    /// <summary>
    /// Stops any earlier listening, opens the output device (the default one when the saved id is
    /// blank or missing) and the radio's RX stream at the asked rate; channels is used when the
    /// grant names none.
    /// </summary>
    public async Task<OpenResult> StartAsync(string radioId, string? deviceId, int sampleRate, int channels, int jitterBufferMs)
    {
        await StopAsync();
        MMDevice device;
        var result = OpenResult.Opened;
        try
        {
            using var devices = new MMDeviceEnumerator();
            try
            {
                device = string.IsNullOrEmpty(deviceId)
                    ? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : devices.GetDevice(deviceId);
            }
            catch (Exception ex) when (!string.IsNullOrEmpty(deviceId))
            {
                _logger?.LogWarning(ex, "Audio output {DeviceId} missing; using the default output", deviceId);
                device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                result = OpenResult.OpenedOnDefault;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "No audio output to play radio {RadioId}", radioId);
            return OpenResult.DeviceMissing;
        }

        var stream = await _client.OpenRxStreamAsync(radioId, sampleRate);
        if (stream is not { } granted)
        {
            device.Dispose();
            return OpenResult.StreamRefused;
        }

        lock (_gate)
        {
            _jitter = TimeSpan.FromMilliseconds(Math.Max(jitterBufferMs, 0));
            _buffer = new BufferedWaveProvider(new WaveFormat(granted.SampleRateHz, 16, granted.ChannelCount > 0 ? granted.ChannelCount : channels))
            {
                BufferDuration = _jitter + TimeSpan.FromSeconds(1),
                DiscardOnBufferOverflow = true,
            };
            _output = new WasapiOut(device, AudioClientShareMode.Shared, true, 20);
            _output.Init(_buffer);
            _streamId = granted.StreamId;
            _playing = false;
            RadioId = radioId;
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <summary>Stops playback and closes the RX stream; does nothing when not listening.</summary>
    public async Task StopAsync()
    {
        uint streamId;
        lock (_gate)
        {
            if (_output is null)
                return;
            streamId = _streamId;
            Release();
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
        if (_client.IsConnected)
            await _client.TryCreateCloseAsync(streamId);
    }

    public void Dispose()
    {
        _client.AudioReceived -= OnAudioReceived;
        _client.ConnectionChanged -= OnConnectionChanged;
        lock (_gate)
            Release();
    }

    /// <summary>Buffers a frame of the listened stream; playback starts once the jitter buffer is full.</summary>
    private void OnAudioReceived(object? sender, RxAudioFrame frame)
    {
        lock (_gate)
        {
            if (_buffer is null || _output is null || frame.Header.StreamId != _streamId)
                return;
            _buffer.AddSamples(frame.Pcm, 0, frame.Pcm.Length);
            int peak = 0;
            for (int i = 0; i + 1 < frame.Pcm.Length; i += 2)
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(frame.Pcm, i)));
            Level = peak / 32768.0;
            if (!_playing && _buffer.BufferedDuration >= _jitter)
            {
                _output.Play();
                _playing = true;
            }
        }
    }

    /// <summary>A closed connection took the stream with it, so listening ends.</summary>
    private void OnConnectionChanged(object? sender, bool connected)
    {
        if (connected)
            return;
        lock (_gate)
        {
            if (_output is null)
                return;
            Release();
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Release()
    {
        _output?.Stop();
        _output?.Dispose();
        _output = null;
        _buffer = null;
        _streamId = 0;
        _playing = false;
        Level = 0;
        RadioId = null;
    }
}
