using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Handbook;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Poll sync strategy for radios that do not push: reads the handbook's polling tiers (essential,
/// extended and, while signal reading is on, metering) at their intervals through
/// <see cref="IPollHost.ReadForPollAsync"/>, which applies what it parses to the radio state.
/// After <see cref="PollConfiguration.MaxConsecutiveFailures"/> failed reads in a row the radio is
/// marked <see cref="RadioConnectionStatus.NoResponse"/>; the next good read marks it connected again.
/// </summary>
internal sealed class PollingSyncStrategy : IRadioSyncStrategy, IAsyncDisposable
{
    private const int DefaultMaxConsecutiveFailures = 3;

    private readonly IPollHost _host;
    private readonly ILogger _logger;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _consecutiveFailures;

    public PollingSyncStrategy(IPollHost host, ILogger logger)
    {
        _host = host;
        _logger = logger;
    }

    public Task PrepareAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_loop is not null) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        var cts = _cts;
        var loop = _loop;
        _cts = null;
        _loop = null;
        if (cts is null) return;
        cts.Cancel();
        try
        {
            if (loop is not null) await loop;
        }
        catch (OperationCanceledException)
        {
        }
        cts.Dispose();
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunAsync(CancellationToken ct)
    {
        var polling = _host.Handbook.Polling;
        var tiers = new (List<PollItem> Items, int IntervalMs, bool Metering)[]
        {
            (polling.EssentialPolls, polling.EssentialInterval, false),
            (polling.ExtendedPolls, polling.ExtendedInterval, false),
            (polling.MeteringPolls, polling.MeteringInterval, true),
        };
        var due = new DateTime[tiers.Length];
        int tickMs = Math.Max(20, tiers.Where(t => t.Items.Count > 0).Select(t => t.IntervalMs).DefaultIfEmpty(500).Min());

        while (!ct.IsCancellationRequested)
        {
            for (int i = 0; i < tiers.Length; i++)
            {
                var (items, intervalMs, metering) = tiers[i];
                if (items.Count == 0 || DateTime.UtcNow < due[i] || (metering && !_host.SignalReading))
                    continue;
                due[i] = DateTime.UtcNow.AddMilliseconds(Math.Max(intervalMs, 20));
                foreach (var item in items)
                    await PollOnceAsync(item.Command, ct);
            }

            await Task.Delay(tickMs, ct);
        }
    }

    private async Task PollOnceAsync(string command, CancellationToken ct)
    {
        ReadCommandResult result;
        try
        {
            result = await _host.ReadForPollAsync(command, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[{Id}] poll {Command} failed", _host.RadioId, command);
            result = new ReadCommandResult(ReadCommandStatus.Error, new Dictionary<string, object>(), [], 0, ex.Message);
        }

        if (result.Status is ReadCommandStatus.Skipped or ReadCommandStatus.MissingCommand)
            return;

        if (result.Success)
        {
            if (Interlocked.Exchange(ref _consecutiveFailures, 0) >= MaxFailures)
                _host.SetConnectionStatus(RadioConnectionStatus.Connected);
            return;
        }

        if (Interlocked.Increment(ref _consecutiveFailures) == MaxFailures)
        {
            _logger.LogWarning("[{Id}] {Count} polls in a row failed ({Error}); radio not responding",
                _host.RadioId, MaxFailures, result.Error ?? result.Status.ToString());
            _host.SetConnectionStatus(RadioConnectionStatus.NoResponse);
        }
    }

    private int MaxFailures => _host.Handbook.Polling.MaxConsecutiveFailures ?? DefaultMaxConsecutiveFailures;
}
