using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using LORVOLIA.Core.Logger;
using LORVOLIA.Core.Infrastructure;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Base class for transport adapters (COM, TCP, UDP)
/// </summary>
public abstract class AdapterBase : IInterfaceAdapter, IAsyncDisposable
{
    /// <summary>
    /// Substituted whenever RadioIdentifier is assigned null, empty or whitespace, so wire log
    /// lines always carry a non-blank radio tag.
    /// </summary>
    private const string DefaultRadioIdentifier = "BT-???";

    /// <summary>
    /// Adapter type name
    /// </summary>
    public abstract string AdapterType { get; }

    /// <summary>
    /// Radio identifier for wire logging (e.g., "BT-01", "BT-02")
    /// </summary>
    public string RadioIdentifier
    {
        get => _radioIdentifier;
        // Blank values never reach the field; reading back after setting "" returns "BT-???", not
        // "".
        set => _radioIdentifier = string.IsNullOrWhiteSpace(value) ? DefaultRadioIdentifier : value;
    }

    /// <summary>
    /// Current adapter state
    /// </summary>
    public ConnectionState State
    {
        get => _state;
        protected set
        {
            // Assigning the current state again raises no event, so subscribers only see real
            // transitions.
            if (_state != value)
            {
                var oldState = _state;
                _state = value;
                // The field is updated before the event fires, so a handler reading State already
                // sees the new value. Reason is never filled in on this path.
                StateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(oldState, value));
            }
        }
    }

    /// <summary>
    /// Event raised when connection state changes
    /// </summary>
    public event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Event raised when data is received
    /// </summary>
    public event EventHandler<DataReceivedEventArgs>? DataReceived;

    /// <summary>
    /// Event raised when an error occurs
    /// </summary>
    public event EventHandler<AdapterErrorEventArgs>? Error;

    protected readonly ILogger _logger;
    protected readonly CoreRuntimePaths _runtimePaths;
    // Collapses repeated identical transient I/O failures on poll/probe paths
    // so a routine reconnect blip doesn't flood the log.
    private protected readonly RepeatedFailureLog _repeatedFailureLog = new();

    private ConnectionState _state = ConnectionState.Disconnected;
    private string _radioIdentifier = DefaultRadioIdentifier;

    protected AdapterBase(ILogger logger, CoreRuntimePaths runtimePaths)
    {
        _logger = logger;
        _runtimePaths = runtimePaths;
    }

    /// <summary>
    /// Connect to the radio
    /// </summary>
    public abstract Task<bool> ConnectAsync(ConnectionParameters parameters, CancellationToken ct = default);

    /// <summary>
    /// Disconnect from the radio
    /// </summary>
    public abstract Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Send data to the radio (raw bytes)
    /// </summary>
    public abstract Task<bool> SendAsync(byte[] data, CancellationToken ct = default);

    /// <summary>
    /// Send a request and receive response.
    /// </summary>
    public abstract Task<TransactResult> TransactAsync(
        byte[] request,
        TimeSpan timeout,
        int expectedResponseLength,
        CancellationToken ct = default,
        int echoLength = 0,
        Func<byte[], bool>? isExpectedFrame = null);

    /// <summary>
    /// Drain stale receive bytes before a new transaction. Adapters that own
    /// the transport read buffer must override this.
    /// </summary>
    public abstract Task QuiesceReceiveAsync(
        TimeSpan quietPeriod,
        TimeSpan maxWait,
        CancellationToken ct = default);

    /// <summary>
    /// Raise DataReceived event
    /// </summary>
    protected void RaiseDataReceived(byte[] data)
    {
        DataReceived?.Invoke(this, new DataReceivedEventArgs(data));
    }

    /// <summary>
    /// Raise Error event
    /// </summary>
    protected void RaiseError(Exception exception, string message, bool isFatal = false)
    {
        Error?.Invoke(this, new AdapterErrorEventArgs(exception, message, isFatal));
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public abstract ValueTask DisposeAsync();

    #region Wire Logging

    /// <summary>
    /// Configure wire logging for this adapter.
    /// Call after RadioIdentifier is set.
    /// </summary>
    protected void ConfigureWireLogging()
    {
        // Any earlier session is closed first, so calling this again after RadioIdentifier changes
        // starts a fresh session under the new name.
        CloseWireLogging();
        RadioWireLogger.BeginSession(_runtimePaths.WireLogPath, RadioIdentifier);
    }

    /// <summary>
    /// Close wire logging resources.
    /// </summary>
    protected virtual void CloseWireLogging()
    {
    }

    /// <summary>Public entry for non-CAT wire lines (e.g. meter IF-poll probes).</summary>
    public void RadioLog(string kind, string message, string? txId = null)
    {
        WireLog(kind, txId, message);
    }

    /// <summary>
    /// Log a wire event through the unified logger.
    /// </summary>
    protected void WireLog(string kind, string? txId, string message)
    {
        // The level comes from the kind string, and the IsEnabled check happens before Write so
        // disabled kinds cost no formatting or I/O.
        var levelEnum = RadioWireLogger.DetermineLevel(kind);
        if (!_logger.IsEnabled(levelEnum))
        {
            return;
        }

        RadioWireLogger.Write(RadioIdentifier, levelEnum, kind, txId, message);
    }

    #endregion

    /// <summary>
    /// Walks the exception chain looking for an expected "rig link is gone" indicator: cancellation
    /// during shutdown, or the WinSock codes a hung-up serial-over-TCP / UDP socket surfaces one layer
    /// up from the blocking call. These are expected, recoverable link states (meter probe,
    /// reconnect/backoff), not faults, so callers log a terse line instead of a full stack trace.
    /// Anything else still gets the full trace.
    /// </summary>
    protected static bool IsExpectedConnectivityFailure(Exception ex)
    {
        // The whole InnerException chain is checked, so a SocketException wrapped in an
        // IOException or an aggregate still counts as expected.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            // OperationCanceledException also matches TaskCanceledException, so shutdown
            // cancellation never gets a full stack trace.
            if (cur is OperationCanceledException)
            {
                return true;
            }

            if (cur is SocketException se)
            {
                // Socket codes not listed here, such as AccessDenied or AddressAlreadyInUse, fall
                // through and still count as real faults.
                switch (se.SocketErrorCode)
                {
                    case SocketError.NetworkUnreachable:
                    case SocketError.ConnectionReset:
                    case SocketError.TimedOut:
                    case SocketError.ConnectionRefused:
                    case SocketError.HostDown:
                    case SocketError.HostUnreachable:
                    case SocketError.HostNotFound:
                    case SocketError.TryAgain:
                        return true;
                }
            }
        }

        return false;
    }
}

/// <summary>
/// Event args for connection state changes
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
{
    private readonly ConnectionState _oldState;
    private readonly ConnectionState _newState;
    private readonly string? _reason;

    public ConnectionStateChangedEventArgs(ConnectionState oldState, ConnectionState newState, string? reason = null)
    {
        _oldState = oldState;
        _newState = newState;
        _reason = reason;
    }

    public ConnectionState OldState => _oldState;
    public ConnectionState NewState => _newState;
    public string? Reason => _reason;
}

/// <summary>
/// Event args for adapter errors
/// </summary>
public class AdapterErrorEventArgs : EventArgs
{
    private readonly Exception _exception;
    private readonly string _message;
    private readonly bool _isFatal;

    public AdapterErrorEventArgs(Exception exception, string message, bool isFatal = false)
    {
        _exception = exception;
        _message = message;
        _isFatal = isFatal;
    }

    public Exception Exception => _exception;
    public string Message => _message;
    public bool IsFatal => _isFatal;
}
