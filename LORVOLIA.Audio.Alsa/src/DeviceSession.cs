using LORVOLIA.Audio.Alsa;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

/// <summary>
/// One open, non-blocking ALSA PCM in interleaved 16-bit samples. The <c>plughw</c> node makes
/// ALSA convert sample format, channel count and rate to what is asked.
/// </summary>
internal sealed partial class DeviceSession
{
    private const int StreamPlayback = 0;
    private const int StreamCapture = 1;
    private const int NonBlocking = 1;
    private const int FormatS16Le = 2;
    private const int AccessRwInterleaved = 3;
    private const uint LatencyMicroseconds = 100_000;

    public IntPtr Handle { get => _handle; private set => _handle = value; }

    public AudioFormat Format => _format;

    /// <summary>The PCM name that was opened.</summary>
    public string DeviceName => _alsaName;

    public int PeriodFrames => _periodFrames;

    /// <summary>
    /// Opens at the requested rate, else the rate and channels /proc/asound lists for the
    /// endpoint, else 48 kHz stereo.
    /// </summary>
    public static DeviceSession Open(string deviceId, AlsaEndpoint endpoint, AudioDeviceDirection direction, int? requestedSampleRateHz, ILinuxFileSystem fs, ILogger logger)
    {
        var name = AlsaPcmName.PlugHw(endpoint.CardIndex, endpoint.Device);
        var native = endpoint.Descriptor.MixFormat;
        var format = new AudioFormat(requestedSampleRateHz ?? native?.SampleRateHz ?? 48_000, native?.Channels ?? 2);
        var rc = AlsaInterop.snd_pcm_open(out var handle, name, direction == AudioDeviceDirection.Capture ? StreamCapture : StreamPlayback, NonBlocking);
        if (rc < 0)
        {
            throw AlsaDeviceFailure.ForFailedOpen(deviceId, rc, AlsaInterop.DescribeError(rc), "snd_pcm_open", Environment.UserName);
        }

        nuint periodFrames = 0;
        rc = AlsaInterop.snd_pcm_set_params(handle, FormatS16Le, AccessRwInterleaved, (uint)format.Channels, (uint)format.SampleRateHz, 1, LatencyMicroseconds);
        if (rc >= 0)
        {
            rc = AlsaInterop.snd_pcm_get_params(handle, out _, out periodFrames);
        }

        if (rc < 0)
        {
            AlsaInterop.snd_pcm_close(handle);
            throw AlsaDeviceFailure.ForFailedOpen(deviceId, rc, AlsaInterop.DescribeError(rc), "snd_pcm_set_params", Environment.UserName);
        }

        logger.LogDebug("Opened {Pcm} for {Device} at {SampleRate} Hz, {Channels} channels", name, deviceId, format.SampleRateHz, format.Channels);
        return new DeviceSession(handle, IntPtr.Zero, format, (int)periodFrames, name);
    }

    /// <summary>Closes the PCM once; later calls do nothing.</summary>
    public void Close()
    {
        var handle = Handle;
        Handle = IntPtr.Zero;
        if (handle != IntPtr.Zero)
        {
            AlsaInterop.snd_pcm_close(handle);
        }
    }
}
