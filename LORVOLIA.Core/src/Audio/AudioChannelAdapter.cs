namespace LORVOLIA.Core.Audio;

/// <summary>
/// In-memory channel adaptation between a device's channel count and what a consumer expects
/// (spec §13.1 last row): a mono device served to an L/R consumer can be fanned to both channels, and a
/// stereo capture served to a mono consumer can take just one channel or be downmixed. Mirrors
/// <see cref="AudioSampleRateAdapter"/> — cheap, lossless where it can be, and explicit where it
/// cannot (only 16-bit PCM is supported today, spec V1).
/// </summary>
public static class AudioChannelAdapter
{
    /// <summary>
    /// Adapts <paramref name="captured"/> so its channel count matches <paramref name="targetChannels"/>.
    /// Same channel count is a no-op; only mono↔stereo is supported — going <i>to</i> more channels than
    /// the source has, or between two counts that are both neither 1 nor 2, throws rather than pretending
    /// to upmix something it has no defensible way to spread out.
    /// </summary>
    /// <remarks>
    /// <paramref name="audioCaptureChannel"/> only matters for the stereo→mono case: an explicit "right"
    /// (<c>AudioCaptureChannels.RightPlus</c>) takes the right channel (a debug setting mirroring the device row's
    /// <c>audio_capture_channel</c>), anything else takes the left channel. Always outputs
    /// a fresh buffer when a conversion actually happens (never the input itself).
    /// </remarks>
    public static AudioBuffer Adapt(AudioBuffer captured, int targetChannels, string audioCaptureChannel)
    {
        int sourceChannels = captured.Format.Channels;
        // Checked before the equality shortcut, so even a no-op request with an unsupported count
        // such as 6 to 6 throws.
        if ((sourceChannels is not 1 and not 2) || (targetChannels is not 1 and not 2))
        {
            throw new ArgumentException(
                $"Only mono/stereo channel adaptation is supported (source {sourceChannels}, target {targetChannels}).");
        }

        if (sourceChannels == targetChannels)
        {
            // Returns the same instance, not a copy, so callers must not assume they own a fresh
            // buffer when counts already match.
            return captured;
        }

        // With both counts limited to 1 or 2 and unequal, a stereo source here always means a mono
        // target and vice versa.
        return sourceChannels == 2
            ? StereoToMono(captured, audioCaptureChannel)
            : MonoToStereo(captured);
    }

    /// <summary>
    /// Adapts a <i>wire</i> buffer (the documented canonical-rate mono or stereo format, spec §13.1) to
    /// exactly what a device's open format needs (<paramref name="deviceChannels"/> = its mix/preferred
    /// format's channel count): stereo→mono downmixes by averaging (the wire path has no per-device L/R
    /// channel setting, only <see cref="Adapt"/>'s debug path does), mono→stereo fans the same samples to
    /// both channels. Equal channel counts are a no-op.
    /// </summary>
    /// <param name="wireBuffer">A canonical-rate mono or stereo buffer off the wire.</param>
    /// <param name="deviceChannels">The open device/mix format's channel count (1 or 2).</param>
    /// <returns><paramref name="wireBuffer"/> itself when no conversion is needed, otherwise a fresh
    /// buffer in the device's channel count.</returns>
    /// <exception cref="ArgumentException">Either count isn't mono/stereo — the documented wire/device
    /// formats never reach there (spec §13.1's format is fixed across plugin versions).</exception>
    public static AudioBuffer AdaptToDeviceChannels(AudioBuffer wireBuffer, int deviceChannels)
    {
        int wireChannels = wireBuffer.Format.Channels;
        // Validated before the shortcut, as in Adapt, so an unsupported count throws even when
        // wire and device agree.
        if ((wireChannels is not 1 and not 2) || (deviceChannels is not 1 and not 2))
        {
            throw new ArgumentException(
                $"Only mono/stereo wire/device channel adaptation is supported (wire {wireChannels}, device {deviceChannels}).");
        }

        if (wireChannels == deviceChannels)
        {
            return wireBuffer;
        }

        // The wire path calls the averaging overload, never the single-channel pick, since it has
        // no L/R setting to honour.
        return wireChannels == 1
            ? MonoToStereo(wireBuffer)
            : StereoToMono(wireBuffer);
    }

