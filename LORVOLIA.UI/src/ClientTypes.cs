using System.Text.Json;
using LORVOLIA.Contracts.Radio;

/// <summary>
/// The outcome of one control command: the response's success flag, its error code and message,
/// and its result.
/// </summary>
public sealed record RadioCommandResult(bool Success, string? ErrorCode, string? Message, string? Error, JsonElement? Data)
{
    public string? ErrorMessage => Message ?? Error ?? ErrorCode;
}

/// <summary>A stored profile slot of a radio as the group reported it.</summary>
public sealed record ProfileRecord(uint Id, string RadioId, string Kind, int Bank, int Slot);

/// <summary>This connection's client id and whether it is the group's master.</summary>
public sealed class SessionStateEventArgs(string? clientId, bool isMaster) : EventArgs
{
    public string? ClientId { get; } = clientId;
    public bool IsMaster { get; } = isMaster;
}

/// <summary>The group's radios after a welcome or a state update.</summary>
public sealed class RadioListEventArgs(IReadOnlyList<RadioState> radios) : EventArgs
{
    public IReadOnlyList<RadioState> Radios { get; } = radios;
}

/// <summary>An event the group pushed, such as "master.changed", and the radio it names.</summary>
public sealed class ChangeEventArgs(string name, string? radioId) : EventArgs
{
    public string Name { get; } = name;
    public string? RadioId { get; } = radioId;
}

/// <summary>An audio stream the group granted: its id and the format it carries.</summary>
public readonly record struct AudioStreamContract(uint StreamId, int SampleRateHz, int ChannelCount)
{
    public uint Guid() => StreamId;
    public int SampleRate() => SampleRateHz;
    public int Channels() => ChannelCount;
}

/// <summary>Whether the group took a request, and why not.</summary>
public readonly record struct StreamReply(bool Ok, string? Reason)
{
    public bool Succeeded() => Ok;
    public string? Error() => Reason;
}

/// <summary>The sender's contact details that go with an exported log archive.</summary>
public sealed record LogKind(string Name, string Email, string Phone, string? Employment);
