/*
 * Gives DiagnosticsRunner the extra member names its other parts call, each forwarding to a field
 * or method declared elsewhere in the class, so calls pass through here into the written tests and
 * helpers. Results reach the shared _results list through Pass and AddUnverified, which first log
 * "name: detail" through LogRadioMessage. The roger beep settings go out as custom commands
 * through a RadioHandler, and the last accepted value is kept in two fields because the radio
 * state has no member for it. Small companion types supply the read-only name filter, the wait
 * outcome and command ids.
 */
using LORVOLIA.Core.Handbook;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// What the other DiagnosticsRunner parts use but none of them declares: forwarding members for
/// the names under which they reach the fields and helpers of DiagnosticsRunner.cs, and the checks
/// RunAsync calls, each being the written test of the same purpose.
/// </summary>
internal sealed partial class DiagnosticsRunner
{
    // ── Other names of the fields declared in DiagnosticsRunner.cs ──

    private IRadioHandler _rig => _handler;
    /// <summary>
    /// Each handler alias is a get-only property returning the same _handler instance, so every
    /// test that reads any of them works against one object, and none of them can be reassigned.
    /// </summary>
    private IRadioHandler _state => _handler;
    private IRadioHandler _device => _handler;
    private IRadioHandler _transceiver => _handler;
    private IRadioHandler _radio => _handler;
    private IRadioHandler _controller => _handler;
    private IRadioHandler _engine => _handler;

    private RadioHandbook _profile => _handbook;
    private RadioHandbook _context => _handbook;
    private RadioHandbook _definition => _handbook;
    private RadioHandbook _commands => _handbook;
    private RadioHandbook _driver => _handbook;

    /// <summary>
    /// Both aliases return the _results list itself, so a result added through either name lands in
    /// the same report that Pass and AddUnverified fill.
    /// </summary>
    private List<DiagTestResult> _tests => _results;
    private List<DiagTestResult> _testResults => _results;

    private string _rigName => _radioId;

    // ── The checks RunAsync runs, in its order ──

    private Task CheckControllerAsync(CancellationToken ct) => TestReadOnlyCommandsAsync(ct);
    /// <summary>
    /// These members only forward, so the behaviour of a check lives entirely in the test it names;
    /// change that test, and the order stays as RunAsync calls these names.
    /// </summary>
    private Task CheckTransceiverAsync(CancellationToken ct) => RunVfoTestsAsync(ct);
    private Task CheckReadDataAsync(CancellationToken ct) => TestVfosAsync(ct);
    private Task CheckMenuReadAsync(CancellationToken ct) => RunToggleTestsAsync(ct);
    private Task RunCheck5Async(CancellationToken ct) => RunModeSetCheckAsync(ct);
    private Task RunCheck6Async(CancellationToken ct) => RunModeFanoutAsync(ct);
    private Task RunCheck7Async(CancellationToken ct) => TestSetFilterAsync(ct);
    private Task RunCheck8Async(CancellationToken ct) => RunRitTestsAsync(ct);
    private Task RunCheck9Async(CancellationToken ct) => RunPowerTestAsync(ct);
    private Task RunCheck10Async(CancellationToken ct) => RunCwSpeedWriteTestAsync(ct);
    private Task RunWriteTestAsync(CancellationToken ct) => RunSplitTestAsync(ct);

    // ── Other names of tests and helpers written in the other parts ──

    private Task TestReadOnlyCommandAsync(string commandName, CancellationToken ct) => RunReadTestAsync(commandName, ct);

    private Task TestVfoAsync(string vfo, LORVOLIA.Contracts.Radio.RadioState state, bool activeVfo, CancellationToken ct)
        => RunAsync(vfo, state, activeVfo, ct);

    private Task RunRitFollowUpTestAsync(CancellationToken ct) => RunRitClearTestAsync(ct);

    private Task RunWithoutReadBackAsync(string testName, CancellationToken ct) => TestSplitToggleAsync(testName, ct);

    private Task<bool> VerifySplitWithRetryAsync(bool split, CancellationToken ct) => RunSplitSetCheckAsync(split, ct);

    /// <summary>
    /// A missing original mode becomes an empty string, so TestModeAsync never receives null; note
    /// the swapped order, with the mode passed before the test name.
    /// </summary>
    private Task RunModeSetWithoutReadbackAsync(string testName, string? originalMode, CancellationToken ct)
        => TestModeAsync(originalMode ?? string.Empty, testName, ct);

