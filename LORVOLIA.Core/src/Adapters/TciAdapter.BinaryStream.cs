using System.Buffers.Binary;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// ExpertSDR-style TCI binary-stream header: little-endian 32-bit fields (IQ, RX audio,
/// TX audio and TX chrono streams). Only the leading eight fields are interpreted.
/// </summary>
public readonly record struct TciBinaryHeader(
    uint Receiver, uint SampleRate, uint SampleFormat, uint Codec, uint Crc, uint Length,
    uint StreamKind, uint Channels)
{
    /// <summary>
    /// The header occupies 64 bytes, but only the first 32 bytes (eight fields) are read. The rest
    /// is not parsed.
    /// </summary>
    public const int SizeBytes = 64;

    public const uint StreamKindIq = 0;
    public const uint StreamKindRxAudio = 1;
    public const uint StreamKindTxAudio = 2;
    public const uint StreamKindTxChrono = 3;

    public const uint SampleFormatInt16 = 0;
    public const uint SampleFormatFloat32 = 3;

    /// <summary>
    /// Parses a message whose first 64 bytes are the header; anything shorter is
    /// not a header and false is returned.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> message, out TciBinaryHeader header)
    {
        header = default;
        // A message shorter than the header size yields false and leaves the header as default.
        if (message.Length < SizeBytes) return false;
        // Each field is read at offset 4·i as a little-endian uint, independent of the host's byte
        // order.
        header = new TciBinaryHeader(
            BinaryPrimitives.ReadUInt32LittleEndian(message[0..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[4..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[12..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[20..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[24..]),
            BinaryPrimitives.ReadUInt32LittleEndian(message[28..]));
        return true;
    }
}
