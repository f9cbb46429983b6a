/*
 * Sample formats and stream kinds, each member with an explicit uint value.
 */
namespace LORVOLIA.Emulation.Tci;

public enum TciSampleFormat : uint
{
    Int16 = 0, Int24 = 1, Int32 = 2, Float32 = 3,
}

public enum TciStreamKind : uint
{
    Iq = 0, RxAudio = 1, TxAudio = 2, TxChrono = 3, LineOut = 4,
}