    private Task RunModeAliasNormalizationCheckAsync(string operation, CancellationToken ct) => RunVfoTestAsync(operation, ct);

    private Task RunModeSelectionAndSoftResetCheckAsync(string operation, string testName, CancellationToken ct)
        => RunVfoOperationAsync(operation, testName, ct);

    /// <summary>
    /// Arguments are reordered for RunToggleAsync: the command name comes before the test name, and
    /// the query command is passed last, after the token; RunSettingTestAsync below makes the
    /// identical call.
    /// </summary>
    private Task RunToggleTestAsync(string testName, string commandName, string queryCommandName, string controlName,
        Func<bool, CancellationToken, Task<CommandResult>> sendCommand, Func<bool> readControl, CancellationToken ct)
        => RunToggleAsync(commandName, testName, readControl, controlName, sendCommand, ct, queryCommandName);

    private Task RunSettingTestAsync(string testName, string commandName, string queryCommandName, string controlName,
        Func<bool, CancellationToken, Task<CommandResult>> sendCommand, Func<bool> readControl, CancellationToken ct)
        => RunToggleAsync(commandName, testName, readControl, controlName, sendCommand, ct, queryCommandName);

    /// <summary>
    /// The same reordering for offset tests: the command key goes first, the read key follows the
    /// getter, and the refresh key comes last.
    /// </summary>
    private Task RunOffsetTestAsync(string name, string commandKey, string readKey, string refreshKey,
        Func<int, CancellationToken, Task<CommandResult>> setValue, Func<int> getValue, CancellationToken ct)
        => RunOffsetWriteReadTestAsync(commandKey, name, getValue, readKey, setValue, ct, refreshKey);

    private void Log(string message) => LogRadioMessage(message);
    private void GuiLog(string message) => LogRadioMessage(message);

    /// <summary>
    /// For example, Pass("VFO A", "14074000", t) logs "VFO A: 14074000" and then adds a passing
    /// result with the same name, detail and elapsed time.
    /// </summary>
    private void Pass(string testName, string detail, TimeSpan elapsed)
    {
        LogRadioMessage(testName + ": " + detail);
        _results.Add(DiagTestResult.Pass(testName, detail, elapsed));
    }

    private void RecordPass(string testName, string detail, TimeSpan elapsed) => Pass(testName, detail, elapsed);
    private void AddPass(string testName, string detail, TimeSpan elapsed) => Pass(testName, detail, elapsed);

    /// <summary>The command was accepted but nothing could confirm its effect.</summary>
    private void AddUnverified(string testName, string detail, TimeSpan elapsed)
    {
        LogRadioMessage(testName + ": " + detail);
        _results.Add(DiagTestResult.ExecutedUnverified(testName, detail, elapsed));
    }

    private void AddWriteOnlyResult(string testName, string detail, TimeSpan elapsed) => AddUnverified(testName, detail, elapsed);

    /// <summary>
    /// Every read-back probe calls CanReadBack with an empty second argument, except
    /// CanAwaitStateCondition, which passes its VFO and turns a null one into empty; HasControl
    /// passes a control name in the prefix position.
    /// </summary>
    private bool CanReadBack(string prefix) => CanReadBack(prefix, string.Empty);
    private bool IsReadBackSupported(string prefix) => CanReadBack(prefix, string.Empty);
    private bool SupportsReadBack(string prefix) => CanReadBack(prefix, string.Empty);
    private bool CanVerifyAfterSet(string prefix) => CanReadBack(prefix, string.Empty);
    private bool HasControl(string controlName) => CanReadBack(controlName, string.Empty);
    private bool CanAwaitStateCondition(string prefix, string? vfo) => CanReadBack(prefix, vfo ?? string.Empty);
    private bool IsCommandAvailable(string commandId) => HasCommand(commandId);

    /// <summary>
    /// A null suffix is passed on as an empty string.
    /// </summary>
    private string? ResolveReadCommand(string prefix, string? suffix) => ResolveReadCommandId(prefix, suffix ?? string.Empty);

    private string? FindFrequencyReadCommandName(string vfo) => ResolveSuffixedCommandId(vfo);

    private Task<ReadBackResult> WaitForReadBackAsync(string commandName, string? subCommand, CancellationToken ct)
        => ReadBackAsync(commandName, subCommand, ct);

    private Task<ReadBackResult> RunCommandStepAsync(string commandName, string? subCommand, CancellationToken ct)
        => ReadBackAsync(commandName, subCommand, ct);

