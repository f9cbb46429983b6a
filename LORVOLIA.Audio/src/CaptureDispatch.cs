using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio;

/// <summary>
/// Background dispatch loop that drains a capture <see cref="AudioRingBuffer"/> and delivers
/// <see cref="AudioBuffer"/> chunks of at most one chunk duration downstream.
/// </summary>
/// <remarks>
/// Extracted as a shared static helper because this dispatch-thread
/// shape -- capture loop consuming a ring buffer and delivering synthesized
/// <see cref="AudioBuffer"/> records, waiting only on the cancellation token's wait handle --
/// is shared by the runtime adapters.
/// The caller owns <see cref="CancellationTokenSource"/> lifetime: it creates the token, holds
/// the disposable source, and cancels it when its own stop path runs, while this helper only
/// observes the token.
/// </remarks>
public static class CaptureDispatch
{
    /// <summary>Default chunk cadence: 100 ms of samples.</summary>
    public const int DefaultChunkMilliseconds = 100;

    /// <summary>Cooperative idle wait, in milliseconds, while the ring buffer is empty.</summary>
    public const int IdleWaitMilliseconds = 10;

    /// <summary>
    /// Drains <paramref name="ring"/> until <paramref name="ct"/> is cancelled, delivering
    /// chunks of up to <paramref name="chunkMilliseconds"/> of audio.
    /// </summary>
    /// <param name="ring">The capture ring buffer to drain.</param>
    /// <param name="format">Format stamped on every delivered buffer.</param>
    /// <param name="deliver">Receives each delivered chunk.</param>
    /// <param name="ct">Cancellation token observed by the dispatch loop.</param>
    /// <param name="chunkMilliseconds">Chunk size in milliseconds (default 100).</param>
    public static void Run(
        AudioRingBuffer ring,
        AudioFormat format,
        Action<AudioBuffer> deliver,
        CancellationToken ct,
        int chunkMilliseconds = DefaultChunkMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(ring);
        ArgumentNullException.ThrowIfNull(deliver);

        var chunkBytes = ChunkBytes(format, chunkMilliseconds);
        var scratch = new byte[chunkBytes];

        // Cancellation is checked only between iterations, so a slow deliver call delays stop
        // until it returns.
        while (!ct.IsCancellationRequested)
        {
            var read = ring.Read(scratch);
            if (read > 0)
            {
                // Each delivery gets its own array because scratch is reused on the next read;
                // handing out scratch would let later reads overwrite data already delivered.
                var copy = new byte[read];
                Array.Copy(scratch, copy, read);
                deliver(new AudioBuffer(format, copy));
            }
            else
            {
                // Waiting on the token's handle lets cancellation wake the loop at once instead of
                // after the full 10 ms.
                ct.WaitHandle.WaitOne(IdleWaitMilliseconds);
            }
        }
    }

    /// <summary>
    /// Byte size of one chunk for the given format and cadence: frame-aligned 16-bit samples,
    /// at least one frame. 100 ms at 48 kHz stereo is 19200 bytes.
    /// </summary>
    public static int ChunkBytes(AudioFormat format, int chunkMilliseconds)
    {
        var frameBytes = Math.Max(format.Channels, 1) * sizeof(short);
        // The long cast keeps rate*frame*ms from overflowing int before the divide by 1000. Zero
        // or negative inputs are clamped to 1.
        var raw = (int)((long)Math.Max(format.SampleRateHz, 1) * frameBytes * Math.Max(chunkMilliseconds, 1) / 1000);
        // Round down to whole frames so no delivered chunk splits a sample frame. Example: 44100
        // Hz mono at 10 ms gives raw 882 bytes, already frame-aligned.
        return Math.Max(raw - (raw % frameBytes), frameBytes);
    }
}
