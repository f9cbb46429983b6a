using System;
using System.Collections.Generic;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Carries a radio state update: the radio id, the old and new state, and the names of the
/// properties that changed.
/// </summary>
public class RadioStateChangedEventArgs : EventArgs
{
    private readonly string _radioId;
    private readonly RadioState _oldState;
    private readonly RadioState _newState;
    private readonly IReadOnlyList<string> _changedProperties;

    public RadioStateChangedEventArgs(
        string radioId,
        RadioState oldState,
        RadioState newState,
        IReadOnlyList<string>? changedProperties = null)
    {
        _radioId = radioId;
        _oldState = oldState;
        _newState = newState;
        // A null list becomes an empty array, so ChangedProperties is never null and
        // IsMeteringOnly reads false rather than throwing.
        _changedProperties = changedProperties ?? Array.Empty<string>();
    }

    public string RadioId => _radioId;
    public RadioState OldState => _oldState;
    public RadioState NewState => _newState;
    public IReadOnlyList<string> ChangedProperties => _changedProperties;

    /// <summary>
    /// True when every changed property is a <c>Metering*</c> value and nothing else changed.
    /// Returns false when there are no changes.
    /// </summary>
    public bool IsMeteringOnly => IsMeteringOnlyChangeSet(ChangedProperties);

    /// <summary>
    /// True when every name in <paramref name="changedProperties"/> starts with the literal
    /// "Metering" prefix and the list is non-empty.
    /// </summary>
    public static bool IsMeteringOnlyChangeSet(IReadOnlyList<string> changedProperties)
    {
        // An empty change set is not metering-only, so a no-op update is never dropped as mere
        // meter noise.
        if (changedProperties.Count == 0) return false;
        foreach (var name in changedProperties)
            if (!name.StartsWith("Metering", StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Partitions a change set into two categories: <c>Metering*</c> properties and all other
    /// properties. The result holds one or both categories, the non-metering one first; it is
    /// empty when the list is empty.
    /// </summary>
    public static List<string> CategorizeChangeSet(IReadOnlyList<string> changedProperties)
    {
        // Metering names are labelled "Received" and every other name "Transmitted"; for example
        // ["Frequency", "MeteringSwr"] yields ["Transmitted", "Received"].
        bool hasTransmitted = false, hasReceived = false;
        foreach (var prop in changedProperties)
        {
            if (prop.StartsWith("Metering", StringComparison.Ordinal)) hasReceived = true;
            else hasTransmitted = true;
        }
        // The list holds at most two entries, and "Transmitted" always comes before "Received".
        var categories = new List<string>(2);
        if (hasTransmitted) categories.Add("Transmitted");
        if (hasReceived) categories.Add("Received");
        return categories;
    }
}