    /// <summary>Stereo → mono: averages the L and R channel of every frame at the same sample rate, so a
    /// stereo source appearing mono sums the same signal once instead of doubling it.</summary>
    private static AudioBuffer StereoToMono(AudioBuffer captured)
    {
        ReadOnlySpan<byte> source = captured.Data.Span;
        // SampleCount is treated as frames here: each frame is 4 bytes, left then right, and the
        // output holds one 2-byte sample per frame.
        int stereoSamples = captured.SampleCount;
        byte[] monoBytes = new byte[stereoSamples * sizeof(short)];

        for (int i = 0; i < stereoSamples; i++)
        {
            short left = BitConverter.ToInt16(source.Slice(i * (2 * sizeof(short)), sizeof(short)));
            short right = BitConverter.ToInt16(source.Slice((i * (2 * sizeof(short))) + sizeof(short), sizeof(short)));
            // The sum is computed in int, so two full-scale samples cannot overflow; division
            // truncates toward zero, so left 3 and right 4 give 3, and -3 and -4 give -3.
            short averaged = (short)((left + right) / 2);
            // BitConverter uses machine byte order; this matches the 16-bit little-endian PCM
            // layout only on little-endian hosts.
            BitConverter.GetBytes(averaged).CopyTo(monoBytes.AsSpan(i * sizeof(short), sizeof(short)));
        }

        return new AudioBuffer(new AudioFormat(captured.Format.SampleRateHz, 1), monoBytes);
    }

    /// <summary>Stereo → mono by taking one channel of every frame at the same sample rate: the right
    /// channel for "right" (case-insensitively), the left channel otherwise.</summary>
    private static AudioBuffer StereoToMono(AudioBuffer captured, string audioCaptureChannel)
    {
        // Offset 2 selects the right sample inside each 4-byte frame; null, empty or any other
        // value falls back to offset 0, the left channel.
        int channelOffset = string.Equals(audioCaptureChannel, LORVOLIA.Contracts.Configuration.AudioCaptureChannels.RightPlus, StringComparison.OrdinalIgnoreCase)
            ? sizeof(short)
            : 0;

        ReadOnlySpan<byte> source = captured.Data.Span;
        int stereoSamples = captured.SampleCount;
        byte[] monoBytes = new byte[stereoSamples * sizeof(short)];

        for (int i = 0; i < stereoSamples; i++)
        {
            // Bytes are copied as they are, with no decoding, so the chosen channel passes through
            // bit-exact.
            source.Slice((i * (2 * sizeof(short))) + channelOffset, sizeof(short))
                .CopyTo(monoBytes.AsSpan(i * sizeof(short), sizeof(short)));
        }

        return new AudioBuffer(new AudioFormat(captured.Format.SampleRateHz, 1), monoBytes);
    }

    /// <summary>Mono → stereo: duplicates each mono sample into both channels of a new stereo frame
    /// at the same sample rate.</summary>
    private static AudioBuffer MonoToStereo(AudioBuffer captured)
    {
        ReadOnlySpan<byte> source = captured.Data.Span;
        int monoSamples = captured.SampleCount;
        // Output is twice the input size: a 1,000-sample mono buffer (2,000 bytes) becomes 4,000
        // bytes of stereo.
        byte[] stereoBytes = new byte[monoSamples * 2 * sizeof(short)];

        for (int i = 0; i < monoSamples; i++)
        {
            ReadOnlySpan<byte> sample = source.Slice(i * sizeof(short), sizeof(short));
            // The same two bytes go to the left slot and then to the right slot of frame i, so
            // both channels are identical.
            sample.CopyTo(stereoBytes.AsSpan(i * 2 * sizeof(short), sizeof(short)));
            sample.CopyTo(stereoBytes.AsSpan((i * 2 * sizeof(short)) + sizeof(short), sizeof(short)));
        }

        return new AudioBuffer(new AudioFormat(captured.Format.SampleRateHz, 2), stereoBytes);
    }
}
