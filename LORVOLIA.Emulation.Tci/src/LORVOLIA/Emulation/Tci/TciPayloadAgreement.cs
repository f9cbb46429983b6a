/*
 * How a payload's actual length compares with its declared length.
 */
namespace LORVOLIA.Emulation.Tci;

public enum TciPayloadAgreement { Exact = 0, LongerThanDeclared = 1, ShorterThanDeclared = 2 }
