using LORVOLIA.Contracts;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Radio.Sync;
using LORVOLIA.Core.Logger;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
    /// <summary>
    /// Maps each outcome to a distinct ReadCommandStatus rather than throwing; every failure path
    /// returns an empty field dictionary, so callers can branch on status alone.
    /// </summary>
    internal async Task<ReadCommandResult> ReadCommandAsync(string source, string commandName, CancellationToken ct, bool resolveFields)
    {
        // Establish the operation context so every RadioLog emitted during this read
        // carries the operation id and its source.
        int opId = NextOperationId();
        using var opCtx = RadioOpContext.Begin(opId, source);

        if (!_handbook.Commands.TryGetValue(commandName, out var cmd))
        {
            _adapter.RadioLog(source + ".RadioRead", $"MISS cmd={commandName}", null);
            return new ReadCommandResult(ReadCommandStatus.MissingCommand, new Dictionary<string, object>(), null, 0, null);
        }

        byte[]? req = null;
        byte[]? response = null;
        try
        {
            _adapter.RadioLog(source + ".RadioRead.Build", $"BUILD cmd={commandName}", null);

            req = cmd.BuildRequest(_radioDefinition.Connection.CivAddress, _handbook.IsHexEncoding);
            if (req == null || req.Length == 0)
            {
                _adapter.RadioLog("RadioRead[ERR]", $"BUILD cmd={commandName} ret=0", null);
                return new ReadCommandResult(
                    ReadCommandStatus.Error,
                    new Dictionary<string, object>(),
                    null, 0, "Command request could not be built.");
            }

            int expectedLen = cmd.Response.ExpectedLength;
            // With echo expected, the radio repeats the request before replying, so exactly the
            // request's length is skipped ahead of the real response.
            int ignoredPrefix = cmd.Response.ExpectEcho ? req.Length : 0;

            // Pattern predicate: when the command supplies a response pattern, the
            // driver's read loop uses it to decide whether the assembled response
            // is the one that was asked for.
            var predicate = string.IsNullOrEmpty(cmd.Response.Pattern)
                ? (Func<byte[], bool>?)null
                : cmd.Response.CanParse;

            var t = await _adapter.TransactAsync(req, TimeSpan.FromSeconds(2), expectedLen, ct, ignoredPrefix, predicate);

            // A failed transaction that still collected bytes is reported as Partial with those
            // bytes attached; one with no partial data counts as Rejected.
            if (t.Status != TransactStatus.Ok)
            {
                _adapter.RadioLog(source + ".RadioRead",
                    $"{commandName} status={t.Status} partial={t.IsPartial} bytes={t.BytesReceived} err={t.Error ?? string.Empty}", null);
                return new ReadCommandResult(
                    t.IsPartial ? ReadCommandStatus.Partial : ReadCommandStatus.Rejected,
                    new Dictionary<string, object>(),
                    t.Response,
                    t.BytesReceived,
                    t.Error);
            }

            // Success from the transport does not guarantee a reply, so a missing or zero-length
            // response becomes NoResponse instead of reaching the parser.
            if (!t.HasResponse || t.Response is null || t.Response.Length == 0)
            {
                _adapter.RadioLog(source + ".RadioRead", $"NORESPONSE cmd={commandName}", null);
                return new ReadCommandResult(ReadCommandStatus.NoResponse, new Dictionary<string, object>(), null, 0);
            }

            response = t.Response;
            var result = _handbook.ParseResponse(commandName, response);
            // A reply that parses to no fields is returned as ParseEmpty, keeping the raw bytes so
            // the caller can inspect what arrived.
            if (result.Count == 0)
            {
                _adapter.RadioLog(source + ".RadioRead", $"EMPTYPARSE cmd={commandName} bytes={response.Length}", null);
                return new ReadCommandResult(ReadCommandStatus.ParseEmpty, result, response, response.Length);
            }

            string values = result.Count > 0 ? string.Join(", ", result.Select(r => $"{r.Key}={r.Value}")) : string.Empty;
            _adapter.RadioLog(source + ".RadioRead", $"PARSE cmd={commandName} fields={result.Count} {values}", null);

            // Field references are resolved only after the parse has been logged, so the log shows
            // the values as parsed.
            if (resolveFields) ResolveFieldReferences(result, commandName);

            return new ReadCommandResult(ReadCommandStatus.Success, result, response, response.Length);
        }
        catch (Exception ex)
        {
            // Enhanced error logging: capture hex dumps of what was sent and what was received.
            string txHex = req != null ? WireFormat.ToHex(req) : "<none>";
            string rxHex = response != null ? WireFormat.ToHex(response) : "<none>";
            _adapter.RadioLog("RadioRead[ERR]", $"EXCEPTION cmd={commandName} {ex.GetType().Name} {ex.Message} TX=[{txHex}] RX=[{rxHex}]", null);

            _logger.LogError(ex, "Exception on radio {RadioId} executing command {Command}. TX: [{Tx}] RX: [{Rx}]",
                _radioDefinition.Id, commandName, txHex, rxHex);

            return new ReadCommandResult(
                ReadCommandStatus.Error,
                new Dictionary<string, object>(),
                response,
                response?.Length ?? 0,
                ex.Message);
        }
    }

    public async Task<CommandResult> SetPttAsync(bool transmit, CancellationToken ct = default)
    {
        // Let queued transmit audio play out before releasing the transmitter.
        if (!transmit && Audio != null)
            await Audio.DrainTransmitAsync(TimeSpan.FromMilliseconds(600), ct);

        // Transmit is keyed immediately; only the release waits, for at most 600 ms, for outgoing
        // audio to drain.
        return await SendPttCommandAsync(transmit, ct);
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Disconnecting radio {RadioId}.", RadioId);

        // Polling is stopped before the link closes so no scheduled read runs against a
        // disconnected adapter.
        if (_pollScheduler != null)
            await _pollScheduler.StopAsync();

        // A transmitter still keyed is released first; if that cannot be confirmed, the unkey is
        // recorded as pending so the next handler for this connection starts latched.
        await ReleaseStuckTransmitterAsync("disconnect");
        RecordPendingUnkey();

        await _adapter.DisconnectAsync(ct);
        // Pending work is cancelled and state reset only after the adapter has disconnected.
        CancelPending();
        ResetConnectionState();

        // Release the state gate so nothing keeps waiting on the dead connection.
        ReleaseStateGate();
    }

}
