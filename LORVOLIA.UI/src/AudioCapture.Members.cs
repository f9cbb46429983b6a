using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Extensions.Logging;

/// <summary>
/// Members of <see cref="AudioCapture"/> that its other part and <see cref="AudioInputService"/>
/// use and no part held: open a WASAPI capture device by id, raise its 16-bit PCM chunks, stop.
/// WASAPI is Windows only; elsewhere <see cref="Open"/> reports the device missing.
/// </summary>
public sealed partial class AudioCapture
{
    /// <summary>Raised on the capture thread with each chunk of 16-bit PCM.</summary>
    public event EventHandler<byte[]>? AudioWritten
    {
        add { lock (_gate) _audioDataHandler += value; }
        remove { lock (_gate) _audioDataHandler -= value; }
    }

    /// <summary>Sample rate and channel count of the open capture.</summary>
    public (int, int) Format => _captureFormat;

    public bool IsCapturing() => _capture is not null;

    public OpenResult Open(string deviceId)
    {
        lock (_gate)
        {
            StopCapture_NoLock();
            try
            {
                _selectedDevice = new MMDeviceEnumerator().GetDevice(deviceId);
                _capture = new WasapiCapture(_selectedDevice) { WaveFormat = new WaveFormat(48000, 16, 1) };
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Audio input {DeviceId} could not be opened", deviceId);
                StopCapture_NoLock();
                return OpenResult.DeviceMissing;
            }

            _captureFormat = (_capture.WaveFormat.SampleRate, _capture.WaveFormat.Channels);
            _capture.DataAvailable += (_, e) => _audioDataHandler?.Invoke(this, e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
            _capture.StartRecording();
            _subscriberCount++;
            return OpenResult.Opened;
        }
    }

    public void Stop()
    {
        lock (_gate)
            StopCapture_NoLock();
    }

    private void StopCapture_NoLock()
    {
        _capture?.StopRecording();
        _capture?.Dispose();
        _capture = null;
        _selectedDevice?.Dispose();
        _selectedDevice = null;
    }
}
