global using StateBroadcast = LORVOLIA.Core.Hub.BroadcastScope;
global using StateChangeSet = LORVOLIA.Core.Hub.BroadcastScope;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// What a state broadcast is about: one radio and the change categories it saw, or (the default)
/// every radio. The parts of RadioGroup also call it StateChangeSet and StateBroadcast.
/// </summary>
public readonly record struct BroadcastScope(
    string? RadioId,
    IReadOnlyList<string>? ChangedProperties,
    IReadOnlyList<string>? GroupChanges)
{
    public static BroadcastScope ForRadio(string radioId, IReadOnlyList<string> categories) =>
        new(radioId, categories, null);

    public static BroadcastScope ForAllRadios() => default;

    /// <summary>A whole-group broadcast tagged with why it was sent (for example "master-transferred").</summary>
    public static BroadcastScope FromReason(string reason) => new(null, null, [reason]);

    public string? TargetRadioId() => RadioId;
}
