/*
 * Maps between 16-bit little-endian samples and the TCI sample formats in both directions. Convert
 * widens samples for sending and ConvertToInt16 narrows received payloads. Both step through the
 * buffer by BytesPerSample and hand each sample to WriteSample or ReadSample. Int16 is copied
 * straight through in both directions, so those helpers never see it.
 */
using System.Buffers.Binary;
using LORVOLIA.Core.Audio;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// Converts our normalized internal PCM16 audio to the formats advertised by modern TCI clients.
/// 24-bit audio uses three little-endian bytes and 32-bit integers use the high 16 bits.
/// </summary>
public static class TciAudioSampleFormatConverter
{
    /// <summary>
    /// Int32 and Float32 both take 4 bytes. An undefined enum value throws here, before either
    /// conversion allocates its output.
    /// </summary>
    public static int BytesPerSample(TciSampleFormat format) => format switch
    {
        TciSampleFormat.Int16 => 2,
        TciSampleFormat.Int24 => 3,
        TciSampleFormat.Int32 => 4,
        TciSampleFormat.Float32 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown TCI sample format"),
    };

    public static byte[] Convert(AudioBuffer buffer, TciSampleFormat format)
    {
        if (format == TciSampleFormat.Int16) return buffer.Data.ToArray();
        var source = buffer.Data.Span;
        // A trailing odd byte in the source is dropped by the integer division.
        var sampleCount = source.Length / 2;
        var output = new byte[sampleCount * BytesPerSample(format)];
        for (var index = 0; index < sampleCount; index++)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(
                source.Slice(index * 2, 2));
            WriteSample(output.AsSpan(index * BytesPerSample(format)), sample, format);
        }
        return output;
    }

    public static byte[] ConvertToInt16(ReadOnlySpan<byte> payload, TciSampleFormat format)
    {
        if (format == TciSampleFormat.Int16) return payload.ToArray();
        var stride = BytesPerSample(format);
        // A partial sample at the end of the payload is ignored, for example 10 bytes of Int24
        // yield 3 samples.
        var sampleCount = payload.Length / stride;
        var output = new byte[sampleCount * 2];
        for (var index = 0; index < sampleCount; index++)
        {
            var sample = ReadSample(payload.Slice(index * stride, stride), format);
            BinaryPrimitives.WriteInt16LittleEndian(
                output.AsSpan(index * 2, 2), sample);
        }
        return output;
    }

    /// <summary>
    /// Float32 is clamped before rounding, so 1.0 becomes 32767 instead of overflowing and -1.0
    /// becomes -32768. The Int32 arithmetic shift preserves the sign.
    /// </summary>
    private static short ReadSample(ReadOnlySpan<byte> bytes, TciSampleFormat format) => format switch
    {
        TciSampleFormat.Int24 => ReadInt24ToInt16(bytes),
        TciSampleFormat.Int32 => (short)(BinaryPrimitives.ReadInt32LittleEndian(bytes) >> 16),
        TciSampleFormat.Float32 => (short)Math.Round(Math.Clamp(BinaryPrimitives.ReadSingleLittleEndian(bytes) * 32768f,
            short.MinValue, short.MaxValue)),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown TCI sample format"),
    };

    private static void WriteSample(Span<byte> bytes, short sample, TciSampleFormat format)
    {
        switch (format)
        {
            case TciSampleFormat.Int24:
                // Example: 0x1234 becomes 0x123400 and is written as 00 34 12. A negative sample
                // is sign-filled by the shift, and only its low three bytes are kept.
                var value24 = sample << 8;
                bytes[0] = (byte)value24;
                bytes[1] = (byte)(value24 >> 8);
                bytes[2] = (byte)(value24 >> 16);
                return;
            case TciSampleFormat.Int32:
                BinaryPrimitives.WriteInt32LittleEndian(bytes, sample << 16);
                return;
            case TciSampleFormat.Float32:
                // Dividing by 32768 maps -32768 to exactly -1.0 and 16384 to 0.5, the inverse of
                // the scaling in ReadSample.
                BinaryPrimitives.WriteSingleLittleEndian(bytes, sample / 32768f);
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, "unknown TCI sample format");
        }
    }

    private static short ReadInt24ToInt16(ReadOnlySpan<byte> bytes)
    {
        // Example: the bytes 00 FF FF assemble to 0xFFFF00, sign-extend to -256, and the shift
        // then gives -1.
        var value = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16);
        if ((value & 0x00800000) != 0) value |= unchecked((int)0xFF000000); // sign-extend
        return (short)(value >> 8); // keep the most significant 16 bits
    }
}
