/*
 * Writes and reads the fixed 32-byte header in front of a PCM audio payload in a binary frame.
 * WriteTo lays out four marker bytes, a version byte, stream kind, codec and channel count, then
 * four little-endian 32-bit fields and a 64-bit timestamp; ToFrame allocates header plus payload
 * in one array. TryParse reverses that layout and rejects short frames, a wrong marker or version,
 * a stream kind other than 1 or 2, a codec other than Pcm16 and a channel count other than 1 or 2.
 * It returns the rest of the frame as the payload without checking its length against
 * ExpectedPayloadBytes.
 */
using System;
using System.Buffers.Binary;

namespace LORVOLIA.Contracts.Protocol.Control;

public readonly record struct AudioFrameHeader(
    AudioStreamKind StreamKind,
    AudioCodec Codec,
    byte Channels,
    uint StreamId,
    uint SampleRateHz,
    uint SampleCount,
    uint Sequence,
    ulong TimestampUs)
{
    /// <summary>
    /// Layout: bytes 0-3 marker, 4 version, 5 kind, 6 codec, 7 channels, then StreamId at 8,
    /// SampleRateHz at 12, SampleCount at 16, Sequence at 20, and TimestampUs at 24-31.
    /// </summary>
    public const int SizeBytes = 32;
    public const byte CurrentVersion = 1;

    public void WriteTo(Span<byte> destination)
    {
        // Only a minimum length is required; bytes past offset 32 in a larger destination are left
        // untouched.
        if (destination.Length < SizeBytes)
        {
            throw new ArgumentException(
                $"Audio frame header requires {SizeBytes} bytes; destination has {destination.Length}.",
                nameof(destination));
        }

        destination[0] = (byte)'C';
        destination[1] = (byte)'4';
        destination[2] = (byte)'O';
        destination[3] = (byte)'A';
        destination[4] = CurrentVersion;
        destination[5] = (byte)StreamKind;
        destination[6] = (byte)Codec;
        destination[7] = Channels;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8), StreamId);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(12), SampleRateHz);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(16), SampleCount);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(20), Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(24), TimestampUs);
    }

    public byte[] ToFrame(ReadOnlySpan<byte> payload)
    {
        byte[] buffer = new byte[SizeBytes + payload.Length];
        WriteTo(buffer);
        // The payload starts right after the header at offset 32, so an empty payload yields a
        // 32-byte array.
        payload.CopyTo(buffer.AsSpan(SizeBytes));
        return buffer;
    }

    public static bool TryParse(ReadOnlySpan<byte> frame, out AudioFrameHeader header, out ReadOnlySpan<byte> payload)
    {
        // The out values are reset first so that every false return leaves them at their defaults.
        header = default;
        payload = default;

        if (frame.Length < SizeBytes)
        {
            return false;
        }

        if (frame[0] != (byte)'C' ||
            frame[1] != (byte)'4' ||
            frame[2] != (byte)'O' ||
            frame[3] != (byte)'A')
        {
            return false;
        }

        if (frame[4] != CurrentVersion)
        {
            return false;
        }

        AudioStreamKind streamKind = (AudioStreamKind)frame[5];
        // Checked on the raw byte, because casting any byte to the enum succeeds even when no
        // member has that value.
        if ((byte)streamKind is not (1 or 2))
        {
            return false;
        }

        AudioCodec codec = (AudioCodec)frame[6];
        if (codec != AudioCodec.Pcm16)
        {
            return false;
        }

        byte channels = frame[7];
        if (channels is not (1 or 2))
        {
            return false;
        }

        header = new AudioFrameHeader(
            streamKind,
            codec,
            channels,
            BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(8)),
            BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(12)),
            BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(16)),
            BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(20)),
            BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(24)));
        // A slice over the caller's buffer, not a copy, so it is valid only as long as that
        // buffer; it may be empty.
        payload = frame.Slice(SizeBytes);
        return true;
    }

    /// <summary>
    /// For example, 480 samples in stereo Pcm16 give 480 * 2 * 2 = 1920 bytes; checked throws
    /// OverflowException instead of wrapping when the product exceeds int.MaxValue, and any other
    /// codec yields 0.
    /// </summary>
    public int ExpectedPayloadBytes => Codec == AudioCodec.Pcm16
        ? checked((int)(SampleCount * Channels * sizeof(short)))
        : 0;
}
