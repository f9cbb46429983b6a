namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// A radio projection: the <see cref="Messages"/> to emit and the
/// <see cref="Degradations"/> encountered while projecting.
/// </summary>
public sealed record TciProjection(
    IReadOnlyList<TciProjectedMessage> Messages,
    IReadOnlyList<string> Degradations);
