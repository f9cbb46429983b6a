using LORVOLIA.Core.Adapters;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Push-stream sync strategy — the "wait for the radio to push, parse
/// what arrives" path.
///
/// Dispatch cascade (in order):
///   1. Handbook <c>push_notifications:</c>   → <see cref="PushMessageProcessor"/>
///   2. Protocol computed handler             → <see cref="IPushComputedHandler"/>
///   3. Drop
///
/// Prepare and Start share one subscribe guard via Interlocked, so the
/// handler is attached to the source only once.
/// </summary>
internal sealed class PushSyncStrategy : IRadioSyncStrategy, IAsyncDisposable
{
    private readonly IPushMessageSource _source;
    private readonly PushMessageProcessor _processor;
    private readonly IPushComputedHandler? _computed;
    private readonly ILogger _logger;
    private readonly string _radioId;
    /// <summary>
    /// Read and written only through Interlocked.Exchange, so concurrent Prepare, Start and Stop
    /// calls attach the handler at most once.
    /// </summary>
    private int _subscribed; // 0 = no, 1 = yes

    public PushSyncStrategy(
        IPushMessageSource source,
        PushMessageProcessor processor,
        IPushComputedHandler? computed,
        ILogger logger,
        string radioId,
        int trxIndex = 0)
    {
        _source = source;
        _processor = processor;
        _computed = computed;
        _logger = logger;
        _radioId = radioId;
        // Sets the TRX on the shared source at construction; OnPush reads it back each time, so a
        // later change on the source changes the filter.
        _source.TrxIndex = trxIndex;
    }

    public Task PrepareAsync(CancellationToken ct = default)
    {
        // Whichever of Prepare or Start runs first subscribes, and the other does nothing; calling
        // both is expected.
        if (Interlocked.Exchange(ref _subscribed, 1) == 0)
        {
            _source.PushMessageReceived += OnPush;
            _logger.LogDebug("[{Id}] push strategy prepared (subscribed)", _radioId);
        }
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _subscribed, 1) == 0)
        {
            _source.PushMessageReceived += OnPush;
            _logger.LogDebug("[{Id}] push strategy started (subscribed)", _radioId);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Unsubscribes only if subscribed, so Stop and Dispose may both run or repeat.
        if (Interlocked.Exchange(ref _subscribed, 0) == 1)
        {
            _source.PushMessageReceived -= OnPush;
            _logger.LogDebug("[{Id}] push strategy stopped (unsubscribed)", _radioId);
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private void OnPush(object? sender, PushMessageEventArgs e)
    {
        try
        {
            // Cascade per the class-level dispatch order: handbook
            // first, then protocol computed, then drop.
            var trx = _source.TrxIndex;
            // A true result also covers TRX-gated messages, so these never reach the computed
            // handler.
            if (_processor.TryProcess(e.Command, e.Arguments, trx)) return;
            _computed?.Handle(e.Command, e.Arguments, trx);
        }
        catch (Exception ex)
        {
            // Exceptions are caught so one bad message cannot break the source's event raising for
            // later messages.
            _logger.LogWarning(ex,
                "[{Id}] push handler threw on '{Raw}' — message ignored",
                _radioId, e.RawMessage);
        }
    }
}
