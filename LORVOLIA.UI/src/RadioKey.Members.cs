/// <summary>Members of <see cref="RadioKey"/> that its other part uses and no part held.</summary>
public readonly partial struct RadioKey
{
    private string Describe() => $"{_modelId} on {_portName}{(_enabled ? string.Empty : " (disabled)")}";
}
