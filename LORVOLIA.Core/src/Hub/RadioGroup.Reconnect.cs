/*
 * Sends one binary WebSocket frame to a single connected client, and declares a mutable reconcile
 * plan and the result records for reconnecting radios. Sends to a client are serialized through
 * that client's own lock, the socket state is checked both before and after the lock is taken, and
 * any failure during the send is logged at debug level and swallowed, so callers never learn
 * whether delivery happened.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Core.Radio;
using LORVOLIA.Contracts.Radio;
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Hub
{
    public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
    {
        private async Task SendToClientAsync(string clientId, byte[] data, CancellationToken ct)
        {
            // An unknown client id or a socket that is not open ends the call silently, without
            // taking the lock.
            if (!_clients.TryGetValue(clientId, out var client) || client.WebSocket.State != WebSocketState.Open)
                return;

            // WaitAsync sits outside the try, so a cancellation while waiting never reaches the
            // finally that releases a lock not acquired.
            await client.SendLock.WaitAsync(ct);
            try
            {
                // Rechecked because the socket can close while this call waits for the lock.
                if (client.WebSocket.State != WebSocketState.Open)
                    return;

                await client.WebSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, endOfMessage: true, ct);
            }
            catch (Exception ex)
            {
                // Cancellation during the send also lands here, so it is logged rather than
                // rethrown.
                _logger.LogDebug(ex, j.us(-1576742793), clientId);
            }
            finally
            {
                client.SendLock.Release();
            }
        }
    }

    internal sealed class ReconcilePlan
    {
        public long? RadioFrequency { get; set; }
        public string? FrequencySkipReason { get; set; }
        public bool FrequencyIsNoOp { get; set; }
        public string? FollowerVfo { get; set; }
        public string? ModeToApply { get; set; }
        public bool ModeIsProxy { get; set; }
        public string? ModeLeading { get; set; }
        public bool ModeSkipped { get; set; }
    }

    public sealed record ReconnectRadioResult(
        string RadioId,
        bool Attempted,
        string Before,
        string? After,
        bool Connected,
        string Message);

    public sealed record ReconnectDisconnectedRadiosResult(
        string GroupId,
        int Attempted,
        int Reconnected,
        int Failed,
        int Skipped,
        IReadOnlyList<ReconnectRadioResult> Radios);
}
