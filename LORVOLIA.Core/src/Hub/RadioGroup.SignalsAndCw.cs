/*
 * Handles client-facing signal batching, result events and several per-radio requests for a radio
 * group. FlushPendingSignalsAsync waits briefly, then, under the client's SendLock, drains the
 * client's pending radio keys and sends one event carrying the current state of each eligible
 * radio. PublishResultEventAsync and BroadcastToClientsAsync fan messages out to clients, logging
 * failures instead of throwing. The request handlers resolve the target radio first and answer
 * RadioNotFound or InvalidParam before calling the radio handler. PowerOffRadioAsync returns a
 * success flag and message instead of a ResponseMessage.
 */
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;

namespace LORVOLIA.Core.Hub
{
    /// <summary>
    /// リググループ。Radio ID ごとのハンドラと接続クライアントを保持し、要求の中継と状態・イベントの配信を行う。
    /// </summary>
    public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
    {
        private readonly record struct ClientSelection
        {
            private readonly string clientId;
            private readonly IReadOnlyList<string> radioIds;
            private readonly IReadOnlyList<string> eventNames;

            public ClientSelection(string clientId, IReadOnlyList<string> radioIds, IReadOnlyList<string> eventNames)
            {
                this.clientId = clientId;
                this.radioIds = radioIds;
                this.eventNames = eventNames;
            }
        }

        /// <summary>少し待ってから、クライアントに溜まった通知対象リグの状態をまとめて送る。</summary>
        private async Task FlushPendingSignalsAsync(ConnectedClient client)
        {
            // When disposeCts is null, the delay and lock wait cannot be cancelled.
            var ct = disposeCts?.Token ?? CancellationToken.None;
            try
            {
                // The 200 ms wait lets several signal changes for this client collect into one
                // send.
                await Task.Delay(200, ct);
                if (client.WebSocket.State != WebSocketState.Open)
                {
                    // On a closed socket the pending keys are still taken, so nothing stays queued
                    // for a dead connection.
                    client.TakePendingSignal();
                    return;
                }

                await client.SendLock.WaitAsync(ct);
                try
                {
                    // Pending keys are taken only after SendLock is held. Keys added after this
                    // point are left for a later flush.
                    var pending = client.TakePendingSignal();
                    if (pending.Count == 0 || !client.ReceiveSignal || client.WebSocket.State != WebSocketState.Open)
                        return;

                    var states = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var key in pending)
                    {
                        // Follower radios and radios with signals disabled are skipped. For
                        // example, pending {A, B} with A a follower sends only B's state. The
                        // result is keyed by handler.RadioId rather than by the pending key.
                        if (handlers.TryGetValue(key, out var handler) && !IsFollowerRadio(handler.RadioId) && IsSignalEnabled(handler.RadioId))
                            states[handler.RadioId] = handler.ReadState<Dictionary<string, object>>(ToStateDictionary);
                    }
                    // If every pending radio was filtered out, nothing is sent.
                    if (states.Count == 0)
                        return;

                    var message = new EventMessage
                    {
                        Event = StringTable.Get(-1576714716),
                        Details = new Dictionary<string, object> { [StringTable.Get(-1576714287)] = states }
                    };
                    var payload = Serialize(client, message);
                    if (payload == null)
                        return;

                    // SendLockedAsync runs while this method still holds SendLock, which the
                    // finally block then releases.
                    await SendLockedAsync(client, payload, ct);
                }
                finally
                {
                    client.SendLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, StringTable.Get(-1576714300), client.ClientId);
            }
        }

        /// <summary>操作結果のイベントを全クライアントへ配信する。</summary>
        private async Task PublishResultEventAsync(string operation, string clientId, bool success, string? message, ErrorInfo? error, object? data, string radioId, CancellationToken ct)
        {
            try
            {
                // Operation, client id and success are always included. Message is added only when
                // non-empty, and error and data only when non-null, so absent values never appear
                // as empty or null entries.
                var details = new Dictionary<string, object>
                {
                    [StringTable.Get(-1576715037)] = operation,
                    [StringTable.Get(-1576715117)] = clientId,
                    [StringTable.Get(-1576715130)] = success
                };
                if (!string.IsNullOrEmpty(message))
                    details[StringTable.Get(-1576715128)] = message;
                if (error is not null)
                    details[StringTable.Get(-1576728496)] = error;
                if (data != null)
                    details[StringTable.Get(-1576699666)] = data;

                // Goes to every client through BroadcastAsync, not only to the requester. Send
                // errors are logged here so the caller's operation result is unaffected.
                await BroadcastAsync(new EventMessage { Event = StringTable.Get(-1576715079), RadioId = radioId, Details = details }, ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger.LogError(ex, StringTable.Get(-1576715182), operation, clientId);
            }
        }

        private async Task<ResponseMessage> HandleStopCwAsync(RequestMessage request, CancellationToken ct)
        {
            // Each request handler resolves the radio from request.RadioId first and returns
            // RadioNotFound before reading any parameters.
            if (!TryGetHandler(request.RadioId, out var handler))
                return RadioNotFound(request);

            var result = await handler.StopCwAsync(ct);
            return ToResponse(request.Id, request.RadioId, result);
        }

        private async Task DisposeFollowerAsync(FollowerReconciler follower)
        {
            try
            {
                // A follower's disposal error is logged at debug level and swallowed, so it never
                // reaches the caller.
                await follower.DisposeAsync();
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, StringTable.Get(-1576718492), follower.FollowerId, GroupId);
            }
        }

