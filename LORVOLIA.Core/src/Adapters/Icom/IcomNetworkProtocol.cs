using System;
using System.Buffers.Binary;
using System.Text;

namespace LORVOLIA.Core.Adapters.Icom;

// Wire layout used by IcomUdpStream and IcomNetworkAdapter. All numbers are little-endian.
//
// Header (16 bytes, every packet):
//   0  uint32 length    whole packet, header included
//   4  uint16 type      0 Data, 1 Disconnect, 3 AreYouThere, 4 IAmHere, 5 AreYouReady,
//                       6 IAmReady, 7 Ping, 8 Idle
//   6  uint16 sequence  stamped by the sending stream on sequenced packets (builders write 0)
//   8  uint32 sentId    the sender's stream id
//  12  uint32 rcvdId    the receiver's stream id (0 until the sender has learned it)
//
// Handshake: AreYouThere (rcvdId 0) -> IAmHere (tells the id) -> AreYouReady -> IAmReady.
// Ping (21 bytes): 16 byte flag (0 request, 1 reply), 17 uint32 time in ms; the reply echoes the
// request's sequence and time. Idle and Disconnect are the header alone.
//
// Data packets carry, after the header: 16 byte kind, 17 byte 0, 18 uint16 inner sequence, then:
//   0x10 Login (70)        20 uint16 requestId, 22 user[16], 38 password[16], 54 client name[16]
//   0x11 Token (28)        20 uint16 requestId, 22 byte op (2 request, 5 renew, 1 release), 23 0,
//                          24 uint32 token
//   0x12 AuthResult (32)   20 uint16 requestId, 22 byte op (0 login, else the token op), 23 0,
//                          24 uint32 token (0 = unchanged), 28 uint32 error (0 = accepted)
//   0x13 Capabilities (44) 20 uint16 CI-V address, 22 MAC[6], 28 radio name[16]
//   0x14 StreamRequest (74) 20 uint16 requestId, 22 uint16 CI-V address, 24 uint32 token, 28 MAC[6],
//                          34 uint16 client CI-V port, 36 uint16 client audio port,
//                          38 uint32 sample rate, 42 user[16], 58 radio name[16]
//   0x15 StreamReply (30)  20 uint16 requestId, 22 uint16 radio CI-V port, 24 uint16 radio audio
//                          port, 26 uint32 error
//   0x20 OpenClose (21)    20 byte 0 open, 1 close (CI-V stream)
//   0x21 CivData (22 + n)  20 uint16 n, 22 n bytes of raw CI-V (FE FE to from ... FD)
//
// Text fields are fixed 16 bytes, UTF-8, zero padded, cut at 16 bytes. User name and password
// are sent encoded, reversibly: byte i of the padded field is XORed with (0xA5 + 29 * i) & 0xFF,
// and decoding is the same XOR.

/// <summary>Builds and parses the packets of the Icom network link (layout above).</summary>
internal static class IcomNetworkProtocol
{
    public const int HeaderLength = 16;
    public const ushort TypeData = 0, TypeDisconnect = 1, TypeAreYouThere = 3, TypeIAmHere = 4,
        TypeAreYouReady = 5, TypeIAmReady = 6, TypePing = 7, TypeIdle = 8;
    public const byte KindLogin = 0x10, KindToken = 0x11, KindAuthResult = 0x12, KindCapabilities = 0x13,
        KindStreamRequest = 0x14, KindStreamReply = 0x15, KindOpenClose = 0x20, KindCivData = 0x21;
    private const int TextLength = 16;

    /// <summary>A header-only packet (handshake, idle, disconnect).</summary>
    public static byte[] BuildControl(ushort type, ushort sequence, uint localId, uint remoteId)
    {
        return NewPacket(HeaderLength, type, sequence, localId, remoteId);
    }

