namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// One projected TCI message: <see cref="Key"/> is the semantic event kind;
/// <see cref="Line"/> is the wire payload body.
/// </summary>
public readonly record struct TciProjectedMessage(string Key, string Line);
