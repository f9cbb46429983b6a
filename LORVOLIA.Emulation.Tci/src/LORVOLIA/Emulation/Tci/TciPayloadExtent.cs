namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// The agreed valid byte-extent of a streamed audio payload.
/// </summary>
public readonly record struct TciPayloadExtent(int ValidBytes, TciPayloadAgreement Agreement);
