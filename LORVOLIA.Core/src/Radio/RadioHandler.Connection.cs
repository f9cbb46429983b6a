/*
 * Manages a radio connection and reports on it, and routes adapter events into the handler's
 * state. BuildConnectionSummaryLines turns the configuration and handbook into a text block, which
 * goes either to ILogger or through the adapter. ConnectAsync relies on EnsureReadyAsync, then
 * arms the state gate, and starts polling only when the handbook is not push-based. Shared state
 * includes _state, which is read under _stateGate, and the _connectedGate/_stateGateArmed pair,
 * which ArmStateGate and ReleaseStateGate keep in step. The adapter handlers run on a disconnect,
 * when unsolicited data arrives and on link errors: they cancel pending work, clear meter values,
 * parse the data and rate-limit error logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
  /// <summary>
  /// Only one connection description is chosen, tested in order: serial port, then VITA type, then
  /// TCP host, then a placeholder. For example, SerialPort "COM3", BaudRate 19200, DataBits null,
  /// Parity "Even" and StopBits null give "Serial COM3 @ 19200 8E1".
  /// </summary>
  List<string> BuildConnectionSummaryLines()
  {
    // Falls back to a fixed label when the assembly carries no informational version attribute.
    string informationalVersionString = typeof(RadioHandler).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "LORVOLIA LIBRARY 0.0.0";
    // Build the connection summary based on connection type.
    var connectionConfiguration = this._config.Connection;
    string connectionString;
    // A configured serial port takes precedence, even if Type says VITA or a Host is also set.
    if (!string.IsNullOrEmpty(connectionConfiguration.SerialPort) )
    {
      // A null parity is shown as N, and only the first character is printed, so "Odd" appears as
      // O.
      string handshakeParityCharacter = connectionConfiguration.Parity ?? "N";
      string addressSuffixString = !string.IsNullOrEmpty(connectionConfiguration.CivAddress) ? $" CI-V Address: {connectionConfiguration.CivAddress}" : string.Empty;
      // An unset BaudRate prints as 0 through GetValueOrDefault.
      connectionString = $"Serial {connectionConfiguration.SerialPort} @ {connectionConfiguration.BaudRate.GetValueOrDefault()} {connectionConfiguration.DataBits ?? 8}{handshakeParityCharacter[0]}{connectionConfiguration.StopBits ?? 1}{addressSuffixString}";
    }
    else if (string.Equals(connectionConfiguration.Type, "VITA", StringComparison.OrdinalIgnoreCase))
    {
      string dataPortAddressSuffixString = !string.IsNullOrEmpty(connectionConfiguration.CivAddress) ? $" CI-V Address: {connectionConfiguration.CivAddress}" : string.Empty;
      // When Port or CivDataPort is unset, the defaults 50001 and 50002 are printed.
      connectionString = $"VITA (control {connectionConfiguration.Host}:{connectionConfiguration.Port ?? 50001}, data port {connectionConfiguration.CivDataPort ?? 50002}){dataPortAddressSuffixString}, username {connectionConfiguration.NetworkUsername}";
    }
    else if (!string.IsNullOrEmpty(connectionConfiguration.Host))
    {
      string trxSuffixString = connectionConfiguration.TrxIndex.HasValue ? $" TRX {connectionConfiguration.TrxIndex.Value}" : string.Empty;
      // Slice pair "A" counts as the default and is left out of the text, while any other
      // non-empty value is appended.
      string slicePairSuffixString = !string.IsNullOrEmpty(connectionConfiguration.SlicePair) && connectionConfiguration.SlicePair != "A" ? $" Slice Pair: {connectionConfiguration.SlicePair}" : string.Empty;
      // Port is printed as it stands, so a null port leaves nothing after the colon.
      connectionString = $"TCP {connectionConfiguration.Host}:{connectionConfiguration.Port}{trxSuffixString}{slicePairSuffixString}";
    }
    else
    {
      connectionString = "(no connection parameters resolved)";
    }

    string informationSource = this._handbook.Manufacturer + " " + this._handbook.Model;
    if (!string.IsNullOrEmpty(this._handbook.Version)) { informationSource = informationSource + " v" + this._handbook.Version; }
    string vfoNames = string.Join(", ", this._handbook.AvailableVfos);
    int modeCount = this._handbook.SupportedModes.Count;
    int commandCount = this._handbook.Commands.Count;
    // The same IsPushBased flag decides whether ConnectAsync starts polling.
    string stateSync = this._handbook.IsPushBased ? "Push (transceiver reports changes)" : "Poll (library queries the radio periodically)";
    string runtime = $"{Environment.Version}";
    var summaryLines = new List<string>
    {
      "─── Connection (via Optimization Methods .NET library) ───",
      $"LORVOLIA Library version : {informationalVersionString}",
      $".NET version: {runtime}",
    };

    // A null handbook setting in the configuration is reported as "auto".
    summaryLines.Add($"Handbook           : {informationSource}  (file: {this._config.Handbook ?? "auto"})");
    summaryLines.Add($"                     {this._handbook.FilePath}");
    summaryLines.Add($"Radio              : {this._config.Name}  (id: {this.RadioId})");
    summaryLines.Add($"Connection         : {connectionString}");
    summaryLines.Add($"State sync         : {stateSync}");
    summaryLines.Add($"Handbook summary   : VFOs: {vfoNames}; modes: {modeCount}; commands: {commandCount}");
    summaryLines.Add("──────────────────────────────────────────────────────────");

    return summaryLines;
  }

  /// <summary>
  /// Writes every summary line at Information level, tagged with the radio id. There is no
  /// try/catch here, so an exception from building the lines reaches the caller.
  /// </summary>
  private void LogConnectionSummary()
  {
    foreach (string summaryLine in this.BuildConnectionSummaryLines())
    {
      this._logger.LogInformation("[{Id}] {Line}", this.RadioId, summaryLine);  
    }
  }

  /// <summary>
  /// Routes the connection-summary lines through the interface adapter as Debug-level log
  /// events.
  /// </summary>
  private void LogConnectionHeader()
  {
    // Failures while building the lines or while writing them through the adapter are caught and
    // logged, so the caller is never interrupted.
    try
    {
      foreach (string handbookHeaderLine in this.BuildConnectionSummaryLines())
      {
        this._adapter.RadioLog("Debug", handbookHeaderLine, null);  
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "[{Id}] failed to log connection header", this.RadioId);
    }
  }
  /// <summary>
  /// The result is exactly what EnsureReadyAsync reports. Only on success does this arm the state
  /// gate and, for poll-based handbooks, start polling; push-based radios instead deliver updates
  /// through OnAdapterDataReceived.
  /// </summary>
  public async Task<bool> ConnectAsync(CancellationToken ct = default)
  {
    bool connected;

    connected = await this.EnsureReadyAsync(ct);

    if (connected)
    {
      // A control-link event (re)arms the state gate.
      this.ArmStateGate();
      if (!this._handbook.IsPushBased)
      {
        this.StartPollingIfIdle();
      }
    }

    return connected;
  }

  /// <summary>
  /// Waits — until <paramref name="cancelConnectionRequestToken"/> is cancelled —
  /// for the connection to become established. Completes on the adapter's
  /// ConnectionStateChanged event, so this is event-driven.
  /// </summary>
  private async Task<bool> WaitForConnectionAsync(CancellationToken cancelConnectionRequestToken)
  {
    // Without an adapter there is nothing to wait on, so the wait fails immediately.
    if (this._adapter == null)
    {
      return false;
    }

    // RunContinuationsAsynchronously keeps the awaiting code from running inline on the adapter
    // thread that raises the event and completes this source.
    var connectionCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    // A transport dropped while we're still waiting is a definitive failure for *this*
    // wait — surface it straight away.
    void connectionAttemptFailedDelegate(object? sourceObject, AdapterErrorEventArgs eventArgs)
    {
      try { this._logger.LogDebug("[{Id}] waiting for connection: control link failed: {Error}", this.RadioId, eventArgs.Message); }
      catch { }
      // Cancelling the source makes the awaited task throw OperationCanceledException to the
      // caller. Token cancellation, by contrast, returns false.
      connectionCompletionSource.TrySetCanceled();
    }

    void connectionStateChangedDelegate(object? sourceObject, ConnectionStateChangedEventArgs eventArgs)
    {
      // Only a transition into Connected completes the wait; any other state leaves it pending.
      if (eventArgs != null && eventArgs.NewState == ConnectionState.Connected)
      {
        connectionCompletionSource.TrySetResult(true);
      }
    }

    // Some backends are already established by the time ConnectAsync returns.
    if (this._adapter.State == ConnectionState.Connected)
    {
      // Fast path that avoids subscribing when the adapter is already connected.
      return true;
    }

    this._adapter.StateChanged += connectionStateChangedDelegate;
    this._adapter.Error += connectionAttemptFailedDelegate;
    try
    {
      // Checking again after subscribing covers a connect that lands between the first check and
      // the subscription. Without this check that event would be missed, and the wait would last
      // until cancellation.
      if (this._adapter.State == ConnectionState.Connected)
      {
        return true;
      }

      // Cancellation completes the wait with false. If the token is already cancelled, Register
      // runs the callback at once. Because each completion uses TrySet, the first of connect,
      // error or cancel wins.
      using (cancelConnectionRequestToken.Register(() => connectionCompletionSource.TrySetResult(false)))
      {
        return await connectionCompletionSource.Task.ConfigureAwait(false);
      }
    }
    finally
    {
      // Unsubscribing in finally detaches both handlers on every exit path, including the early
      // return and exceptions.
      this._adapter.StateChanged -= connectionStateChangedDelegate;
      this._adapter.Error -= connectionAttemptFailedDelegate;
    }
  }

  /// <summary>
  /// Because &amp;&amp; binds tighter than ||, this reads as !Success || Ptt || (_stateGateArmed
  /// &amp;&amp; _ownerFailed). CurrentState returns a clone taken under the state lock.
  /// </summary>
  bool ShouldSuppressLockout(CommandResult suppressLockoutResult)
  {
    // Lockout is suppressed when the command failed, while transmitting, or while the state gate
    // is armed together with the _ownerFailed flag.
    return !suppressLockoutResult.Success || this.CurrentState.Ptt || this._stateGateArmed && this._ownerFailed;
  }

  /// <summary>
  /// The compare-and-swap loop retries whenever another thread changed the counter between read and
  /// write, so concurrent callers get distinct tokens. Tokens run from 1 to 999999 and then wrap: 0
  /// gives 1, and 999999 gives 1.
  /// </summary>
  int NextCommandToken()
  {
    int oldValue, updatedValue;

    do
    {
      oldValue = Volatile.Read(ref this._lastCommandToken);
      updatedValue = oldValue >= 999_999 ? 1 : oldValue + 1;
    }
    while (Interlocked.CompareExchange(ref this._lastCommandToken, updatedValue, oldValue) != oldValue);

    return updatedValue;
  }

  /// <summary>
  /// Substitutes placeholders, rejects any that remain, then converts the text through the
  /// handbook. On any failure bytes stays empty, a warning goes to both ILogger and the adapter
  /// log, and false is returned.
  /// </summary>
  private bool TryRenderFrame(string frameDescription, string commandName, out byte[] bytes)
  {
    bytes = Array.Empty<byte>();

    // A null TrxIndex is passed as 0 rather than null.
    string substitutedFrame = FramePlaceholders.Apply(frameDescription, this._config.Connection.CivAddress, new int?(this._config.Connection.TrxIndex ?? 0));

    // If any placeholder survived substitution it means the configured radio
    // didn't supply a value. Sending the raw text would be worse than failing
    // cleanly, since the radio's binary framer wouldn't recognise it anyway.
    if (FramePlaceholders.TryFindUnresolved(substitutedFrame, out string? unresolvedToken))
    {
      string message = $"Command '{commandName}' contains placeholder '<{unresolvedToken}>' but the radio configuration has no value for it. Check that the radio section has CivAddress / TrxIndex set (frame '{frameDescription}').";
      this._logger.LogWarning("[{Id}] {Message}", this.RadioId, message);
      this.TryRadioLog(RadioAudioTaxonomy.LifecycleProblem, message);
      return false;
    }

    byte[] bytesToSend = this._handbook.FrameToBytes(substitutedFrame);

    // An empty conversion result counts as failure, so a frame that renders to zero bytes is never
    // sent.
    if (bytesToSend.Length == 0)
    {
      string warning = $"Command '{commandName}' frame '{substitutedFrame}' could not be rendered into {this._handbook.Protocol} bytes. 'Hex:' prefix supports HEX/BINARY/BYTES; CE_markers support HEX/BINARY; non-binary string protocols (TRANSCEIVE/KENWOOD/YAESU/JSON/XML) carry the frame as text on the wire.";
      this._logger.LogWarning("[{Id}] {Message}", this.RadioId, warning);
      this.TryRadioLog(RadioAudioTaxonomy.LifecycleProblem, warning);
      return false;
    }

    bytes = bytesToSend;
    return true;
  }

  /// <summary>
  /// Adapter logging failures are recorded on ILogger and never propagate to the caller.
  /// </summary>
  private void TryRadioLog(string kind, string message)
  {
    try
    {
      this._adapter.RadioLog(kind, message, null);
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "[{Id}] failed to log to audio", this.RadioId);
    }
  }

  public RadioConfiguration Configuration => this._config;

  public bool SignalReading => this._signalEnabled;

  /// <summary>
  /// On the first call, disabling warns even if the flag was already false. After that, a warning
  /// appears only when it changes to false, and an info message only when it changes to true. For
  /// example, false then false then true gives a warning, then nothing, then info.
  /// </summary>
  public void SetSignalReading(bool enabled)
  {
    try
    {
      bool changed = this._signalEnabled != enabled;
      // The _signalReadingSet flag records that a value was ever set, so the first explicit disable warns even
      // when the value did not change.
      bool firstSet = !this._signalReadingSet;
      this._signalReadingSet = true;
      // The field is written before any publish, so pollers reading IPollHost.SignalReading see
      // the new value.
      this._signalEnabled = enabled;   // must be visible before any poll starts

      if (!enabled && (changed || firstSet))
      {
        this._logger.LogWarning("[{Id}] ⚠ Level polling DISABLED via SetSignalReading(false) — the applications will read NO signal levels (S-meter, squelch, ...)", this.RadioId);
      }
      else if (changed)
      {
        this._logger.LogInformation("[{Id}] level polling enabled via SetSignalReading(true)", this.RadioId);
      }

      // Flush the cached snapshot through the publish path so an app already listening on
      // StateChanged sees the transition promptly.
      if (changed)
      {
        // The no-op updater publishes the current snapshot without changing any field.
        this.UpdateState(s => { });
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "[{Id}] SetSignalReading failed", this.RadioId);
    }
  }

  public RadioAudioHub Audio => this._audio;

  /// <summary>
  /// The source is returned already completed, so anything awaiting it passes straight through
  /// until ArmStateGate installs a pending one.
  /// </summary>
  private static TaskCompletionSource CreateReleasedGate()
  {
    var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    gate.TrySetResult();
    return gate;
  }

  private void ArmStateGate()
  {
    // A new pending source is installed only when the gate is not already armed. Repeated arming
    // therefore keeps the same source, and earlier waiters are not left on a discarded instance.
    if (!this._stateGateArmed)
    {
      Interlocked.Exchange(ref this._connectedGate, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    }
    this._stateGateArmed = true;
  }

  /// <summary>
  /// Clearing the flag first lets the next ArmStateGate create a fresh source. TrySetResult has no
  /// effect if the gate is already completed.
  /// </summary>
  private void ReleaseStateGate()
  {
    this._stateGateArmed = false;
    this._connectedGate.TrySetResult();
  }

  /// <summary>
  /// Polls the adapter state every 50 ms and counts elapsed time by adding 50 ms per round rather
  /// than reading a clock. With 200 ms the state is checked at nominal 0, 50, 100 and 150 ms; with
  /// zero it is never checked and the result is false.
  /// </summary>
  private async Task<bool> WaitForConnectedStateAsync(TimeSpan timeSpan)
  {
    TimeSpan totalWaitTime = TimeSpan.Zero;

    bool communicationsReady = false;
    while (totalWaitTime < timeSpan)
    {
      communicationsReady = this._adapter.State == ConnectionState.Connected;
      if (communicationsReady)
      {
        break;
      }

      await Task.Delay(TimeSpan.FromMilliseconds(50));
      totalWaitTime += TimeSpan.FromMilliseconds(50);
    }

    return communicationsReady;
  }

  public string RadioId => this._config.Id;
  public string RadioName => this._config.Name;

  public TResult ReadState<TResult>(Func<RadioState, TResult> selector)
  {
    // The selector receives the live state object, not a clone, and runs while _stateGate is held.
    lock (this._stateGate) { return selector(this._state); }
  }

  public RadioState CurrentState
  {
    get { lock (this._stateGate) { return this._state.Clone(); } }
  }

  public ConnectionState ConnectionState => this._adapter.State;

  private string GetActiveVfo()
  {
    lock (this._stateGate) { return this._state.ActiveVfo; }
  }

  /// <summary>
  /// Handlers are added and removed without a lock. If another thread swapped the delegate between
  /// the read and the CompareExchange, the loop retries with the newer value.
  /// </summary>
  public event EventHandler<RadioStateChangedEventArgs>? StateChanged
  {
    add
    {
      EventHandler<RadioStateChangedEventArgs>? updatedHandler;
      EventHandler<RadioStateChangedEventArgs>? previousHandler = this._stateChanged;
      do
      {
        updatedHandler = previousHandler;
        EventHandler<RadioStateChangedEventArgs>? baseHandler = (EventHandler<RadioStateChangedEventArgs>?)Delegate.Combine(updatedHandler, value);
        previousHandler = Interlocked.CompareExchange(ref this._stateChanged, baseHandler, updatedHandler);
      }
      while (previousHandler != updatedHandler);
    }
    remove
    {
      EventHandler<RadioStateChangedEventArgs>? updatedHandler;
      EventHandler<RadioStateChangedEventArgs>? previousHandler = this._stateChanged;
      do
      {
        updatedHandler = previousHandler;
        EventHandler<RadioStateChangedEventArgs>? baseHandler = (EventHandler<RadioStateChangedEventArgs>?)Delegate.Remove(updatedHandler, value);
        previousHandler = Interlocked.CompareExchange(ref this._stateChanged, baseHandler, updatedHandler);
      }
      while (previousHandler != updatedHandler);
    }
  }

  /// <summary>
  /// Uses the same compare-and-swap pattern as StateChanged, here for the delegate that
  /// OnAdapterConnectionStateChanged invokes.
  /// </summary>
  public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged
  {
    add
    {
      EventHandler<ConnectionStateChangedEventArgs>? updatedHandler;
      EventHandler<ConnectionStateChangedEventArgs>? previousHandler = this._connectionStateChanged;
      do
      {
        updatedHandler = previousHandler;
        EventHandler<ConnectionStateChangedEventArgs>? baseHandler = (EventHandler<ConnectionStateChangedEventArgs>?)Delegate.Combine(updatedHandler, value);
        previousHandler = Interlocked.CompareExchange(ref this._connectionStateChanged, baseHandler, updatedHandler);
      }
      while (previousHandler != updatedHandler);
    }
    remove
    {
      EventHandler<ConnectionStateChangedEventArgs>? updatedHandler;
      EventHandler<ConnectionStateChangedEventArgs>? previousHandler = this._connectionStateChanged;
      do
      {
        updatedHandler = previousHandler;
        EventHandler<ConnectionStateChangedEventArgs>? baseHandler = (EventHandler<ConnectionStateChangedEventArgs>?)Delegate.Remove(updatedHandler, value);
        previousHandler = Interlocked.CompareExchange(ref this._connectionStateChanged, baseHandler, updatedHandler);
      }
      while (previousHandler != updatedHandler);
    }
  }

  public void RadioLog(string? kind, string message)
  {
    this._adapter.RadioLog(kind, message, null);
  }

  /// <summary>
  /// Resolves a token through four stages in order: dynamic state values, handbook keys, reverse
  /// lookup on handbook values, then AvailableVfos. A blank token means the active VFO. For
  /// example, with VfoMap A→"VFOA", the input "vfoa" is upper-cased to "VFOA", misses as a key, and
  /// is found in reverse, giving normalizedToken "A" and externalToken "VFOA". errorResult is null
  /// whenever true is returned.
  /// </summary>
  private bool TryResolveVfoToken(string? vfoToken, out string normalizedToken, out string externalToken, out CommandResult errorResult)
  {
    errorResult = null!;

    if (string.IsNullOrWhiteSpace(vfoToken))
    {
      normalizedToken = this.GetActiveVfo();
    }
    else
    {
      normalizedToken = vfoToken.ToUpperInvariant();
    }

    // 1) Dynamic token — exact match in the current state's dictionary.
    lock (this._stateGate)
    {
      // The lookup runs under _stateGate, because DynamicVfoValues belongs to the shared state.
      if (this._state.DynamicVfoValues.TryGetValue(normalizedToken, out string? dynamicToken))
      {
        externalToken = dynamicToken;
        return true;
      }
    }

    // 2) Handbook token — direct key in the handbook's VfoMap.
    if (this._handbook.VfoMap.TryGetValue(normalizedToken, out string? externalMapping))
    {
      externalToken = externalMapping;
      return true;
    }

    // 3) Reverse lookup — the caller may have passed an already-resolved external value
    //    (e.g. "VFOA" rather than "A"). Accept it, but normalise the token back to the
    //    handbook key for internal tracking.
    foreach (KeyValuePair<string, string> keyValuePair in this._handbook.VfoMap)
    {
      if (keyValuePair.Value.Equals(normalizedToken, StringComparison.OrdinalIgnoreCase))
      {
        normalizedToken = keyValuePair.Key;
        externalToken = keyValuePair.Value;
        return true;
      }
    }

    // 4) Tolerate any token that appears in AvailableVfos and pass it on as-is.
    if (this._handbook.AvailableVfos.Contains(normalizedToken, StringComparer.OrdinalIgnoreCase))
    {
      externalToken = normalizedToken;
      return true;
    }

    externalToken = string.Empty;
    errorResult = CommandResult.Fail("INVALID_VFO", $"Unknown VFO token: {vfoToken}");
    return false;
  }

  /// <summary>
  /// Works against the supplied state rather than the handler's own. A match in AvailableVfos
  /// returns that entry's own casing, a handbook value maps back to its key, and an unknown token
  /// logs a warning and falls back to the active VFO.
  /// </summary>
  public string NormalizeVfoToken(object? token, RadioState state)
  {
    if (token == null)
    {
      return state.ActiveVfo;
    }

    string tokenText = token.ToString() ?? string.Empty;

    if (state.AvailableVfos.Contains(tokenText, StringComparer.OrdinalIgnoreCase))
    {
      return state.AvailableVfos.First(availableVfo => string.Equals(availableVfo, tokenText, StringComparison.OrdinalIgnoreCase));
    }

    foreach (KeyValuePair<string, string> vfoToAvailableVfo in this._handbook.VfoMap)
    {
      if (vfoToAvailableVfo.Value.Equals(tokenText, StringComparison.OrdinalIgnoreCase)) 
        return vfoToAvailableVfo.Key;
    }

    this._logger.LogWarning("[{Id}] Unknown selected VFO token '{Token}'. Using active VFO fallback.", this.RadioId, tokenText);

    return state.ActiveVfo;
  }

  /// <summary>
  /// Returns a VFO only when exactly one entry consists entirely of ASCII letters. For example,
  /// ["A","1","2"] gives "A", while ["A","B"] or ["1","2"] log a warning and give null.
  /// </summary>
  private string? DeriveSlashVfo(RadioState currentRadioState)
  {
    try
    {
      var channelLetterList = currentRadioState.AvailableVfos.Where(v => v.All(char.IsAsciiLetter)).ToList();
      if (channelLetterList.Count == 1)
      {
        return channelLetterList[0];
      }

      this._logger.LogWarning("[{Id}] Skipping derived slash VFO: channel-letter VFOs available ({Vfos}); active={Active}", this.RadioId, string.Join(", ", currentRadioState.AvailableVfos), currentRadioState.ActiveVfo);
      return null;
    }
    catch (Exception ex)
    {
      this._logger.LogWarning(ex, "[{Id}] Could not derive slash VFO", this.RadioId);
      return null;
    }
  }

  private async Task<CommandResult> ExecuteCommandCoreAsync(string commandName, Action<RadioState> radioStateUpdater, CancellationToken cancelCommandRequestToken, params (string Key, object Value)[] valueTupleArray)
  {
    CommandResult customCommandResult;

    // An unknown command name fails with COMMAND_NOT_FOUND before anything is sent.
    if (!this._handbook.Commands.TryGetValue(commandName, out var commandDefinition))
    {
      customCommandResult = CommandResult.Fail("COMMAND_NOT_FOUND", $"Command '{commandName}' not found");
      return customCommandResult;
    }

    // The handbook's command model has no frame templates, state frames or connectionless
    // one-shots, so a command runs through the handbook executor like every other command.
    return await this.SendSerializedAsync(commandName, radioStateUpdater, cancelCommandRequestToken, valueTupleArray);
  }

  RadioHandbook IPushHost.Handbook => this._handbook;

  ILogger IPushHost.Logger => this._logger;

  void IPushHost.ApplyParsedValues(Dictionary<string, object> values, string source)
  {
    // Values parsed from pushed data go through the same validated update path as other sources.
    this.ApplyValidatedUpdate(values, source);
  }

  void IPushHost.UpdateState(Action<RadioState> update)
  {
    this.UpdateState(update);
  }

  RadioHandbook IPollHost.Handbook => this._handbook;

  ILogger IPollHost.Logger => this._logger;

  IInterfaceAdapter IPollHost.Adapter => this._adapter;

  void IPollHost.SetConnectionStatus(RadioConnectionStatus status)
  {
    // Poll-side connection status changes reach subscribers through the normal state publish path.
    this.UpdateState(s => s.ConnectionStatus = status);
  }

  bool IPollHost.SignalReading => this._signalEnabled;

  Task<ReadCommandResult> IPollHost.ReadForPollAsync(string command, CancellationToken ct)
  {
    // Poll reads apply their results to state and are tagged with the "poll" source.
    return this.ReadAndApplyAsync(command, true, "poll", ct);
  }

  public Task<CommandResult> ExecuteCustomCommandAsync(string commandName, CancellationToken ct, params (string Key, object Value)[] parameters)
  {
    // Passes a no-op state updater, so only the command's own handling changes state.
    return this.ExecuteCommandCoreAsync(commandName, state => { }, ct, parameters);
  }

  /// <summary>
  /// Executes a custom command and also applies a caller-supplied state update.
  /// </summary>
  public Task<CommandResult> ExecuteCustomCommandAsync(string commandName, Action<RadioState> stateUpdater, CancellationToken ct, params (string Key, object Value)[] parameters)
  {
    return this.ExecuteCommandCoreAsync(commandName, stateUpdater, ct, parameters);
  }

  /// <summary>
  /// List of custom commands the radio handbook advertises, keyed by name.
  /// Useful for building UI command buttons from the handbook definition.
  /// </summary>
  public IReadOnlyList<(string Name, string? Description)> GetAvailableCustomCommands()
  {
    // Names in this set are excluded from the list, compared case-insensitively; every other
    // handbook command is returned with its description.
    var radioEndpointDiagnosticContext = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "set_current_mode", "get_current_mode", "mode_query", "get_s_meter_level", "s_meter_query", "get_s_meter_sql", "play_notification", "get_alc", "get_vd_meter", "set_vfo_mode", "get_vfo_mode", "set_tx_on", "set_tx_off" };
    var availableCommandsList = new List<(string Name, string? Description)>();
    foreach (var radioCommandDefinitionPair in this._handbook.Commands)
    {
      if (!radioEndpointDiagnosticContext.Contains(radioCommandDefinitionPair.Key))
      {
        availableCommandsList.Add((radioCommandDefinitionPair.Key, radioCommandDefinitionPair.Value.Description));
      }
    }
    return availableCommandsList.AsReadOnly();
  }

  private void ResetSignalReadings()
  {
    // Meter values are cleared through UpdateState, so the change is published like any other
    // state update.
    this.UpdateState(s => ClearMeteringForNewTransmission(s));
  }

  private void OnAdapterConnectionStateChanged(object? sourceObject, ConnectionStateChangedEventArgs eventArgs)
  {
    try
    {
      this._logger.LogDebug("[{Id}] adapter connection state → {Old} -> {New}", this.RadioId, eventArgs.OldState, eventArgs.NewState);

      // On disconnect the CancelPending step runs first, then stale signal readings are cleared, so
      // reconnecting does not republish old levels.
      if (eventArgs.NewState == ConnectionState.Disconnected)
      {
        this.CancelPending();
        // clean up on disconnect — stale signal values would re-fire immediately on resume after reconnect
        this.ResetSignalReadings();
      }

      // Bubbling the adapter's event up. 
      this._connectionStateChanged?.Invoke(this, eventArgs);
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "[{Id}] ConnectionStateChanged handler error on {Old}->{New}", this.RadioId, eventArgs.OldState, eventArgs.NewState);
    }
  }

  /// <summary>
  /// Hands bytes the radio sends unsolicited to the handbook's parser.
  /// </summary>
  private void OnAdapterDataReceived(object? sourceObject, DataReceivedEventArgs eventArgs)
  {
    try
    {
      // Empty frames are ignored and never reach the parser.
      if (eventArgs.Data.Length != 0)
      {
        // The handbook parses the bytes and hands any values it extracts to
        // ApplyUnsolicitedValues.
        this._handbook.ProcessUnsolicitedData(eventArgs.Data, this.ApplyUnsolicitedValues);
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "[{Id}] DataReceived parse error on {Len}B frame", this.RadioId, eventArgs.Data?.Length ?? 0);
      // A failure while reporting through the adapter is swallowed, so this handler never throws
      // back to the adapter.
      try { this._adapter.RadioLog("Error", $"DataReceived parse failure ({ex.GetType().Name}): {ex.Message}", null); } catch { }
    }
  }

  /// <summary>
  /// Bubbles adapter-level errors (serial port unplug, USB removal, etc.) up to the event
  /// log, while rate-limiting repeat notifications.
  /// </summary>
  private void OnAdapterErrorOccurred(object? sourceObject, AdapterErrorEventArgs eventArgs)
  {
    // Repeats of the same message are rate-limited by the _streamingDropLog filter; when it lets one through,
    // the repeat count is appended.
    if (this._streamingDropLog.ShouldLog("Data error: " + eventArgs.Message, out int totalRepeatCount))
    {
      this._logger.LogWarning("[{Id}] Data error on control link: {Error} ({Count})", this.RadioId, eventArgs.Message, RepeatedFailureLog.Describe(totalRepeatCount));
    }
  }
}
