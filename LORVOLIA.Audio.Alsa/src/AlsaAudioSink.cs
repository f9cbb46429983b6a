/*
 * Pulls one device period of 16-bit interleaved PCM from the ring buffer on each pass, fills any
 * shortfall with zeros, and pushes the whole period to the ALSA PCM, resuming after partial
 * writes. Cancelling _cts ends the loop. A write error that TryRecover rejects makes it return
 * quietly. Any other exception raised before cancellation is logged, marked on the session and
 * handed to the fault latch.
 */
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio.Alsa;

public sealed partial class AlsaAudioSink
{
    /// <summary>
    /// Writes one period at a time from the ring buffer; when the ring runs short the period is
    /// padded with silence so the device keeps running.
    /// </summary>
    private unsafe void RenderLoop()
    {
        var token = _cts.Token;
        var session = _device;
        var ring = _ring;
        var bytesPerFrame = session.Format.Channels * 2;
        // A zero period size is raised to one frame so the buffer is never empty.
        var frames = Math.Max(session.PeriodFrames, 1);
        var buffer = new byte[frames * bytesPerFrame];
        try
        {
            fixed (byte* data = buffer)
            {
                while (!token.IsCancellationRequested)
                {
                    var filled = ring.Read(buffer);
                    if (filled > 0)
                    {
                        _session.RecordRendered(filled);
                    }
                    else
                    {
                        _session.WarnStarved(_logger, _alsaName);
                    }

                    // Read returns a byte count, so the unused tail is zeroed. For example, with
                    // 480 stereo frames (1920 bytes) and 1000 bytes read, bytes 1000 through 1919
                    // become silence.
                    buffer.AsSpan(filled).Clear();
                    for (var written = 0; written < frames && !token.IsCancellationRequested;)
                    {
                        AlsaInterop.snd_pcm_wait(session.Handle, 100);
                        // Counts are in frames, so the pointer offset multiplies by bytesPerFrame.
                        // A positive result shorter than the remainder leaves the rest for the
                        // next pass.
                        var result = (long)AlsaInterop.snd_pcm_writei(session.Handle, data + written * bytesPerFrame, (nuint)(frames - written));
                        if (result >= 0)
                        {
                            written += (int)result;
                        }
                        else if (!TryRecover(session, (int)result))
                        {
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "ALSA playback for {Device} failed", _alsaName);
            _session.MarkFaulted();
            _faultLatch.TryPublish(Faulted, ex, _logger, "ALSA playback " + _alsaName + " faulted");
        }
    }
}
