namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Internal sync-strategy contract. A strategy owns the per-radio bridge
/// between log clients and the rig.
/// </summary>
internal interface IRadioSyncStrategy : IAsyncDisposable
{
    /// <summary>
    /// Pre-open work. Caller MUST await this before <see cref="StartAsync"/>.
    /// </summary>
    Task PrepareAsync(CancellationToken ct = default);

    /// <summary>
    /// Start the session. Call after <see cref="PrepareAsync"/>.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>
    /// Stop the session.
    /// </summary>
    Task StopAsync();
}
