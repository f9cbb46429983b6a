/*
 * Partial RadioHandler members for the transmit side and related commands: XIT, PTT, stopping
 * transmit, VFO swap, raw byte exchange, tuning and async disposal. Most operations log the
 * request and resolve the VFO with TryResolveVfo. They then call ExecuteCommandAsync with a
 * profile command name, an optional lambda that updates cached state, and named arguments that
 * include the transceiver index. Whether the profile defines a command (_profile.Commands) decides
 * if an optional step runs, fails with NotSupported, or is skipped with a warning. SendRawAsync
 * skips the command layer and talks to the adapter's TransactAsync directly.
 */
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Logger;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
    public async Task<CommandResult> SetXitAsync(bool enabled, int? offsetHz, CancellationToken cancellationToken)
    {
        _adapter.RadioLog("Radio", $"SetXit(enabled={enabled}, offset={offsetHz?.ToString() ?? "null"})", null);

        // The range check runs before anything is sent, and a null offset skips it. For example,
        // 10000 or -10000 fails with InvalidArgument, while 9999 passes.
        if (offsetHz.HasValue && Math.Abs(offsetHz.Value) > 9999)
        {
            _adapter.RadioLog("RadioWarning", $"SetXit rejected: offset {offsetHz.Value} Hz is outside the allowed range of +/-{9999} Hz", null);
            return CommandResult.Fail("InvalidArgument", $"XIT offset {offsetHz.Value} Hz is outside the range +/-{9999} Hz");
        }

        if (!TryResolveVfo(null, out string vfo, out string vfoArg, out CommandResult vfoError))
            return vfoError;

        _logger.LogDebug("[{RadioId}] Setting XIT enabled={Enabled} offset={Offset}", RadioId, enabled, offsetHz);

        // The state lambda records only the enabled flag. The offset travels as an argument here,
        // but it is applied by a separate command further down.
        CommandResult result = await ExecuteCommandAsync("set_xit", state => state.Xit.Enabled = enabled, cancellationToken,
            ("enabled", enabled ? 1 : 0),
            ("offset_hz", offsetHz),
            ("vfo", vfo),
            ("vfoArg", vfoArg),
            ("targetVfo", vfo),
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));

        // The offset is sent only after the enable command succeeded. A failed enable, or a null
        // offset, returns the enable result unchanged.
        if (!result.Success || !offsetHz.HasValue)
            return result;

        // A profile without an offset command does not fail the call. The caller still gets the
        // successful enable result, and only a warning is logged.
        if (!_profile.Commands.ContainsKey("set_xit_offset"))
        {
            _adapter.RadioLog("RadioWarning", $"XIT offset {offsetHz.Value} Hz requested, but the radio has no XIT offset command; offset ignored", null);
            return result;
        }

        return await SetXitOffsetAsync(offsetHz.Value, cancellationToken);
    }

    public async Task<CommandResult> StopTransmitAsync(CancellationToken cancellationToken)
    {
        // Stopping CW is tried first only while CW is being sent and the profile has stop_cw. It
        // counts as enough only if it succeeded and the cached state no longer shows PTT.
        // Otherwise control falls through to SetPttAsync(false).
        if (_cwSending && _profile.Commands.ContainsKey("stop_cw"))
        {
            CommandResult stopResult = await StopCwAsync(cancellationToken);
            if (stopResult.Success && !CurrentState.Ptt)
                return stopResult;

            _logger.LogWarning("[{RadioId}] Stopping CW did not release transmit (success={Success}); falling back to PTT off", RadioId, stopResult.Success);
        }

        return await SetPttAsync(false, cancellationToken);
    }

    private async Task<CommandResult> SendPttCommandAsync(bool transmit, CancellationToken cancellationToken)
    {
        _adapter.RadioLog("Radio", $"SetPtt({transmit})", null);

        if (!TryResolveVfo(null, out string vfo, out string vfoArg, out CommandResult vfoError))
            return vfoError;

        _logger.LogDebug("[{RadioId}] Setting PTT {Transmit}", RadioId, transmit);

        // Session audio is set up before the PTT command goes out, only when keying down, and only
        // for adapters that provide a session sink. sendAudio is true only if audio is enabled in
        // config, an Audio object exists and it expects transmit audio.
        if (transmit && _adapter is IAudioSessionSinkProvider sinkProvider)
        {
            bool sendAudio = _config.AudioEnabled && Audio != null && Audio.TransmitAudioExpected;
            sinkProvider.EnableTransmitOverSession(sendAudio);
            _logger.LogDebug("[{RadioId}] Transmit audio over session {State}", RadioId, sendAudio ? "enabled" : "disabled");
        }

        CommandResult result = await ExecuteCommandAsync("set_ptt", state => state.Ptt = transmit, cancellationToken,
            ("enabled", transmit ? 1 : 0),
            ("vfo", vfo),
            ("vfoArg", vfoArg),
            ("targetVfo", vfo),
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));

        // OnTransmitStarted runs only for a successful key-down.
        if (transmit && result.Success)
            OnTransmitStarted();

        // The transmit expectation is cleared after every key-down attempt, whether or not it
        // succeeded.
        if (transmit)
            Audio?.ClearTransmitExpectation();

        return result;
    }

    public async ValueTask DisposeAsync()
    {
        // The order is disconnect, stop heartbeat and recovery, dispose audio, detach adapter
        // event handlers, and dispose sync. The adapter itself is disposed last.
        await DisconnectAsync().ConfigureAwait(false);
        StopHeartbeat();
        StopRecovery();

        if (Audio != null)
            await Audio.DisposeAsync();

        _adapter.StateChanged -= OnAdapterStateChanged;
        _adapter.DataReceived -= OnAdapterDataReceived;
        _adapter.Error -= OnAdapterError;

        if (_adapter is IAudioSessionSinkProvider sinkProvider)
            sinkProvider.TransmitAudioStalled -= RequestTransmitAudioRenegotiation;

        if (_adapter is TciAdapter tciAdapter)
            tciAdapter.Initialized -= OnTciInitialized;

        if (_sync != null)
            await _sync.DisposeAsync();

        await _adapter.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    public async Task<CommandResult> VfoSwapAsync(CancellationToken cancellationToken = default)
    {
        _adapter.RadioLog("Radio", "vfo_swap", null);
        _logger.LogDebug("[{RadioId}] Swapping VFOs", RadioId);

        if (!_profile.Commands.ContainsKey("vfo_swap"))
            return CommandResult.Fail("NotSupported", "VFO swap is not supported by this radio");

        // Only the first two entries of AvailableVfos are used. Fewer than two entries, or a blank
        // one, gives NotSupported.
        string? firstVfo = _profile.AvailableVfos.ElementAtOrDefault(0);
        string? secondVfo = _profile.AvailableVfos.ElementAtOrDefault(1);
        if (string.IsNullOrWhiteSpace(firstVfo) || string.IsNullOrWhiteSpace(secondVfo))
            return CommandResult.Fail("NotSupported", "VFO swap requires two VFOs");

        if (!TryResolveVfo(firstVfo, out string first, out string firstArg, out CommandResult firstError))
            return firstError;

        if (!TryResolveVfo(secondVfo, out string second, out string secondArg, out CommandResult secondError))
            return secondError;

        // A null state update means the swap leaves the cached state untouched here.
        return await ExecuteCommandAsync("vfo_swap", null, cancellationToken,
            ("vfoA", first),
            ("vfoAArg", firstArg),
            ("vfoB", second),
            ("vfoBArg", secondArg),
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));
    }

    public async Task<CommandResult> SendRawAsync(byte[] data, CancellationToken cancellationToken)
    {
        _adapter.RadioLog("Radio", $"SendRaw [{BitConverter.ToString(data)}] \"{WireFormat.ToAsciiSafe(data)}\"", null);
        _logger.LogDebug("[{RadioId}] Sending raw {Hex} ({Ascii})", RadioId, BitConverter.ToString(data), WireFormat.ToAsciiSafe(data));

        // When the profile's connection check expects an echo, the echo length passed to the
        // adapter equals the number of bytes sent; otherwise it is 0. The timeout is fixed at two
        // seconds.
        int echoLength = (_profile.ConnectionCheck?.ExpectEcho ?? false) ? data.Length : 0;
        TransactResult transact = await _adapter.TransactAsync(data, TimeSpan.FromSeconds(2), 0, cancellationToken, echoLength, null);

        // A status of Ok with no response still fails. It falls to the default arm as
        // TransportError, with transact.Error or the status name as the message.
        if (transact.Status != TransactStatus.Ok || !transact.HasResponse)
        {
            string code = transact.Status switch
            {
                TransactStatus.Timeout => "Timeout",
                TransactStatus.NotConnected => "NotConnected",
                TransactStatus.Canceled => "Canceled",
                _ => "TransportError"
            };
            string message = transact.Status == TransactStatus.Timeout
                ? $"No response (partial={transact.IsPartial}, bytes={transact.BytesReceived})"
                : transact.Error ?? transact.Status.ToString();
            return CommandResult.Fail(code, message);
        }

        // On success, the raw response bytes are returned wrapped in a CommandValue.
        return CommandResult.Ok(new CommandValue<byte[]>(transact.Response));
    }

    public async Task<CommandResult> StartTuneAsync(CancellationToken cancellationToken)
    {
        _adapter.RadioLog("Radio", "tune", null);
        _logger.LogDebug("[{RadioId}] Starting tune", RadioId);

        if (!_profile.Commands.ContainsKey("tune"))
            return CommandResult.Fail("NotSupported", "Tune is not supported by this radio");

        CommandResult result = await ExecuteCommandAsync("tune", null, cancellationToken,
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));

        // Tune monitoring starts in the background only after a successful tune command, and the
        // result is returned without waiting for it.
        if (result.Success)
            _ = Task.Run(MonitorTuneAsync);

        return result;
    }
}
