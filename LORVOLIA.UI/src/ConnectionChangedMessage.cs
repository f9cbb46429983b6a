/// <summary>
/// Immutable message carrying one flag that says whether a connection is up.
/// </summary>
public sealed record ConnectionChangedMessage(bool IsConnected);
