namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Outcome of one request/response exchange through <see cref="IInterfaceAdapter.TransactAsync"/>:
/// the reply bytes (or the partial bytes read before a timeout), how long it took and why it failed.
/// </summary>
public sealed record TransactResult(
    TransactStatus Status,
    byte[]? Response,
    bool IsPartial,
    int BytesReceived,
    double ElapsedMs,
    string? Error)
{
    public bool HasResponse => Response is { Length: > 0 };

    public string? ErrorMessage => Error;
}
