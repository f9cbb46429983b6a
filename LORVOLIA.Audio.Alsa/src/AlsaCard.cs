using System;

namespace LORVOLIA.Audio.Alsa;

/// <summary>A sound card that exposes ALSA devices.</summary>
public sealed record AlsaCard(int Index, string Id, string Name)
{
    /// <summary>The card id in normalized form; the id itself until set.</summary>
    public string StableId { get; init; } = Id;
}