    /// <summary>
    /// Only ReadFailed counts as a timeout; every other ReadBackResult, including reads that
    /// answered without showing a change, is reported as Updated.
    /// </summary>
    private async Task<StateWaitResult> WaitForStateConditionAsync(string commandName, string? vfo, CancellationToken ct)
        => await ReadBackAsync(commandName, vfo, ct) == ReadBackResult.ReadFailed ? StateWaitResult.TimedOut : StateWaitResult.Updated;

    private Task<StateWaitResult> WaitForUpdateAsync(string commandName, string? vfo, CancellationToken ct)
        => WaitForStateConditionAsync(commandName, vfo, ct);

    /// <summary>Filter edges around zero for a bandwidth, e.g. 2400 gives (-1200, 1200).</summary>
    private static (int Low, int High) GetFilterArgs(int width) => SplitAroundZero(width);

    /// <summary>Read commands the read-only test reads: the handbook's get_ and read_ commands.</summary>
    private static readonly ReadOnlyCommandNames s_readOnlyCommands = new();

    private sealed class ReadOnlyCommandNames
    {
        /// <summary>
        /// Matching is by prefix alone and ignores case: "get_freq" and "READ_meter" match,
        /// "set_freq" does not, whatever the handbook defines.
        /// </summary>
        public bool Contains(string commandName)
            => commandName.StartsWith("get_", StringComparison.OrdinalIgnoreCase)
               || commandName.StartsWith("read_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Handbook command of each VFO operation that RunVfoOperationAsync runs.</summary>
    private static string GetOperationName(string operation)
    {
        // Each known operation token maps to its handbook command; any other value is returned
        // unchanged, so a caller may also pass a handbook command name directly.
        if (operation == j.us(-1576734395)) return "vfo_atob";
        if (operation == j.us(-1576734345)) return "vfo_btoa";
        if (operation == j.us(-1576734343)) return "vfo_equalize";
        if (operation == j.us(-1576734491)) return "vfo_swap";
        return operation;
    }

    // ── Roger beep (the radio state has no member for it: the runner keeps what it last sent) ──

    private bool _rogerBeep;
    /// <summary>
    /// Both fields start false and change only after the radio accepted a send, so after a failed
    /// command the getters still report the last accepted value.
    /// </summary>
    private bool _rogerBeepMode;

    /// <summary>
    /// Each setter sends its own custom command and passes a callback that stores the new value in
    /// the matching field.
    /// </summary>
    private Task<CommandResult> SetRogerBeepAsync(bool enabled, CancellationToken ct)
        => SendSettingAsync("RogBeepchk4", enabled, v => _rogerBeep = v, ct);

    private bool GetRogerBeepState() => _rogerBeep;

    private Task<CommandResult> SetRogerBeepModeAsync(bool enabled, CancellationToken ct)
        => SendSettingAsync("RogBeepchk7", enabled, v => _rogerBeepMode = v, ct);

    private bool GetRogerBeepMode() => _rogerBeepMode;

    private async Task<CommandResult> SendSettingAsync(string commandName, bool enabled, Action<bool> remember, CancellationToken ct)
    {
        // Custom commands are sent only through a RadioHandler; any other handler gets
        // NotSupported and nothing is sent or remembered.
        if (_handler is not RadioHandler radio)
            return CommandResult.Fail(ResponseCodes.NotSupported, commandName + " needs a RadioHandler");
        // The flag travels as a number: true sends ("enabled", 1) and false sends ("enabled", 0).
        var result = await radio.ExecuteCustomCommandAsync(commandName, ct, ("enabled", enabled ? 1 : 0));
        if (result.Success) remember(enabled);
        return result;
    }
}

/// <summary>
/// Whether a diagnostics wait for a state update ended with the update or timed out.
/// </summary>
internal enum StateWaitResult
{
    Updated,
    /// <summary>
    /// Produced only when the read-back returned ReadFailed.
    /// </summary>
    TimedOut,
}

/// <summary>
/// Handbook commands the diagnostics refer to by purpose.
/// </summary>
internal static class KnownCommands
{
    public const string CwSpeed = "set_cw_speed";
}

/// <summary>
/// Handbook commands of the VFO selection test.
/// </summary>
internal static class CatCommandIds
{
    public const string GetVfoUiInfo = "get_vfo";
    public const string SetVfoUiCommand = "set_vfo";
}
