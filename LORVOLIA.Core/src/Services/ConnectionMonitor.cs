/*
 * Keeps one reconnect loop per radio id. Once a handler is registered, its connection-state events
 * drive the loop: Connected resets the attempt count, and Disconnected or Error schedule a delayed
 * ConnectAsync when reconnect is enabled. Each scheduled attempt runs on the thread pool and waits
 * the configured interval. On failure it schedules itself again until the attempt cap is hit, the
 * monitor is stopped, or a newer schedule replaces it. A single lock guards the monitor table and
 * each per-radio state, and two cancellation sources are tracked per radio (the pending attempt's
 * and the in-flight connect's) so a successful connect never cancels itself.
 */
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Services;

public class ConnectionMonitor(ILogger<ConnectionMonitor> logger)
{
    private readonly ILogger<ConnectionMonitor> _logger = logger;
    /// <summary>
    /// Keyed by handler RadioId; a second StartMonitoring for the same id is ignored, so the first
    /// handler and settings stay in force.
    /// </summary>
    private readonly Dictionary<string, MonitorState> _monitors = [];
    private readonly object _lock = new();
    private readonly RepeatedFailureLog _failureLog = new();

    public void StartMonitoring(IRadioHandler handler, LORVOLIA.Contracts.Configuration.ReconnectConfiguration settings)
    {
        lock (_lock)
        {
            if (_monitors.ContainsKey(handler.RadioId))
            {
                return;
            }

            var state = new MonitorState { Handler = handler, Settings = settings };
            state.ResetAttempts();
            _monitors[handler.RadioId] = state;
            handler.ConnectionStateChanged += OnConnectionStateChanged;

            _logger.LogInformation("Started connection monitoring for radio {RadioId} (Enabled={Enabled}, Interval={Interval}, MaxAttempts={MaxAttempts})", handler.RadioId, settings.Enabled, settings.Interval, settings.MaxAttempts);

            var currentState = handler.ConnectionState;
            // A radio that is already down raises no further state change, so without this call it
            // would never be retried.
            if (settings.Enabled && currentState != ConnectionState.Connected)
            {
                _logger.LogInformation("Radio {RadioId} already {State} when monitoring started, scheduling reconnect immediately", handler.RadioId, currentState);
                ScheduleReconnect(state);
            }
        }
    }

    public void StopMonitoring(string radioId)
    {
        lock (_lock)
        {
            if (_monitors.TryGetValue(radioId, out var state))
            {
                state.Handler.ConnectionStateChanged -= OnConnectionStateChanged;
                state.Cts?.Cancel();
                state.Cts?.Dispose();
                state.Cts = null;
                _monitors.Remove(radioId);
                _logger.LogInformation("Stopped connection monitoring for radio {RadioId}", radioId);
            }
        }
    }

    public void StopAll()
    {
        lock (_lock)
        {
            // The keys are copied first because StopMonitoring removes entries; StopMonitoring
            // takes the same lock again, which C# lock allows on the same thread.
            foreach (var radioId in _monitors.Keys.ToList())
            {
                StopMonitoring(radioId);
            }
        }
    }