    public static byte[] BuildPing(bool reply, ushort sequence, uint timeMs, uint localId, uint remoteId)
    {
        byte[] p = NewPacket(21, TypePing, sequence, localId, remoteId);
        p[16] = reply ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(17), timeMs);
        return p;
    }

    public static byte[] BuildLogin(string username, string password, string clientName, ushort sequence,
        ushort innerSeq, ushort requestId, uint localId, uint remoteId)
    {
        byte[] p = NewData(70, KindLogin, sequence, innerSeq, localId, remoteId);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(20), requestId);
        WriteText(p, 22, username, true);
        WriteText(p, 38, password, true);
        WriteText(p, 54, clientName, false);
        return p;
    }

    /// <summary>Token request (op 2), renewal (op 5) or release (op 1).</summary>
    public static byte[] BuildToken(byte operation, ushort sequence, ushort innerSeq, ushort requestId,
        uint token, uint localId, uint remoteId)
    {
        byte[] p = NewData(28, KindToken, sequence, innerSeq, localId, remoteId);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(20), requestId);
        p[22] = operation;
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(24), token);
        return p;
    }

    public static byte[] BuildStreamRequest(ushort sequence, ushort innerSeq, ushort requestId, uint token,
        string username, string rigName, ushort civAddress, byte[] mac, ushort civPort, ushort audioPort,
        uint sampleRate, uint localId, uint remoteId)
    {
        byte[] p = NewData(74, KindStreamRequest, sequence, innerSeq, localId, remoteId);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(20), requestId);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(22), civAddress);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(24), token);
        mac.AsSpan(0, Math.Min(mac.Length, 6)).CopyTo(p.AsSpan(28));
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(34), civPort);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(36), audioPort);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(38), sampleRate);
        WriteText(p, 42, username, false);
        WriteText(p, 58, rigName, false);
        return p;
    }

    /// <summary>Opens (close = false) or closes the CI-V stream.</summary>
    public static byte[] BuildOpenClose(bool close, ushort sequence, ushort innerSeq, uint localId, uint remoteId)
    {
        byte[] p = NewData(21, KindOpenClose, sequence, innerSeq, localId, remoteId);
        p[20] = close ? (byte)1 : (byte)0;
        return p;
    }

    /// <summary>Wraps raw CI-V bytes in a data packet.</summary>
    public static byte[] BuildCivData(byte[] civ, ushort sequence, ushort innerSeq, uint localId, uint remoteId)
    {
        byte[] p = NewData(22 + civ.Length, KindCivData, sequence, innerSeq, localId, remoteId);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(20), (ushort)civ.Length);
        civ.CopyTo(p, 22);
        return p;
    }

    /// <summary>Reads a packet's header; false when it is too short or its length field is wrong.</summary>
    public static bool TryReadHeader(byte[] packet, out ushort type, out ushort sequence, out uint sentId, out uint rcvdId)
    {
        type = sequence = 0;
        sentId = rcvdId = 0;
        if (packet.Length < HeaderLength || BinaryPrimitives.ReadUInt32LittleEndian(packet) != packet.Length)
        {
            return false;
        }

        type = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(4));
        sequence = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(6));
        sentId = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(8));
        rcvdId = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(12));
        return true;
    }

    public static bool TryReadAuthResult(byte[] payload, out uint token, out ushort requestId, out uint error)
    {
        token = error = 0;
        requestId = 0;
        if (!IsData(payload, KindAuthResult, 32))
        {
            return false;
        }

        requestId = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(20));
        token = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(24));
        error = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(28));
        return true;
    }

    public static bool TryReadCapabilities(byte[] payload, out ushort civAddress, out byte[] mac, out string radioName)
    {
        civAddress = 0;
        mac = Array.Empty<byte>();
        radioName = string.Empty;
        if (!IsData(payload, KindCapabilities, 44))
        {
            return false;
        }

        civAddress = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(20));
        mac = payload.AsSpan(22, 6).ToArray();
        radioName = ReadText(payload, 28);
        return true;
    }

    public static bool TryExtractCivPayload(byte[] payload, out byte[] civ)
    {
        civ = Array.Empty<byte>();
        if (!IsData(payload, KindCivData, 22))
        {
            return false;
        }

        int length = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(20));
        if (22 + length > payload.Length)
        {
            return false;
        }

        civ = payload.AsSpan(22, length).ToArray();
        return true;
    }

    /// <summary>Encodes or decodes a credential field in place (the XOR is its own inverse).</summary>
    private static void XorCredential(Span<byte> field)
    {
        for (int i = 0; i < field.Length; i++)
        {
            field[i] ^= (byte)(0xA5 + 29 * i);
        }
    }

    private static bool IsData(byte[] packet, byte kind, int minLength)
    {
        return packet.Length >= minLength
            && TryReadHeader(packet, out ushort type, out _, out _, out _)
            && type == TypeData
            && packet[16] == kind;
    }

    private static byte[] NewPacket(int length, ushort type, ushort sequence, uint localId, uint remoteId)
    {
        byte[] p = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), type);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(8), localId);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(12), remoteId);
        return p;
    }

    private static byte[] NewData(int length, byte kind, ushort sequence, ushort innerSeq, uint localId, uint remoteId)
    {
        byte[] p = NewPacket(length, TypeData, sequence, localId, remoteId);
        p[16] = kind;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(18), innerSeq);
        return p;
    }

    private static void WriteText(byte[] packet, int offset, string? text, bool encode)
    {
        Span<byte> field = packet.AsSpan(offset, TextLength);
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        bytes.AsSpan(0, Math.Min(bytes.Length, TextLength)).CopyTo(field);
        if (encode)
        {
            XorCredential(field);
        }
    }

    private static string ReadText(byte[] packet, int offset)
    {
        ReadOnlySpan<byte> field = packet.AsSpan(offset, TextLength);
        int end = field.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? field : field[..end]);
    }
}
