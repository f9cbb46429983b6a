/*
 * Hosts one radio's TCI WebSocket endpoint and decides which connected client owns the radio.
 * StartAsync builds a Kestrel host that passes each client to OnClientAsync. Admission goes
 * through TryConnectAsync, which claims the shared _owner slot under _ownerSync. If the slot is
 * taken, it displaces the current owner by closing it, then cancelling it, then waiting on its
 * completion signal, and tries again up to three times. StopAsync cancels the shared _cts and
 * stops the host, and DisposeAsync calls it before disposing _cts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging;

/// <summary>
/// Runs the TCI WebSocket endpoint of one radio on its own Kestrel server.
/// One client owns the radio at a time; a newer client takes over only once
/// the previous one has closed, and never while the radio is transmitting.
/// </summary>
internal sealed partial class WebSocketHostController : IAsyncDisposable
{
    /// <summary>
    /// Second wait, after close and possible cancellation, for the previous session's Completion;
    /// when it runs out the newcomer fails without another attempt.
    /// </summary>
    private static readonly TimeSpan DisplacementTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Grace period the previous session gets after CloseAsync before its own cancellation source
    /// is triggered.
    /// </summary>
    private static readonly TimeSpan GracefulCloseTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Bounds the displacement loop: a pass that ends with _owner taken again, for example by
    /// another newcomer, counts as one attempt.
    /// </summary>
    private const int MaxConnectAttempts = 3;

    private readonly IExclusiveControlHost _exclusiveControl;
    private readonly string _radioName;
    private readonly string _moduleName;
    private readonly string _radioId;
    private readonly int _port;
    private readonly IPAddress _bindAddress;
    private readonly string _connectorLabel;
    private readonly ILogger _logger;

    /// <summary>
    /// Shared token passed to the host at start; StopAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly object _ownerSync = new();
    /// <summary>
    /// Guarded by _ownerSync; null means no client currently owns the radio.
    /// </summary>
    private PendingSession? _owner;
    private KestrelWebSocketHost? _host;
    /// <summary>
    /// Set through SetBoundPort: the configured port after a successful start, null when stopped or
    /// when binding failed.
    /// </summary>
    private int? _boundPort;

    public WebSocketHostController(
        IExclusiveControlHost exclusiveControl,
        string radioName,
        string moduleName,
        string radioId,
        int port,
        IPAddress bindAddress,
        string connectorLabel,
        ILogger logger)
    {
        _exclusiveControl = exclusiveControl;
        _radioName = radioName;
        _moduleName = moduleName;
        _radioId = radioId;
        _port = port;
        _bindAddress = bindAddress;
        _connectorLabel = connectorLabel;
        _logger = logger;
    }

    public async ValueTask DisposeAsync()
    {
        // StopAsync must come first because it calls Cancel on _cts, which would throw on an
        // already disposed source.
        await StopAsync();
        _cts.Dispose();
    }

    /// <summary>
    /// Cancels all sessions and stops the WebSocket server.
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            if (!_cts.IsCancellationRequested)
            {
                // The catch below covers Cancel throwing, such as ObjectDisposedException when
                // StopAsync runs after DisposeAsync; the failure is only logged.
                _cts.Cancel();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI emulator '{RadioName}' cancel-on-dispose failed", _radioName);
        }

        if (_host is not null)
        {
            try
            {
                await _host.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TCI emulator '{RadioName}' host stop failed", _radioName);
            }
            // Cleared even when stopping threw, so a later StopAsync does not try to stop the same
            // host again.
            _host = null;
        }

        // Runs whether or not a host existed, so the bound port always reads null after stopping.
        SetBoundPort(null);
    }

    /// <summary>
    /// Starts listening on the configured address and port.
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            // Every request is allowed, and no handler is given for non-WebSocket requests.
            _host = new KestrelWebSocketHost(
                _logger,
                _port,
                _bindAddress,
                onClientAsync: OnClientAsync,
                onPlainRequest: null,
                isAllowed: _ => true);
            await _host.StartAsync(_cts.Token);
            // The port is recorded only after the host started without throwing.
            SetBoundPort(_port);
            _logger.LogInformation(
                "TCI emulator '{RadioName}' listening on {BindAddress}:{Port} ({Scheme})",
                _radioName,
                _bindAddress,
                _port,
                BindAddresses.Describe(_bindAddress));
        }
        catch (Exception ex)
        {
            // A bind failure is logged, not rethrown: StartAsync still completes normally, leaving
            // no host and no bound port.
            SetBoundPort(null);
            _host = null;
            _logger.LogError(ex, "TCI emulator '{RadioName}' failed to bind {BindAddress}:{Port}", _radioName, _bindAddress, _port);
        }
    }

    /// <summary>
    /// Makes <paramref name="pending"/> the owner of the radio. A current owner
    /// is asked to close and, if it does not within a short grace period, is
    /// cancelled; the new client is refused while the radio is transmitting.
    /// </summary>
    private async Task<ConnectOutcome> TryConnectAsync(PendingSession pending, string clientLabel, CancellationToken ct)
    {
        try
        {
            for (var attempt = 1; attempt <= MaxConnectAttempts; attempt++)
            {
                PendingSession previous;
                // Testing and claiming _owner in one lock means two newcomers cannot both see null
                // and both be admitted.
                lock (_ownerSync)
                {
                    if (_owner is null)
                    {
                        _owner = pending;
                        return ConnectOutcome.Admitted;
                    }
                    // The owner is captured so that the awaits below run outside the lock.
                    previous = _owner;
                }

                // Checked only when someone already owns the radio; a null projected state counts
                // as not transmitting. While transmitting, the newcomer is refused and the owner
                // keeps the radio.
                if (_exclusiveControl.GetProjectedState(_radioName)?.Ptt ?? false)
                {
                    _logger.LogWarning(
                        "TCI emulator '{RadioName}' refusing {Client}: radio is transmitting",
                        _radioName,
                        clientLabel);
                    return ConnectOutcome.RejectedWhileTransmitting;
                }

                _logger.LogWarning(
                    "TCI emulator '{RadioName}' displacing the current client for {Client}",
                    _radioName,
                    clientLabel);
                var stopwatch = Stopwatch.StartNew();
                // Closing is tried first; cancellation follows only if the session has not
                // finished within the grace period.
                await previous.Session.CloseAsync("displaced by a new client");

                if (!await WaitForSessionAsync(previous, GracefulCloseTimeout, ct))
                {
                    try
                    {
                        // The source may already be disposed if the session ended in the meantime,
                        // so ObjectDisposedException is ignored.
                        previous.Cancellation.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }

                try
                {
                    // In the worst case one attempt waits 1 s for the graceful close plus 5 s
                    // here, about 6 s in total, before Failed is returned.
                    await previous.Completion.Task.WaitAsync(DisplacementTimeout, ct);
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning(
                        "TCI emulator '{RadioName}' giving up on {Client}: previous client did not close within {Seconds}s",
                        _radioName,
                        clientLabel,
                        DisplacementTimeout.TotalSeconds);
                    return ConnectOutcome.Failed;
                }

                _logger.LogInformation(
                    "TCI emulator '{RadioName}' previous client closed for {Client} after {ElapsedMs} ms",
                    _radioName,
                    clientLabel,
                    stopwatch.ElapsedMilliseconds);
            }

            // Reached only when all three passes displaced an owner and each time found the slot
            // taken again.
            _logger.LogWarning(
                "TCI emulator '{RadioName}' could not admit {Client} after {Attempts} attempts",
                _radioName,
                clientLabel,
                MaxConnectAttempts);
            return ConnectOutcome.Failed;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("TCI emulator '{RadioName}' admission of {Client} cancelled", _radioName, clientLabel);
            return ConnectOutcome.Failed;
        }
        catch (ObjectDisposedException)
        {
            _logger.LogDebug("TCI emulator '{RadioName}' admission of {Client} aborted: emulator disposed", _radioName, clientLabel);
            return ConnectOutcome.Failed;
        }
    }

    /// <summary>
    /// Waits for <paramref name="pending"/> to finish; <c>false</c> if it did
    /// not within <paramref name="timeout"/>.
    /// </summary>
    private static async Task<bool> WaitForSessionAsync(PendingSession pending, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // WaitAsync throws TimeoutException when the timeout expires, which becomes false;
            // cancellation of ct is not caught and reaches the caller.
            await pending.Completion.Task.WaitAsync(timeout, ct);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Closes a refused client's socket if it is still open; failures are only logged.
    /// </summary>
    private async Task CloseSocketAsync(WebSocket webSocket, string reason, CancellationToken ct)
    {
        try
        {
            // Sockets that are already closing or closed are left alone; open ones are closed with
            // PolicyViolation and the given reason.
            if (webSocket.State == WebSocketState.Open)
            {
                await webSocket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI emulator '{RadioName}' rejection close failed", _radioName);
        }
    }

    /// <summary>
    /// Result of TryConnectAsync; only Admitted means the session now owns the radio.
    /// </summary>
    private enum ConnectOutcome
    {
        Admitted = 0,
        RejectedWhileTransmitting = 1,
        Failed = 2,
    }

    /// <summary>
    /// A client session together with its cancellation and a signal that
    /// completes once the session has ended.
    /// </summary>
    private sealed class PendingSession
    {
        private readonly TciClientSession _session;
        private readonly CancellationTokenSource _cancellation;
        /// <summary>
        /// RunContinuationsAsynchronously keeps waiting admissions from running inline on the
        /// thread that completes this signal.
        /// </summary>
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PendingSession(TciClientSession session, CancellationTokenSource cancellation)
        {
            _session = session;
            _cancellation = cancellation;
        }

        public TciClientSession Session => _session;

        public CancellationTokenSource Cancellation => _cancellation;

        public TaskCompletionSource Completion => _completion;
    }
}