    private void OnConnectionStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        try
        {
            if (sender is not IRadioHandler handler)
            {
                return;
            }

            lock (_lock)
            {
                if (!_monitors.TryGetValue(handler.RadioId, out var state))
                {
                    return;
                }

                if (e.NewState == ConnectionState.Connected)
                {
                    state.ResetAttempts();
                    // When this Connected event comes from the reconnect task's own ConnectAsync,
                    // Cts equals ReconnectCts, and cancelling it would abort that connect;
                    // otherwise any pending delayed attempt is cancelled.
                    if (state.Cts != state.ReconnectCts)
                    {
                        state.Cts?.Cancel();
                    }

                    _logger.LogInformation("Connection monitor reset for radio {RadioId} after successful connection", handler.RadioId);
                }
                else if (e.NewState == ConnectionState.Disconnected || e.NewState == ConnectionState.Error)
                {
                    if (state.Settings.Enabled)
                    {
                        ScheduleReconnect(state);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnConnectionStateChanged (OldState={OldState}, NewState={NewState})", e.OldState, e.NewState);
        }
    }

    /// <summary>
    /// Every caller holds _lock. The pending attempt's token is cancelled and replaced first, so at
    /// most one delayed attempt per radio is live, even when the cap below then stops scheduling.
    /// </summary>
    private void ScheduleReconnect(MonitorState state)
    {
        state.Cts?.Cancel();
        state.Cts?.Dispose();
        state.Cts = new CancellationTokenSource();

        var maxAttempts = state.Settings.MaxAttempts;
        // MaxAttempts of zero or less means no cap. With MaxAttempts 3, the first three calls
        // schedule attempts 1, 2 and 3; the fourth finds a count of 3 and stops until a Connected
        // event resets the count.
        if (maxAttempts > 0 && state.GetAttemptCount() >= maxAttempts)
        {
            _logger.LogWarning("Radio {RadioId} reconnection limit reached ({MaxAttempts} attempts), stopping reconnection attempts", state.Handler.RadioId, maxAttempts);
            return;
        }

        var interval = state.Settings.Interval;
        state.IncrementAttempts();
        _logger.LogInformation("Scheduling reconnect for radio {RadioId} in {Interval}ms (attempt {Attempt})", state.Handler.RadioId, interval, state.GetAttemptCount());

        // Captured locally so the task can later compare state.Cts against its own source after a
        // newer schedule has replaced it.
        var cts = state.Cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(interval, token);
                _logger.LogInformation("Attempting reconnect for radio {RadioId}", state.Handler.RadioId);

                lock (_lock)
                {
                    // Marks this source as the one behind the connect in flight, which
                    // OnConnectionStateChanged checks before cancelling.
                    state.ReconnectCts = cts;
                }

                bool success;
                try
                {
                    success = await state.Handler.ConnectAsync(token);
                }
                finally
                {
                    lock (_lock)
                    {
                        // Cleared only if no later attempt has claimed the slot in the meantime.
                        if (state.ReconnectCts == cts)
                        {
                            state.ReconnectCts = null;
                        }
                    }
                }

                if (success)
                {
                    lock (_lock)
                    {
                        state.ResetAttempts();
                    }

                    _failureLog.Reset();
                }
                else
                {
                    // Repeated failures are throttled; suppressed carries how many warnings were
                    // skipped, for the log text.
                    if (_failureLog.ShouldLog(state.Handler.RadioId, out var suppressed))
                    {
                        _logger.LogWarning("Reconnection failed for radio {RadioId}, will retry{Suppressed}", state.Handler.RadioId, RepeatedFailureLog.Describe(suppressed));
                    }

                    lock (_lock)
                    {
                        // Retries only if this radio is still monitored with this very state
                        // object, no newer schedule has replaced Cts, and nothing cancelled the
                        // token; otherwise a stopped or restarted monitor would start a second
                        // loop.
                        if (_monitors.TryGetValue(state.Handler.RadioId, out var s) && s == state && state.Cts == cts && !token.IsCancellationRequested)
                        {
                            ScheduleReconnect(state);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in reconnection task for radio {RadioId}", state.Handler.RadioId);
            }
        }, token);
    }

    /// <summary>
    /// Holds one radio's handler, settings, attempt count and two cancellation sources; the count
    /// and the sources are changed only under the monitor's _lock.
    /// </summary>
    private class MonitorState
    {
        private int _attempts;
        private CancellationTokenSource? _cts;
        private CancellationTokenSource? _reconnectCts;

        public IRadioHandler Handler { get; set; } = null!;
        public LORVOLIA.Contracts.Configuration.ReconnectConfiguration Settings { get; set; } = null!;

        public CancellationTokenSource? Cts
        {
            get => _cts;
            set => _cts = value;
        }

        public CancellationTokenSource? ReconnectCts
        {
            get => _reconnectCts;
            set => _reconnectCts = value;
        }

        public int GetAttemptCount() => _attempts;
        public int IncrementAttempts() => ++_attempts;
        public void ResetAttempts() => _attempts = 0;
    }
}
