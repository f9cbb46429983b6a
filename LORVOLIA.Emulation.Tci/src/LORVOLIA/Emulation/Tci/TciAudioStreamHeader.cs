using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// The 64-byte TCI audio-stream header: eight uint32 LE fields (Receiver,
/// SampleRate, SampleFormat, Codec, Crc, Length, StreamKind, Channels)
/// followed by eight reserved zero fields.
/// </summary>
public readonly record struct TciAudioStreamHeader(uint Receiver, uint SampleRate, TciSampleFormat SampleFormat,
    uint Codec, uint Crc, uint Length, TciStreamKind StreamKind, uint Channels)
{
    /// <summary>Header size in bytes.</summary>
    public const int Size = 64; // 16 uint32 fields

    /// <summary>Writes this header's 64-byte LE layout into <paramref name="destination"/> (must be ≥ 64 bytes).</summary>
    public void WriteTo(Span<byte> destination)
    {
        // Checked before any write so a short buffer fails with an exception instead of leaving a
        // partly written header.
        if (destination.Length < Size)
            throw new ArgumentException($"{LookupCache.ce(1174713941)}{Size}{LookupCache.ce(1174713969)}", LookupCache.ce(1174714244));

        // Offsets are field index times 4: Receiver at 0, SampleRate at 4, up to Channels at 28;
        // TryParse reads the same offsets, so both must change together.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[0..4], Receiver);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..8], SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..12], (uint)SampleFormat);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[12..16], Codec);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..20], Crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..24], Length);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..28], (uint)StreamKind);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[28..32], Channels);
        // Reserved[8] — zeroes
        for (var field = 8; field < 16; field++)
            BinaryPrimitives.WriteUInt32LittleEndian(destination[(field * 4)..(field * 4 + 4)], 0u);
    }

    /// <summary>The full binary wire frame: this header followed by the payload bytes.</summary>
    public byte[] ToFrame(ReadOnlySpan<byte> payload)
    {
        // Frame size is 64 plus the payload, e.g. a 960-byte payload gives a 1024-byte frame; an
        // empty payload gives a header-only frame.
        var frame = new byte[Size + payload.Length];
        WriteTo(frame);
        // The payload starts right after the fixed header at offset 64.
        payload.CopyTo(frame.AsSpan(Size));
        return frame;
    }

    /// <summary>Parses a full binary frame: the leading 64-byte header and the trailing payload slice.</summary>
    public static bool TryParse(ReadOnlySpan<byte> frame, out TciAudioStreamHeader header, out ReadOnlySpan<byte> payload)
    {
        // Outputs are defaulted first so every false return leaves them empty.
        header = default;
        payload = default;
        if (frame.Length < Size)
            return false;

        var receiver = BinaryPrimitives.ReadUInt32LittleEndian(frame[0..4]);
        var sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(frame[4..8]);
        var sampleFormat = BinaryPrimitives.ReadUInt32LittleEndian(frame[8..12]);
        var codec = BinaryPrimitives.ReadUInt32LittleEndian(frame[12..16]);
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(frame[16..20]);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(frame[20..24]);
        var streamKind = BinaryPrimitives.ReadUInt32LittleEndian(frame[24..28]);
        var channels = BinaryPrimitives.ReadUInt32LittleEndian(frame[28..32]);

        // Frames whose format or stream-kind value is not a defined enum member are refused rather
        // than cast to an unnamed value.
        if (!Enum.IsDefined(typeof(TciSampleFormat), sampleFormat) ||
            !Enum.IsDefined(typeof(TciStreamKind), streamKind))
            return false;

        header = new TciAudioStreamHeader(receiver, sampleRate, (TciSampleFormat)sampleFormat,
            codec, crc, length, (TciStreamKind)streamKind, channels);
        // The payload is a slice of the caller's span, not a copy, so it is valid only while that
        // buffer is; the Length field is not checked against it.
        payload = frame[Size..];
        return true;
    }
}
