namespace LORVOLIA.Core.Radio;

/// <summary>
/// Outcome of a diagnostics read-back after a write: read, read failed, or no way to read back.
/// </summary>
internal enum ReadBackResult
{
    Ok,
    ReadFailed,
    Unavailable,
}