        private async Task<ResponseMessage> HandleSetRitAsync(RequestMessage request, CancellationToken ct)
        {
            if (!TryGetHandler(request.RadioId, out var handler))
                return RadioNotFound(request);

            // The enabled flag is required, and a missing or wrongly typed value is rejected with
            // the same error.
            if (TryGetParam<bool>(request.Params, StringTable.Get(-1576714342), out var enabled) != ParamResult.Found)
                return InvalidParam(request, StringTable.Get(-1576714342), StringTable.Get(-1576714356));

            // The offset is optional. Missing gives null, for example {enabled: true} calls
            // SetRitAsync(true, null), while a present but non-integer value is rejected.
            var offsetResult = TryGetParam<int>(request.Params, StringTable.Get(-1576701238), out var offsetValue);
            if (offsetResult == ParamResult.Invalid)
                return InvalidParam(request, StringTable.Get(-1576701238), StringTable.Get(-1576721642));

            int? offset = offsetResult == ParamResult.Found ? offsetValue : null;
            logger.LogDebug(StringTable.Get(-1576721653), enabled, offset);
            var result = await handler.SetRitAsync(enabled, offset, ct);
            return ToResponse(request.Id, request.RadioId, result);
        }

        /// <summary>指定リグの電源を切る。</summary>
        public async Task<(bool Success, string? Error)> PowerOffRadioAsync(string radioId, CancellationToken ct)
        {
            // The error text for an unknown radio includes both the radio id and GroupId.
            if (!handlers.TryGetValue(radioId, out var handler))
                return (false, $"{StringTable.Get(-1576730214)}{radioId}{StringTable.Get(-1576719567)}{GroupId}{StringTable.Get(-1576677938)}");

            // Power-off is refused unless the handler reports Connected.
            if (handler.ConnectionState != ConnectionState.Connected)
                return (false, string.Concat(StringTable.Get(-1576730214), radioId, StringTable.Get(-1576719161)));

            logger.LogInformation(StringTable.Get(-1576719106), radioId, GroupId);
            var result = await handler.PowerOffAsync(ct);
            // A failed result without its own ErrorMessage falls back to a fixed message.
            return result.Success ? (true, null) : (false, result.ErrorMessage ?? StringTable.Get(-1576719175));
        }

        private async Task<ResponseMessage> HandleSendRawCommandAsync(RequestMessage request, CancellationToken ct)
        {
            if (!TryGetHandler(request.RadioId, out var handler))
                return RadioNotFound(request);

            // The parameter must be a non-empty string, and null or empty is rejected like a
            // missing one.
            if (TryGetParam<string>(request.Params, StringTable.Get(-1576721960), out var encoded) != ParamResult.Found || string.IsNullOrEmpty(encoded))
                return InvalidParam(request, StringTable.Get(-1576721960), StringTable.Get(-1576721971));

            byte[] bytes;
            try
            {
                // Base64 decoding turns, for example, "QUJD" into three bytes. Malformed input
                // returns the same InvalidParam response as a missing value.
                bytes = Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                return InvalidParam(request, StringTable.Get(-1576721960), StringTable.Get(-1576721971));
            }

            var result = await handler.SendRawCommandAsync(bytes, ct);
            return ToResponse(request.Id, request.RadioId, result);
        }

        /// <summary>受信可能なクライアントへ同じメッセージを一度だけシリアライズして送る。</summary>
        private async Task BroadcastToClientsAsync(IEnumerable<ConnectedClient> targets, Message message, CancellationToken ct)
        {
            // The filtered list is materialized so the count check and the sends use the same set
            // of clients.
            var receivers = targets.Where(IsReceivable).ToList();
            if (receivers.Count == 0)
                return;

            byte[] payload;
            try
            {
                // The message is serialized once, and the same byte array is handed to every
                // receiver.
                payload = Serialize(message);
            }
            catch (Exception ex)
            {
                // If serialization fails, the message type name and the receiver count are logged
                // and no client receives anything.
                logger.LogWarning(StringTable.Get(-1576742510), message.GetType().Name, receivers.Count, ex.Message);
                return;
            }

            // Sends run concurrently, and the method completes when every SendToClientAsync task
            // has finished.
            await Task.WhenAll(receivers.Select(client => SendToClientAsync(client, payload, ct)));
        }

        private async Task<ResponseMessage> HandleCwKeyDownAsync(RequestMessage request, CancellationToken ct)
        {
            if (!TryGetHandler(request.RadioId, out var handler))
                return RadioNotFound(request);

            // Reads the same parameter key as HandleSetRit's enabled flag, here as the key-down
            // state.
            if (TryGetParam<bool>(request.Params, StringTable.Get(-1576714342), out var down) != ParamResult.Found)
                return InvalidParam(request, StringTable.Get(-1576714342), StringTable.Get(-1576714356));

            var result = await handler.CwKeyDownAsync(down, ct);
            return ToResponse(request.Id, request.RadioId, result);
        }
    }
}
