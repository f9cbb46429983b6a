using System.Collections.Generic;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Outcome of a read command: status, parsed response values, raw bytes, and diagnostics.
/// </summary>
public sealed record ReadCommandResult(
    ReadCommandStatus Status,
    IReadOnlyDictionary<string, object> ParsedValues,
    byte[] RawResponse,
    int ResponseBytes = 0,
    string? Error = null)
{
    /// <summary>
    /// Only ReadCommandStatus.Success counts; any other status is a failure, whatever ParsedValues
    /// holds.
    /// </summary>
    public bool Success => Status == ReadCommandStatus.Success;
}
