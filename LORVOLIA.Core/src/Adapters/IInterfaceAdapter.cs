/*
 * Declares the contract for a radio interface adapter. It covers connection lifecycle with
 * state-change, data and error events, raw sends, request/response transactions with a timeout and
 * an expected response length, and a call to let received data go quiet. A separate contract
 * surfaces unsolicited push frames. Enums give the connection states and the transaction outcomes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVOLIA.Core.Adapters;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error
}

public enum TransactStatus
{
    Ok,
    Timeout,
    NotConnected,
    Canceled,
    Error
}

/// <summary>
/// Surfaces unsolicited push frames from a radio. The consumer sets
/// <see cref="TrxIndex"/> for the radio it serves.
/// </summary>
public interface IPushMessageSource
{
    event EventHandler<PushMessageEventArgs>? PushMessageReceived;

    int TrxIndex { get; set; }

    bool IsReady { get; }
}

public interface IInterfaceAdapter : IAsyncDisposable
{
    string AdapterType { get; }
    ConnectionState State { get; }
    string RadioIdentifier { get; set; }

    event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;
    event EventHandler<DataReceivedEventArgs>? DataReceived;
    event EventHandler<AdapterErrorEventArgs>? Error;

    Task<bool> ConnectAsync(ConnectionParameters parameters, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    Task<bool> SendAsync(byte[] data, CancellationToken ct = default);

    /// <summary>
    /// The trailing echoLength and isExpectedFrame parameters are optional, defaulting to 0 and
    /// null, so a caller that passes only the request, timeout, length and token gets those
    /// defaults.
    /// </summary>
    Task<TransactResult> TransactAsync(
        byte[] request,
        TimeSpan timeout,
        int expectedResponseLength,
        CancellationToken ct = default,
        int echoLength = 0,
        Func<byte[], bool>? isExpectedFrame = null);

    Task QuiesceReceiveAsync(TimeSpan quietPeriod, TimeSpan maxWait, CancellationToken ct = default);

    void RadioLog(string kind, string message, string? txId = null);
}
