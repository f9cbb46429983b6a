/*
 * Immutable key built from a model id, a port name and an enabled flag. Two keys are equal only
 * when all three match, and the hash mixes the same three values so that equal keys hash alike.
 */
using System;
using System.Collections.Generic;

public readonly partial struct RadioKey : IEquatable<RadioKey>
{
    private readonly string _modelId;
    private readonly string _portName;
    private readonly bool _enabled;

    public RadioKey(string modelId, string portName, bool enabled)
    {
        _modelId = modelId;
        _portName = portName;
        _enabled = enabled;
    }

    public override string ToString() => Describe();

    public static bool operator !=(RadioKey left, RadioKey right) => !(left == right);

    public static bool operator ==(RadioKey left, RadioKey right) => left.Equals(right);

    public override int GetHashCode()
    {
        // Multiplies the running hash by -1521134295 before adding each next field, so the same
        // values in a different field order give a different hash.
        return (EqualityComparer<string>.Default.GetHashCode(_modelId) * -1521134295
                + EqualityComparer<string>.Default.GetHashCode(_portName)) * -1521134295
               + EqualityComparer<bool>.Default.GetHashCode(_enabled);
    }

    public override bool Equals(object? obj) => obj is RadioKey other && Equals(other);

    public bool Equals(RadioKey other)
    {
        // Strings are compared ordinally, and null fields, as in default(RadioKey), compare equal
        // to each other.
        return EqualityComparer<string>.Default.Equals(_modelId, other._modelId)
               && EqualityComparer<string>.Default.Equals(_portName, other._portName)
               && EqualityComparer<bool>.Default.Equals(_enabled, other._enabled);
    }
}
