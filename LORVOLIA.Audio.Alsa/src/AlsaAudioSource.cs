using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio.Alsa;

public sealed partial class AlsaAudioSource
{
    /// <summary>
    /// Reads one period at a time into the ring buffer; the dispatch thread hands it to the
    /// subscribers, so a slow subscriber never stalls the device.
    /// </summary>
    private unsafe void CaptureLoop()
    {
        var token = _cts.Token;
        var session = _device;
        var ring = _ring;
        var probe = _rateProbe;
        var bytesPerFrame = session.Format.Channels * 2;
        var frames = Math.Max(session.PeriodFrames, 1);
        var buffer = new byte[frames * bytesPerFrame];
        try
        {
            fixed (byte* data = buffer)
            {
                while (!token.IsCancellationRequested)
                {
                    // The timeout bounds how long a stop waits on a silent device.
                    AlsaInterop.snd_pcm_wait(session.Handle, 100);
                    var read = (long)AlsaInterop.snd_pcm_readi(session.Handle, data, (nuint)frames);
                    if (read < 0)
                    {
                        if (!TryRecover(session, (int)read))
                        {
                            return;
                        }

                        continue;
                    }

                    probe.AddFrames((int)read);
                    if (read > 0 && ring.Write(buffer.AsSpan(0, (int)read * bytesPerFrame)))
                    {
                        _session.WarnOverflow(_logger, _alsaName);
                    }
                }
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "ALSA capture for {Device} failed", _alsaName);
            _faultLatch.TryPublish(Faulted, ex, _logger, "ALSA capture " + _alsaName + " faulted");
        }
    }
}
