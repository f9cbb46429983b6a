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
  List<string> graphBuilderKeywordFormattingHeadersList()
  {
    // Falls back to a fixed text when the assembly carries no informational version attribute.
    string graphBuilderInformationalVersionString = typeof(RadioHandler).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "LORVOLIA LIBRARY 0.0.0";
    // Build the connection summary based on connection type.
    var graphBuilderConnectionConfiguration = this.eeh.Connection;
    string graphBuilderConnectionString;
    // A serial port takes precedence over the VITA type and over Host; the first branch that
    // matches decides the summary.
    if (!string.IsNullOrEmpty(graphBuilderConnectionConfiguration.SerialPort) )
    {
      // Only the first character of the parity setting is shown, giving e.g. "9600 8N1"; an empty
      // parity string would throw here.
      string graphBuilderHandshakeParityCharacter = graphBuilderConnectionConfiguration.Parity ?? "N";
      string graphBuilderAddressSuffixString = !string.IsNullOrEmpty(graphBuilderConnectionConfiguration.CivAddress) ? $" CI-V Address: {graphBuilderConnectionConfiguration.CivAddress}" : string.Empty;
      // A missing baud rate prints as 0; data bits default to 8 and stop bits to 1.
      graphBuilderConnectionString = $"Serial {graphBuilderConnectionConfiguration.SerialPort} @ {graphBuilderConnectionConfiguration.BaudRate.GetValueOrDefault()} {graphBuilderConnectionConfiguration.DataBits ?? 8}{graphBuilderHandshakeParityCharacter[0]}{graphBuilderConnectionConfiguration.StopBits ?? 1}{graphBuilderAddressSuffixString}";
    }
    else if (string.Equals(graphBuilderConnectionConfiguration.Type, "VITA", StringComparison.OrdinalIgnoreCase))
    {
      string graphBuilderDataPortAddressSuffixString = !string.IsNullOrEmpty(graphBuilderConnectionConfiguration.CivAddress) ? $" CI-V Address: {graphBuilderConnectionConfiguration.CivAddress}" : string.Empty;
      // Missing ports print as 50001 for control and 50002 for data.
      graphBuilderConnectionString = $"VITA (control {graphBuilderConnectionConfiguration.Host}:{graphBuilderConnectionConfiguration.Port ?? 50001}, data port {graphBuilderConnectionConfiguration.CivDataPort ?? 50002}){graphBuilderDataPortAddressSuffixString}, username {graphBuilderConnectionConfiguration.NetworkUsername}";
    }
    else if (!string.IsNullOrEmpty(graphBuilderConnectionConfiguration.Host))
    {
      string graphBuilderTrxSuffixString = graphBuilderConnectionConfiguration.TrxIndex.HasValue ? $" TRX {graphBuilderConnectionConfiguration.TrxIndex.Value}" : string.Empty;
      // Slice pair "A" is omitted from the summary, as are empty values.
      string graphBuilderSlicePairSuffixString = !string.IsNullOrEmpty(graphBuilderConnectionConfiguration.SlicePair) && graphBuilderConnectionConfiguration.SlicePair != "A" ? $" Slice Pair: {graphBuilderConnectionConfiguration.SlicePair}" : string.Empty;
      graphBuilderConnectionString = $"TCP {graphBuilderConnectionConfiguration.Host}:{graphBuilderConnectionConfiguration.Port}{graphBuilderTrxSuffixString}{graphBuilderSlicePairSuffixString}";
    }
    else
    {
      graphBuilderConnectionString = "(no connection parameters resolved)";
    }

    string graphBuilderInformationSource = this.eeg.Manufacturer + " " + this.eeg.Model;
    if (!string.IsNullOrEmpty(this.eeg.Version)) { graphBuilderInformationSource = graphBuilderInformationSource + " v" + this.eeg.Version; }
    string graphBuilderVfoNames = string.Join(", ", this.eeg.AvailableVfos);
    int graphBuilderModeCount = this.eeg.SupportedModes.Count;
    int graphBuilderCommandCount = this.eeg.Commands.Count;
    string graphBuilderPlaceholder = this.eeg.IsPushBased ? "Push (transceiver reports changes)" : "Poll (library queries the radio periodically)";
    string graphBuilderRuntime = $"{Environment.Version}";
    var graphBuilderHeadertextList = new List<string>
    {
      "─── Connection (via Optimization Methods .NET library) ───",
      $"LORVOLIA Library version : {graphBuilderInformationalVersionString}",
      $"OpenMandrel.NET version: {graphBuilderRuntime}",
    };

    graphBuilderHeadertextList.Add($"Handbook           : {graphBuilderInformationSource}  (file: {this.eeh.Handbook ?? "auto"})");
    graphBuilderHeadertextList.Add($"                     {this.eeg.FilePath}");
    graphBuilderHeadertextList.Add($"Radio              : {this.eeh.Name}  (id: {this.RadioId})");
    graphBuilderHeadertextList.Add($"Connection         : {graphBuilderConnectionString}");
    graphBuilderHeadertextList.Add($"State sync         : {graphBuilderPlaceholder}");
    graphBuilderHeadertextList.Add($"Handbook summary   : VFOs: {graphBuilderVfoNames}; modes: {graphBuilderModeCount}; commands: {graphBuilderCommandCount}");
    graphBuilderHeadertextList.Add("──────────────────────────────────────────────────────────");

    return graphBuilderHeadertextList;
  }

  private void LogConnectionSummary()
  {
    foreach (string graphBuilderSummaryLine in this.graphBuilderKeywordFormattingHeadersList())
    {
      this.eed.LogInformation("[{Id}] {Line}", this.RadioId, graphBuilderSummaryLine);  
    }
  }

  /// <summary>
  /// Routes the connection-summary lines through the interface adapter as Debug-level log
  /// events.
  /// </summary>
  private void LogConnectionHeader()
  {
    // Header logging never lets an exception reach the caller; failures only go to the logger.
    try
    {
      foreach (string graphBuilderHandbookHeaderLine in this.graphBuilderKeywordFormattingHeadersList())
      {
        this.eef.RadioLog("Debug", graphBuilderHandbookHeaderLine, null);  
      }
    }
    catch (Exception ex)
    {
      this.eed.LogError(ex, "[{Id}] failed to log connection header", this.RadioId);
    }
  }
  public async Task<bool> ConnectAsync(CancellationToken ct = default)
  {
    bool graphBuilderConnected;

    graphBuilderConnected = await this.EnsureReadyAsync(ct);

    if (graphBuilderConnected)
    {
      // A control-link event (re)arms the state gate.
      this.ArmStateGate();
      // Only polled radios start the poll path here; push-based radios rely on unsolicited data.
      if (!this.eeg.IsPushBased)
      {
        this.gat();
      }
    }

    return graphBuilderConnected;
  }

  /// <summary>
  /// Waits — until <paramref name="graphBuilderCancelConnectionRequestToken"/> is cancelled —
  /// for the connection to become established. Completes on the adapter's
  /// ConnectionStateChanged event, so this is event-driven.
  /// </summary>
  private async Task<bool> WaitForConnectionAsync(CancellationToken graphBuilderCancelConnectionRequestToken)
  {
    if (this.eef == null)
    {
      return false;
    }

    // Continuations run asynchronously so that awaiting code never runs inline on the adapter's
    // event-raising thread.
    var graphBuilderConnectionCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    // A transport dropped while we're still waiting is a definitive failure for *this*
    // wait — surface it straight away.
    void graphBuilderConnectionAttemptFailedDelegate(object? graphBuilderSourceObject, AdapterErrorEventArgs graphBuilderEventArgs)
    {
      try { this.eed.LogDebug("[{Id}] waiting for connection: control link failed: {Error}", this.RadioId, graphBuilderEventArgs.Message); }
      catch { }
      graphBuilderConnectionCompletionSource.TrySetCanceled();
    }

    void graphBuilderConnectionStateChangedDelegate(object? graphBuilderSourceObject, ConnectionStateChangedEventArgs graphBuilderEventArgs)
    {
      if (graphBuilderEventArgs != null && graphBuilderEventArgs.NewState == ConnectionState.Connected)
      {
        graphBuilderConnectionCompletionSource.TrySetResult(true);
      }
    }

    // Some backends are already established by the time ConnectAsync returns.
    if (this.eef.State == ConnectionState.Connected)
    {
      return true;
    }

    this.eef.StateChanged += graphBuilderConnectionStateChangedDelegate;
    this.eef.Error += graphBuilderConnectionAttemptFailedDelegate;
    try
    {
      // Checked again after subscribing: a Connected transition that fired between the first check
      // and the subscription would otherwise never complete the source and the wait would hang
      // until cancelled.
      if (this.eef.State == ConnectionState.Connected)
      {
        return true;
      }

      // Cancelling the token completes the wait with false rather than throwing; a link failure
      // instead cancels the source, so the awaiting caller sees a TaskCanceledException for that
      // case.
      using (graphBuilderCancelConnectionRequestToken.Register(() => graphBuilderConnectionCompletionSource.TrySetResult(false)))
      {
        return await graphBuilderConnectionCompletionSource.Task.ConfigureAwait(false);
      }
    }
    finally
    {
      this.eef.StateChanged -= graphBuilderConnectionStateChangedDelegate;
      this.eef.Error -= graphBuilderConnectionAttemptFailedDelegate;
    }
  }

  bool ShouldSuppressLockout(CommandResult graphBuilderSuppressLockoutResult)
  {
    // Lockout is suppressed when the command failed, while transmitting, or while the state gate
    // is armed together with the eex flag.
    return !graphBuilderSuppressLockoutResult.Success || this.CurrentState.Ptt || this.eev && this.eex;
  }

  int NextCommandToken()
  {
    int graphBuilderOldValue, graphBuilderUpdatedValue;

    // Lock-free increment; a plain Interlocked.Increment could not apply the wrap without a second
    // race.
    do
    {
      graphBuilderOldValue = Volatile.Read(ref this.efd);
      // Wraps from 999,999 back to 1, so tokens stay in 1..999,999 and zero is never handed out.
      // The CompareExchange loop retries when another caller advanced the counter in between, so
      // two concurrent callers never get the same value.
      graphBuilderUpdatedValue = graphBuilderOldValue >= 999_999 ? 1 : graphBuilderOldValue + 1;
    }
    while (Interlocked.CompareExchange(ref this.efd, graphBuilderUpdatedValue, graphBuilderOldValue) != graphBuilderOldValue);

    return graphBuilderUpdatedValue;
  }

  private bool TryRenderFrame(string graphBuilderFrameDescription, string graphBuilderCommandName, out byte[] graphBuilderBytes)
  {
    graphBuilderBytes = Array.Empty<byte>();

    // A missing TrxIndex is substituted as 0; CivAddress is passed as configured, possibly null.
    string graphBuilderSubstitutedFrame = FramePlaceholders.Apply(graphBuilderFrameDescription, this.eeh.Connection.CivAddress, new int?(this.eeh.Connection.TrxIndex ?? 0));

    // If any placeholder survived substitution it means the configured radio
    // didn't supply a value. Sending the raw text would be worse than failing
    // cleanly, since the radio's binary framer wouldn't recognise it anyway.
    if (FramePlaceholders.TryFindUnresolved(graphBuilderSubstitutedFrame, out string? graphBuilderUnresolvedToken))
    {
      string graphBuilderMessage = $"Command '{graphBuilderCommandName}' contains placeholder '<{graphBuilderUnresolvedToken}>' but the radio configuration has no value for it. Check that the radio section has CivAddress / TrxIndex set (frame '{graphBuilderFrameDescription}').";
      this.eed.LogWarning("[{Id}] {Message}", this.RadioId, graphBuilderMessage);
      this.TryRadioLog(RadioAudioTaxonomy.LifecycleProblem, graphBuilderMessage);
      return false;
    }

    byte[] graphBuilderBytesToSend = this.eeg.FrameToBytes(graphBuilderSubstitutedFrame);

    // An empty byte array is treated as a rendering failure, so a frame that renders to no bytes
    // is never sent.
    if (graphBuilderBytesToSend.Length == 0)
    {
      string graphBuilderWarning = $"Command '{graphBuilderCommandName}' frame '{graphBuilderSubstitutedFrame}' could not be rendered into {this.eeg.Protocol} bytes. 'Hex:' prefix supports HEX/BINARY/BYTES; CE_markers support HEX/BINARY; non-binary string protocols (TRANSCEIVE/KENWOOD/YAESU/JSON/XML) carry the frame as text on the wire.";
      this.eed.LogWarning("[{Id}] {Message}", this.RadioId, graphBuilderWarning);
      this.TryRadioLog(RadioAudioTaxonomy.LifecycleProblem, graphBuilderWarning);
      return false;
    }

    graphBuilderBytes = graphBuilderBytesToSend;
    return true;
  }

  private void TryRadioLog(string graphBuilderKind, string graphBuilderMessage)
  {
    try
    {
      this.eef.RadioLog(graphBuilderKind, graphBuilderMessage, null);
    }
    catch (Exception ex)
    {
      this.eed.LogError(ex, "[{Id}] failed to log to audio", this.RadioId);
    }
  }

  public RadioConfiguration Configuration => this.eeh;

  public bool SignalReading => this.eei;

  public void SetSignalReading(bool enabled)
  {
    try
    {
      bool graphBuilderChanged = this.eei != enabled;
      // The eej flag records that a value was ever set, so the first explicit disable warns even
      // when the value did not change.
      bool graphBuilderFirstSet = !this.eej;
      this.eej = true;
      this.eei = enabled;   // must be visible before any poll starts

      if (!enabled && (graphBuilderChanged || graphBuilderFirstSet))
      {
        this.eed.LogWarning("[{Id}] ⚠ Level polling DISABLED via SetSignalReading(false) — the applications will read NO signal levels (S-meter, squelch, ...)", this.RadioId);
      }
      else if (graphBuilderChanged)
      {
        this.eed.LogInformation("[{Id}] level polling enabled via SetSignalReading(true)", this.RadioId);
      }

      // Flush the cached snapshot through the publish path so an app already listening on
      // StateChanged sees the transition promptly.
      if (graphBuilderChanged)
      {
        // A no-op update is used purely to republish the current snapshot to StateChanged
        // listeners.
        this.efi(s => { });
      }
    }
    catch (Exception ex)
    {
      this.eed.LogError(ex, "[{Id}] SetSignalReading failed", this.RadioId);
    }
  }

  public RadioAudioHub Audio => this.eek;

  private static TaskCompletionSource CreateReleasedGate()
  {
    var graphBuilderGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    graphBuilderGate.TrySetResult();
    return graphBuilderGate;
  }

  private void ArmStateGate()
  {
    if (!this.eev)
    {
      // Only a released gate is replaced; re-arming an already-armed gate keeps the existing
      // source so earlier waiters are not orphaned on a discarded one.
      Interlocked.Exchange(ref this.eew, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    }
    this.eev = true;
  }

  private void ReleaseStateGate()
  {
    // The flag is cleared before the source completes, so code resumed by the gate already sees
    // the gate as released.
    this.eev = false;
    this.eew.TrySetResult();
  }

  private async Task<bool> WaitForConnectedStateAsync(TimeSpan graphBuilderTimeSpan)
  {
    TimeSpan graphBuilderTotalWaitTime = TimeSpan.Zero;

    bool graphBuilderCommunicationsReady = false;
    // Polls every 50 ms, so the effective timeout is rounded up to the next 50 ms step; a zero
    // timeout returns false without checking the state.
    while (graphBuilderTotalWaitTime < graphBuilderTimeSpan)
    {
      graphBuilderCommunicationsReady = this.eef.State == ConnectionState.Connected;
      if (graphBuilderCommunicationsReady)
      {
        break;
      }

      await Task.Delay(TimeSpan.FromMilliseconds(50));
      graphBuilderTotalWaitTime += TimeSpan.FromMilliseconds(50);
    }

    return graphBuilderCommunicationsReady;
  }

  public string RadioId => this.eeh.Id;
  public string RadioName => this.eeh.Name;

  public TResult ReadState<TResult>(Func<RadioState, TResult> selector)
  {
    // The selector runs under the state lock on the live object, not a copy, so it must not keep
    // references to it or block.
    lock (this.eep) { return selector(this.een); }
  }

  public RadioState CurrentState
  {
    // Returns a clone so callers can read it outside the lock.
    get { lock (this.eep) { return this.een.Clone(); } }
  }

  public ConnectionState ConnectionState => this.eef.State;

  private string GetActiveVfo()
  {
    lock (this.eep) { return this.een.ActiveVfo; }
  }

  public event EventHandler<RadioStateChangedEventArgs>? StateChanged
  {
    // Lock-free subscription: the delegate is recombined and swapped in with CompareExchange until
    // no concurrent add or remove intervened.
    add
    {
      EventHandler<RadioStateChangedEventArgs>? graphBuilderUpdatedHandler;
      EventHandler<RadioStateChangedEventArgs>? graphBuilderPreviousHandler = this.efe;
      do
      {
        graphBuilderUpdatedHandler = graphBuilderPreviousHandler;
        EventHandler<RadioStateChangedEventArgs>? graphBuilderBaseHandler = (EventHandler<RadioStateChangedEventArgs>?)Delegate.Combine(graphBuilderUpdatedHandler, value);
        graphBuilderPreviousHandler = Interlocked.CompareExchange(ref this.efe, graphBuilderBaseHandler, graphBuilderUpdatedHandler);
      }
      while (graphBuilderPreviousHandler != graphBuilderUpdatedHandler);
    }
    remove
    {
      EventHandler<RadioStateChangedEventArgs>? graphBuilderUpdatedHandler;
      EventHandler<RadioStateChangedEventArgs>? graphBuilderPreviousHandler = this.efe;
      do
      {
        graphBuilderUpdatedHandler = graphBuilderPreviousHandler;
        EventHandler<RadioStateChangedEventArgs>? graphBuilderBaseHandler = (EventHandler<RadioStateChangedEventArgs>?)Delegate.Remove(graphBuilderUpdatedHandler, value);
        graphBuilderPreviousHandler = Interlocked.CompareExchange(ref this.efe, graphBuilderBaseHandler, graphBuilderUpdatedHandler);
      }
      while (graphBuilderPreviousHandler != graphBuilderUpdatedHandler);
    }
  }

  public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged
  {
    add
    {
      EventHandler<ConnectionStateChangedEventArgs>? graphBuilderUpdatedHandler;
      EventHandler<ConnectionStateChangedEventArgs>? graphBuilderPreviousHandler = this.eff;
      do
      {
        graphBuilderUpdatedHandler = graphBuilderPreviousHandler;
        EventHandler<ConnectionStateChangedEventArgs>? graphBuilderBaseHandler = (EventHandler<ConnectionStateChangedEventArgs>?)Delegate.Combine(graphBuilderUpdatedHandler, value);
        graphBuilderPreviousHandler = Interlocked.CompareExchange(ref this.eff, graphBuilderBaseHandler, graphBuilderUpdatedHandler);
      }
      while (graphBuilderPreviousHandler != graphBuilderUpdatedHandler);
    }
    remove
    {
      EventHandler<ConnectionStateChangedEventArgs>? graphBuilderUpdatedHandler;
      EventHandler<ConnectionStateChangedEventArgs>? graphBuilderPreviousHandler = this.eff;
      do
      {
        graphBuilderUpdatedHandler = graphBuilderPreviousHandler;
        EventHandler<ConnectionStateChangedEventArgs>? graphBuilderBaseHandler = (EventHandler<ConnectionStateChangedEventArgs>?)Delegate.Remove(graphBuilderUpdatedHandler, value);
        graphBuilderPreviousHandler = Interlocked.CompareExchange(ref this.eff, graphBuilderBaseHandler, graphBuilderUpdatedHandler);
      }
      while (graphBuilderPreviousHandler != graphBuilderUpdatedHandler);
    }
  }

  public void RadioLog(string? kind, string message)
  {
    this.eef.RadioLog(kind, message, null);
  }

  private bool TryResolveVfoToken(string? graphBuilderVfoToken, out string graphBuilderNormalizedToken, out string graphBuilderExternalToken, out CommandResult graphBuilderErrorResult)
  {
    // Only meaningful when the method returns false.
    graphBuilderErrorResult = null!;

    // A blank token means the active VFO; anything else is upper-cased before lookup, so dynamic
    // and handbook keys must be upper-case to match.
    if (string.IsNullOrWhiteSpace(graphBuilderVfoToken))
    {
      graphBuilderNormalizedToken = this.GetActiveVfo();
    }
    else
    {
      graphBuilderNormalizedToken = graphBuilderVfoToken.ToUpperInvariant();
    }

    // 1) Dynamic token — exact match in the current state's dictionary.
    lock (this.eep)
    {
      if (this.een.DynamicVfoValues.TryGetValue(graphBuilderNormalizedToken, out string? graphBuilderDynamicToken))
      {
        graphBuilderExternalToken = graphBuilderDynamicToken;
        return true;
      }
    }

    // 2) Handbook token — direct key in the handbook's VfoMap.
    if (this.eeg.VfoMap.TryGetValue(graphBuilderNormalizedToken, out string? graphBuilderExternalMapping))
    {
      graphBuilderExternalToken = graphBuilderExternalMapping;
      return true;
    }

    // 3) Reverse lookup — the caller may have passed an already-resolved external value
    //    (e.g. "VFOA" rather than "A"). Accept it, but normalise the token back to the
    //    handbook key for internal tracking.
    foreach (KeyValuePair<string, string> graphBuilderKeyValuePair in this.eeg.VfoMap)
    {
      if (graphBuilderKeyValuePair.Value.Equals(graphBuilderNormalizedToken, StringComparison.OrdinalIgnoreCase))
      {
        graphBuilderNormalizedToken = graphBuilderKeyValuePair.Key;
        graphBuilderExternalToken = graphBuilderKeyValuePair.Value;
        return true;
      }
    }

    // 4) Tolerate any token that appears in AvailableVfos and pass it on as-is.
    if (this.eeg.AvailableVfos.Contains(graphBuilderNormalizedToken, StringComparer.OrdinalIgnoreCase))
    {
      graphBuilderExternalToken = graphBuilderNormalizedToken;
      return true;
    }

    graphBuilderExternalToken = string.Empty;
    graphBuilderErrorResult = CommandResult.Fail("INVALID_VFO", $"Unknown VFO token: {graphBuilderVfoToken}");
    return false;
  }

  public string NormalizeVfoToken(object? token, RadioState state)
  {
    if (token == null)
    {
      return state.ActiveVfo;
    }

    string graphBuilderTokenText = token.ToString() ?? string.Empty;

    // Returns the casing used in AvailableVfos, not the caller's.
    if (state.AvailableVfos.Contains(graphBuilderTokenText, StringComparer.OrdinalIgnoreCase))
    {
      return state.AvailableVfos.First(availableVfo => string.Equals(availableVfo, graphBuilderTokenText, StringComparison.OrdinalIgnoreCase));
    }

    foreach (KeyValuePair<string, string> graphBuilderVfoToAvailableVfo in this.eeg.VfoMap)
    {
      if (graphBuilderVfoToAvailableVfo.Value.Equals(graphBuilderTokenText, StringComparison.OrdinalIgnoreCase)) 
        return graphBuilderVfoToAvailableVfo.Key;
    }

    this.eed.LogWarning("[{Id}] Unknown selected VFO token '{Token}'. Using active VFO fallback.", this.RadioId, graphBuilderTokenText);

    // Unknown tokens never fail; they fall back to the active VFO after a warning.
    return state.ActiveVfo;
  }

  private string? DeriveSlashVfo(RadioState graphBuilderCurrentRadioState)
  {
    try
    {
      // A slash VFO is derived only when exactly one available VFO consists purely of ASCII
      // letters; zero or several yield null.
      var graphBuilderChannelLetterList = graphBuilderCurrentRadioState.AvailableVfos.Where(v => v.All(char.IsAsciiLetter)).ToList();
      if (graphBuilderChannelLetterList.Count == 1)
      {
        return graphBuilderChannelLetterList[0];
      }

      this.eed.LogWarning("[{Id}] Skipping derived slash VFO: channel-letter VFOs available ({Vfos}); active={Active}", this.RadioId, string.Join(", ", graphBuilderCurrentRadioState.AvailableVfos), graphBuilderCurrentRadioState.ActiveVfo);
      return null;
    }
    catch (Exception ex)
    {
      this.eed.LogWarning(ex, "[{Id}] Could not derive slash VFO", this.RadioId);
      return null;
    }
  }

  private async Task<CommandResult> ExecuteCommandCoreAsync(string graphBuilderCommandName, Action<RadioState> graphBuilderRadioStateUpdater, CancellationToken graphBuilderCancelCommandRequestToken, params (string Key, object Value)[] graphBuilderValueTupleArray)
  {
    CommandResult graphBuilderCustomCommandResult;

    if (!this.eeg.Commands.TryGetValue(graphBuilderCommandName, out var graphBuilderCommandDefinition))
    {
      graphBuilderCustomCommandResult = CommandResult.Fail("COMMAND_NOT_FOUND", $"Command '{graphBuilderCommandName}' not found");
      return graphBuilderCustomCommandResult;
    }

    // The handbook's command model has no frame templates, state frames or connectionless
    // one-shots, so a command runs through the handbook executor like every other command.
    return await this.SendSerializedAsync(graphBuilderCommandName, graphBuilderRadioStateUpdater, graphBuilderCancelCommandRequestToken, graphBuilderValueTupleArray);
  }

  RadioHandbook IPushHost.Handbook => this.eeg;

  ILogger IPushHost.Logger => this.eed;

  void IPushHost.ApplyParsedValues(Dictionary<string, object> values, string source)
  {
    this.efi(values, source);
  }

  void IPushHost.UpdateState(Action<RadioState> update)
  {
    this.efi(update);
  }

  RadioHandbook IPollHost.Handbook => this.eeg;

  ILogger IPollHost.Logger => this.eed;

  IInterfaceAdapter IPollHost.Adapter => this.eef;

  void IPollHost.SetConnectionStatus(RadioConnectionStatus status)
  {
    this.efi(s => s.ConnectionStatus = status);
  }

  bool IPollHost.SignalReading => this.eei;

  Task<ReadCommandResult> IPollHost.ReadForPollAsync(string command, CancellationToken ct)
  {
    return this.efh(command, true, "poll", ct);
  }

  public Task<CommandResult> ExecuteCustomCommandAsync(string commandName, CancellationToken ct, params (string Key, object Value)[] parameters)
  {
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
    // These commands are omitted from the list offered to callers; the comparison ignores case.
    var graphBuilderRadioEndpointDiagnosticContext = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "set_current_mode", "get_current_mode", "mode_query", "get_s_meter_level", "s_meter_query", "get_s_meter_sql", "play_notification", "get_alc", "get_vd_meter", "set_vfo_mode", "get_vfo_mode", "set_tx_on", "set_tx_off" };
    var graphBuilderAvailableCommandsList = new List<(string Name, string? Description)>();
    foreach (var graphBuilderRadioCommandDefinitionPair in this.eeg.Commands)
    {
      if (!graphBuilderRadioEndpointDiagnosticContext.Contains(graphBuilderRadioCommandDefinitionPair.Key))
      {
        graphBuilderAvailableCommandsList.Add((graphBuilderRadioCommandDefinitionPair.Key, graphBuilderRadioCommandDefinitionPair.Value.Description));
      }
    }
    return graphBuilderAvailableCommandsList.AsReadOnly();
  }

  private void ResetSignalReadings()
  {
    this.efi(s => ClearMeteringForNewTransmission(s));
  }

  private void OnAdapterConnectionStateChanged(object? graphBuilderSourceObject, ConnectionStateChangedEventArgs graphBuilderEventArgs)
  {
    try
    {
      this.eed.LogDebug("[{Id}] adapter connection state → {Old} -> {New}", this.RadioId, graphBuilderEventArgs.OldState, graphBuilderEventArgs.NewState);

      // On disconnect the efn step runs first, then stale signal readings are cleared, so
      // reconnecting does not republish old levels.
      if (graphBuilderEventArgs.NewState == ConnectionState.Disconnected)
      {
        this.efn();
        // clean up on disconnect — stale signal values would re-fire immediately on resume after reconnect
        this.ResetSignalReadings();
      }

      // Bubbling the adapter's event up. 
      this.eff?.Invoke(this, graphBuilderEventArgs);
    }
    catch (Exception ex)
    {
      this.eed.LogError(ex, "[{Id}] ConnectionStateChanged handler error on {Old}->{New}", this.RadioId, graphBuilderEventArgs.OldState, graphBuilderEventArgs.NewState);
    }
  }

  /// <summary>
  /// Hands bytes the radio sends unsolicited to the handbook's parser.
  /// </summary>
  private void OnAdapterDataReceived(object? graphBuilderSourceObject, DataReceivedEventArgs graphBuilderEventArgs)
  {
    try
    {
      // Empty payloads are ignored before parsing.
      if (graphBuilderEventArgs.Data.Length != 0)
      {
        this.eeg.ProcessUnsolicitedData(graphBuilderEventArgs.Data, this.efh);
      }
    }
    catch (Exception ex)
    {
      this.eed.LogError(ex, "[{Id}] DataReceived parse error on {Len}B frame", this.RadioId, graphBuilderEventArgs.Data?.Length ?? 0);
      // The second logging path is wrapped too so a failing radio log cannot escape the event
      // handler.
      try { this.eef.RadioLog("Error", $"DataReceived parse failure ({ex.GetType().Name}): {ex.Message}", null); } catch { }
    }
  }

  /// <summary>
  /// Bubbles adapter-level errors (serial port unplug, USB removal, etc.) up to the event
  /// log, while rate-limiting repeat notifications.
  /// </summary>
  private void OnAdapterErrorOccurred(object? graphBuilderSourceObject, AdapterErrorEventArgs graphBuilderEventArgs)
  {
    // Repeats of the same message are rate-limited by the eee filter; when it lets one through,
    // the repeat count is appended.
    if (this.eee.ShouldLog("Data error: " + graphBuilderEventArgs.Message, out int graphBuilderTotalRepeatCount))
    {
      this.eed.LogWarning("[{Id}] Data error on control link: {Error} ({Count})", this.RadioId, graphBuilderEventArgs.Message, RepeatedFailureLog.Describe(graphBuilderTotalRepeatCount));
    }
  }
}
