/*
 * Two byte-backed enums label an audio stream's kind and its codec.
 */
namespace LORVOLIA.Contracts.Protocol.Control;

public enum AudioStreamKind : byte
{
    RxAudio = 1,
    TxAudio = 2,
}

public enum AudioCodec : byte
{
    Pcm16 = 0,
}
