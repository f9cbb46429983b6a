/*
 * Opens the radio link, brings the radio to a ready state, and sends serial set_mode and
 * switch_vfo requests. EnsureReadyAsync fills connection settings from the radio configuration,
 * using handbook defaults for gaps, and runs the sync strategy's preparation. It then connects and
 * takes one of two paths: push-based protocols go straight on, while the others must pass polling
 * first. Both paths then send the handbook's init commands and start the maintenance loop. The
 * command methods check mode, frequency and VFO before passing a state update and named parameters
 * to CommandModeFrequencyInternalAsync.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using LORVOLIA.Contracts.Handbook;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio.Sync;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPollHost, IPushHost
{
  /// <summary>
  /// Returns a failed CommandResult at the first check that rejects the request. Only when every
  /// check passes does it send, together with the local state change that the send applies.
  /// </summary>
  private async Task<CommandResult> SendSerialCommandAsync(string requestedMode, int? frequency, string? vfoContext, CancellationToken cancellationToken)
  {
    _interfaceAdapter.RadioLog("RadioHandler", $"Incoming serial set_mode command -> mode='{requestedMode}', frequency={frequency?.ToString() ?? "<null>"}, vfo='{vfoContext ?? "<none>"}'", null);

    // Resolves the VFO context into the VFO token and its command text. Any failure result from
    // that step is returned unchanged.
    if (!TryGetCommandSendText(vfoContext, out var requestedVfo, out var vfoCommand, out var failure))
    {
      return failure;
    }

    if (!_protocol.IsModeSupported(requestedMode))
    {
      var supported = string.Join(", ", _protocol.SupportedModes);
      _interfaceAdapter.RadioLog("RadioHandlerWarning", $"Unsupported mode '{requestedMode}'. Supported: {supported}", null);
      return CommandResult.Fail("Unsupported mode", $"Unsupported mode '{requestedMode}'. Supported: {supported}");
    }

    // A null frequency does not match either pattern, so it passes, and mode can be set without a
    // frequency. For example, 20000 is accepted and 20001 is rejected.
    if (frequency is < 0 or > 20000)
    {
      _interfaceAdapter.RadioLog("RadioHandlerWarning", $"Requested frequency {frequency} MHz is out of range 0..20000", null);
      return CommandResult.Fail("Requested frequency out of range", $"Requested frequency {frequency} MHz is out of range 0..20000");
    }

    var activeVfo = GetActiveVfo();
    // The VFO must match only when the protocol defines get_mode with VfoScope "active". If
    // get_mode is missing or has another scope, any resolved VFO is allowed through.
    if (_protocol.Commands.TryGetValue("get_mode", out var getModeDefinition) &&
        string.Equals(getModeDefinition.VfoScope, "active", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(requestedVfo, activeVfo, StringComparison.OrdinalIgnoreCase))
    {
      var warning = $"Requested VFO context '{requestedVfo}' does not match current active VFO context '{activeVfo}'; command for '{requestedVfo}' rejected";
      _logger.LogWarning("[{RadioId}] Serial set_mode blocked - requestedVfo='{RequestedVfo}', activeVfo='{ActiveVfo}', mode='{Mode}'",
        RadioId,
        requestedVfo,
        activeVfo,
        requestedMode);
      return CommandResult.Fail("Requested VFO is not active", warning);
    }

    // Only used for the debug log and the "mode" parameter. The state update below maps the mode
    // again itself.
    var mapped = _protocol.MapModeToRadio(requestedMode);
    _logger.LogDebug("[{RadioId}] Serial set_mode requested -> inboundMode={InboundMode}, radioMode hex {RadioMode}, vfo={Vfo}",
      RadioId,
      requestedMode,
      mapped,
      requestedVfo);

    // The update writes the mapped mode, and the frequency only if one was given, to the requested
    // VFO. It also makes that VFO the active one. An unset TrxIndex is sent as the type's default
    // value.
    return await CommandModeFrequencyInternalAsync("set_mode",
      new Action<RadioState>(state =>
      {
        state.WithVfo(requestedVfo, v => v.Mode = _protocol.MapModeToRadio(requestedMode));
        if (frequency.HasValue) state.WithVfo(requestedVfo, v => v.Frequency = frequency.Value);
        state.ActiveVfo = requestedVfo;
      }),
      cancellationToken,
      ("mode", mapped),
      ("frequency", frequency),
      (VfoCommandContextNames.per_vfo_command, requestedVfo),
      ("vfoCommand", vfoCommand),
      ("trxIndex", _config.Connection.TrxIndex.GetValueOrDefault()));
  }

  private async Task<CommandResult> SendSerialSwitchVfoCommandAsync(CancellationToken cancellationToken)
  {
    _interfaceAdapter.RadioLog("RadioHandler", "switch_vfo", null);
    _logger.LogDebug("[{RadioId}] Serial switch_vfo requested", RadioId);

    if (!_protocol.Commands.ContainsKey("switch_vfo"))
    {
      return CommandResult.Fail("Radio does not support switch_vfo", "switch_vfo not supported by protocol");
    }

    // Only the first two AvailableVfos are used. If fewer than two exist, ElementAtOrDefault
    // yields null and the whitespace check below fails.
    var vfo0 = _protocol.AvailableVfos.ElementAtOrDefault(0);
    var vfo1 = _protocol.AvailableVfos.ElementAtOrDefault(1);
    if (string.IsNullOrWhiteSpace(vfo0) || string.IsNullOrWhiteSpace(vfo1))
    {
      return CommandResult.Fail("Radio does not support switch_vfo", "Telemetry metadata missing available VFO tokens");
    }

    // Each of the two VFOs needs its own command text. A failure on either one stops the switch
    // before anything is sent.
    if (!TryGetCommandSendText(vfo0, out var vfo0Token, out var writeVfo0, out var fail0)) return fail0;
    if (!TryGetCommandSendText(vfo1, out var vfo1Token, out var writeVfo1, out var fail1)) return fail1;

    // No state update is passed, so this call does not change local VFO state itself.
    return await CommandModeFrequencyInternalAsync("switch_vfo", null, cancellationToken,
      ("vfo0Token", vfo0Token),
      ("vfo0Command", writeVfo0),
      ("vfo1Token", vfo1Token),
      ("vfo1Command", writeVfo1),
      ("trxIndex", _config.Connection.TrxIndex.GetValueOrDefault()));
  }

  public async Task<bool> EnsureReadyAsync(CancellationToken cancellationToken)
  {
    ValidateProtocol();
    _logger.LogInformation("[{RadioId}] Ensuring radio is ready (Name: {RadioName})", RadioId, RadioName);

    if (_audio != null)
    {
      _audio.PrepareEndpoints();
    }

    // When the configuration gives no value, RTS and DTR default to true, UdpPort to 0, the data
    // port to 50002, and the network credentials to empty strings.
    var connectParameters = new ConnectionParameters
    {
      SerialPortName = _config.Connection.SerialPort,
      // Serial settings the radio configuration leaves out come from the handbook defaults.
      BaudRate = _config.Connection.BaudRate ?? _protocol.ConnectionDefaults.BaudRate,
      DataBits = _config.Connection.DataBits ?? _protocol.ConnectionDefaults.DataBits,
      StopBits = _config.Connection.StopBits ?? _protocol.ConnectionDefaults.StopBits,
      Parity = _config.Connection.Parity ?? _protocol.ConnectionDefaults.Parity,
      Host = _config.Connection.Host,
      UdpPort = _config.Connection.Port ?? 0,
      CivAddress = _config.Connection.CivAddress ?? _protocol.ConnectionDefaults.CivAddress,
      ExtendedProperties = new Dictionary<string, object>
      {
        [Constants.RTS_ENABLE] = _config.Connection.RtsEnable ?? true,
        [Constants.DTR_ENABLE] = _config.Connection.DtrEnable ?? true,
        [Constants.RADIO_PROTOCOL] = _protocol.Protocol,
        [Constants.RADIO_TERMINATOR] = _protocol.Terminator,
        [Constants.CIV_DATA_PORT] = _config.Connection.CivDataPort ?? 50002,
        [Constants.NETWORK_USERNAME] = _config.Connection.NetworkUsername ?? string.Empty,
        [Constants.NETWORK_PASSWORD] = _config.Connection.NetworkPassword ?? string.Empty
      }
    };

    // The sync strategy's pre-open work runs before the link opens, so what the radio pushes on
    // connect (a TCI init burst) reaches the state.
    if (_sync is not null)
      await _sync.PrepareAsync(cancellationToken);

    // On failure the connection is not torn down, the status becomes OFFLINE and false is
    // returned. ShouldLog counts repeated connect failures, so the warning is written only when it
    // allows it.
    if (!await _interfaceAdapter.ConnectAsync(connectParameters, cancellationToken))
    {
      if (_handlerLogState.ShouldLog(Constants.READY_CONNECT_FAILED, out var currentTransportFailureCount))
      {
        _logger.LogWarning("[{RadioId}] EnsureReady: Serial connect failed to open port ({Failure})", RadioId, RepeatedFailureLog.Describe(currentTransportFailureCount));
      }
      SetRadioState(s => s.ConnectionStatus = Constants.OFFLINE);
      return false;
    }

    // Clears the failure count after a successful connect, so the next connect failure is counted
    // from scratch.
    _handlerLogState.Reset();
    EmitRadioState();
    SetRadioState(s => s.ConnectionStatus = Constants.CONNECTED);

    // Push-based protocols return true even if the push source is missing or not ready. That case
    // only writes a warning, and init commands and the maintenance loop still run.
    if (_protocol.IsPushBased)
    {
      if (_interfaceAdapter is IPushMessageSource pushSource && pushSource.IsReady)
      {
        _logger.LogInformation("[{RadioId}] EnsureReady: switching to Push-based telemetry", RadioId);
      }
      else
      {
        _logger.LogWarning("[{RadioId}] EnsureReady: push-based telemetry requested but push source is not ready/available", RadioId);
      }
      _interfaceAdapter.RadioLog("RadioHandler", "Push-based Telemetry", null);
      await SendInitCommandsAsync(cancellationToken);
      await BeginMaintenanceLoopAsync(cancellationToken);

      return true;
    }

    // Polling protocols must reach an initialised state first. Otherwise the status is set to
    // POLLING_FAILED and the link is closed before returning false.
    if (!await PollUntilInitializedAsync(cancellationToken))
    {
      _logger.LogWarning("[{RadioId}] EnsureReady: pulse polling failed", RadioId);
      SetRadioState(s => s.ConnectionStatus = Constants.POLLING_FAILED);
      await _interfaceAdapter.DisconnectAsync(cancellationToken);
      return false;
    }

    _interfaceAdapter.RadioLog("RadioHandler", "Polling for telemetry", null);
    _logger.LogInformation("[{RadioId}] EnsureReady: helped into ready state", RadioId);

    await SendInitCommandsAsync(cancellationToken);
    Audio.PrepareEndpoints();
    await BeginMaintenanceLoopAsync(cancellationToken);

    return true;
  }

  /// <summary>
  /// Sends the handbook init commands in order, one at a time. A null or empty list sends nothing.
  /// </summary>
  private async Task SendInitCommandsAsync(CancellationToken cancellationToken)
  {
    if (_protocol.InitCommands == null || _protocol.InitCommands.Count == 0)
    {
      return;
    }

    _logger.LogDebug("[{RadioId}] Sending {Count} init commands", RadioId, _protocol.InitCommands.Count);

    foreach (var initCommand in _protocol.InitCommands)
    {
      // Commands marked ReceiveSignal are skipped while _radioReady is false. They are not queued
      // or retried here.
      if (initCommand.ReceiveSignal && !_radioReady)
      {
        _logger.LogDebug("[{RadioId}] Skipping init command '{Name}' until the radio is ready", RadioId, initCommand.Name);
        continue;
      }

      // An unset EnableTelemetry counts as false, so commands that need telemetry are skipped
      // unless it is set to true.
      if (initCommand.RequiresTelemetry && !_config.Connection.EnableTelemetry.GetValueOrDefault())
      {
        _logger.LogDebug("[{RadioId}] Skipping init command '{Name}' because telemetry is disabled", RadioId, initCommand.Name);
        continue;
      }

      try
      {
        // A frame that cannot be built skips only this command, and the loop goes on.
        if (!TryBuildFrame(initCommand.Frame, "init command '" + initCommand.Name + "'", out var frame))
        {
          continue;
        }

        // Commands that expect a reply wait up to one second. The others are written with no wait
        // for a response.
        if (initCommand.ExpectResponse)
        {
          await _interfaceAdapter.TransactAsync(frame, TimeSpan.FromSeconds(1), 0, cancellationToken);
        }
        else
        {
          await _interfaceAdapter.SendAsync(frame, cancellationToken);
        }

        // Delays of zero or less are skipped. A positive delay spaces this command from the next.
        if (initCommand.DelayAfterMs > 0)
        {
          await Task.Delay(initCommand.DelayAfterMs, cancellationToken);
        }

        _logger.LogDebug("[{RadioId}] Init command '{Name}' sent", RadioId, initCommand.Name);
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "[{RadioId}] Init command '{Name}' failed", RadioId, initCommand.Name);
      }
    }
  }
}
