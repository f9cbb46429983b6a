using System;
using System.Diagnostics;

namespace LORVOLIA.Core.Audio;

/// <summary>
/// Keeps an upstream audio buffer and the consumer's sample clock aligned by compensating
/// clock skew one frame at a time. The real time elapsed between Process calls sets the
/// reference frame count at the format's sample rate; the producer's buffers carry their own
/// frame count from a clock that may be slightly faster or slower. If the producer runs ahead,
/// the accumulated deficit grows and we eventually drop a frame from the middle of the buffer
/// to bring the two clocks back into alignment. If the producer runs behind, the deficit goes
/// negative and we duplicate the middle frame to pad it forward.
/// </summary>
/// <remarks>
/// Time accounting is cumulative floating point so that short, per-call deltas add up to
/// sub-sample precision over time rather than rounding to zero.
/// </remarks>
public sealed class DriftCompensator
{
    private readonly AudioFormat targetFormat;

    private double producedFrames;

    private long consumedFrames;

    /// <summary>
    /// Creates a compensator whose reference time base runs at <paramref name="format"/>'s sample rate.
    /// </summary>
    /// <param name="format">The format of the PCM this compensator will be fed. Its sample rate sets the reference clock.</param>
    public DriftCompensator(AudioFormat format)
    {
        targetFormat = format;
    }

    /// <summary>
    /// Gets the total number of frames dropped from the buffers over the life of this compensator.
    /// </summary>
    public long FramesDropped { get; private set; }

    /// <summary>
    /// Gets the total number of padding frames inserted into the buffers over the life of this compensator.
    /// </summary>
    public long FramesInserted { get; private set; }

    /// <summary>
    /// Accounts for a new producer buffer and its corresponding elapsed time, then returns that buffer adjusted (middle frame
    /// dropped, or duplicated to pad it forward) to keep the producer and consumer sample clocks aligned.
    /// </summary>
    /// <param name="buffer">The producer's buffer, already in <see cref="AudioFormat"/> matching the constructor format.</param>
    /// <param name="elapsedSincePrevious">Real time elapsed since the previous Process call. A <see cref="TimeSpan.Zero"/> value adds only the producer's samples.</param>
    /// <returns>The buffer unchanged when the clocks are aligned, otherwise the buffer with frames dropped from or duplicated at its middle.</returns>
    /// <exception cref="ArgumentException">The buffer's format sample rate or channel count does not match the constructor format.</exception>
    public AudioBuffer Process(AudioBuffer buffer, TimeSpan elapsedSincePrevious)
    {
        if (buffer.Format.SampleRateHz != targetFormat.SampleRateHz || buffer.Format.Channels != targetFormat.Channels)
        {
            throw new ArgumentException(
                $"Buffer format {buffer.Format.SampleRateHz} Hz/{buffer.Format.Channels}ch does not match compensator "
                    + $"{targetFormat.SampleRateHz} Hz/{targetFormat.Channels}ch",
                nameof(buffer));
        }

        // Zero or negative elapsed time adds nothing to the reference count, so the time total
        // never decreases.
        if (elapsedSincePrevious > TimeSpan.Zero)
        {
            // This stays fractional so that short intervals still add up over time.
            producedFrames += elapsedSincePrevious.TotalSeconds * targetFormat.SampleRateHz;
        }

        consumedFrames += buffer.SampleCount;
        var current = buffer;
        while (true)
        {
            // Positive means the buffers have delivered more frames than real time allows, so a
            // frame is dropped; negative means too few, so one is inserted. Each pass moves the
            // deficit by exactly one, leaving it strictly between -1 and 1 on exit. For example,
            // at 48000 Hz, 10 ms adds 480 reference frames; a 481-frame buffer gives a deficit of
            // 1 and comes back with 480 frames.
            var deficit = consumedFrames - producedFrames;
            // The sample-count check stops the loop once the buffer is empty; any deficit still
            // left carries over to later calls.
            if (deficit >= 1.0 && current.SampleCount > 0)
            {
                current = Drop(current);
                consumedFrames--;
                this.FramesDropped++;
            }
            else if (deficit <= -1.0)
            {
                current = Insert(current);
                consumedFrames++;
                this.FramesInserted++;
            }
            else
            {
                break;
            }
        }

        return current;
    }

    private static AudioBuffer Drop(AudioBuffer buffer)
    {
        // Drop the middle frame (channels * 2 bytes).
        var frameBytes = buffer.Format.Channels * sizeof(short);
        // Dividing before multiplying keeps the offset on a frame boundary. For example, 5 stereo
        // frames give 2 * 4 = 8 bytes, which is the start of frame 2.
        var middle = buffer.SampleCount / 2 * frameBytes;
        var newBytes = new byte[buffer.Data.Length - frameBytes];
        buffer.Data.Span[..middle].CopyTo(newBytes);
        buffer.Data.Span[(middle + frameBytes)..].CopyTo(newBytes.AsSpan(middle));
        return new AudioBuffer(buffer.Format, newBytes);
    }

    private static AudioBuffer Insert(AudioBuffer buffer)
    {
        // Duplicate the middle frame (channels * 2 bytes).
        var frameBytes = buffer.Format.Channels * sizeof(short);
        // An empty buffer has no middle frame to copy, so a single zero-filled frame is returned
        // instead.
        if (buffer.SampleCount == 0)
        {
            return new AudioBuffer(buffer.Format, new byte[frameBytes]);
        }

        var middle = buffer.SampleCount / 2 * frameBytes;
        var newBytes = new byte[buffer.Data.Length + frameBytes];
        buffer.Data.Span[..middle].CopyTo(newBytes);
        // The middle frame is written twice, once here and once on the next line, which shifts the
        // rest of the buffer one frame later.
        buffer.Data.Span.Slice(middle, frameBytes).CopyTo(newBytes.AsSpan(middle, frameBytes));
        buffer.Data.Span.Slice(middle, frameBytes).CopyTo(newBytes.AsSpan(middle + frameBytes, frameBytes));
        buffer.Data.Span[(middle + frameBytes)..].CopyTo(newBytes.AsSpan(middle + 2 * frameBytes));
        return new AudioBuffer(buffer.Format, newBytes);
    }
}
