/*
 * Runs radio toggle diagnostics and records each outcome in _testResults. RunToggleTestsAsync
 * hands two roger beep checks to RunSettingTestAsync in turn. RunToggleAsync first checks that the
 * command exists in the handbook, then reads the current state through the supplied delegate. If
 * the named control can be read, it sets both states and checks each one against that control.
 * Otherwise it sends the opposite state once and records a pass on success. After the handbook
 * check, every path sends the original state back in a finally block with CancellationToken.None,
 * so a cancelled or failed test still tries to restore it.
 */
using System.Diagnostics;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Diagnostics toggle tests.
/// Sends toggle commands with a given state, reads it back, logs PASS/FAIL
/// and restores the original state.
/// </summary>
internal sealed partial class DiagnosticsRunner
{
    /// <summary>
    /// Run the toggle diagnostics tests.
    /// </summary>
    public async Task RunToggleTestsAsync(CancellationToken ct)
    {
        Log("Running Roger Beep Tests\u2026");

        await RunSettingTestAsync("Roger Beep Test (Roger)",
            "RogBeepchk4", "RogBeepchk6", "RG1",
            SetRogerBeepAsync, GetRogerBeepState, ct);

        // Cancellation is checked between the two tests so the second is skipped, while the first
        // test is left to observe the token itself.
        if (ct.IsCancellationRequested)
            return;

        await RunSettingTestAsync("Roger Beep Test (Roger)",
            "RogBeepchk7", "RogBeepchk6", "RG1",
            SetRogerBeepModeAsync, GetRogerBeepMode, ct);
    }

    // =================================================================
    // Core test runner
    // =================================================================

    /// <summary>
    /// Run a toggle verification test.
    /// With a readable control, both states are set and verified against the control;
    /// otherwise the opposite state is sent once and recorded without readback.
    /// The original state is restored afterwards.
    /// </summary>
    public async Task RunToggleAsync(string commandName, string testName,
        Func<bool> readControl, string controlName,
        Func<bool, CancellationToken, Task<CommandResult>> sendCommand,
        CancellationToken ct, string queryCommandName)
    {
        // An unknown command is recorded as Skip rather than Fail, and it returns before the
        // original state is read, so no restore is sent.
        if (!_handbook.Commands.ContainsKey(commandName))
        {
            Log($"SKIP: {testName} — command '{commandName}' not in CAT database");
            _testResults.Add(DiagTestResult.Skip(testName, $"{commandName} not found"));
            return;
        }

        // Captured before anything is sent, this is the value that both finally blocks restore.
        var original = readControl();

        if (!HasControl(controlName))
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                try
                {
                    // Only the opposite state is sent here: an original of true sends false.
                    var setResult = await sendCommand(!original, ct);
                    stopwatch.Stop();
                    if (!setResult.Success)
                    {
                        Log($"FAIL: {testName} {commandName}({!original}) — set failed: {setResult.ErrorCode}: {setResult.ErrorMessage}");
                        _testResults.Add(DiagTestResult.Fail(testName, commandName + ": " + setResult.ErrorCode, stopwatch.Elapsed));
                        return;
                    }

                    // A pass here means only that the set command reported success, since nothing
                    // is read back to confirm the state.
                    RecordPass(testName, $"{commandName}({!original}) sent, no readback for control '{controlName}'", stopwatch.Elapsed);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // The catch above rethrows cancellation so it propagates instead of being
                    // logged; any other exception becomes a Fail with the elapsed time.
                    Log($"FAIL: {testName} — {ex.GetType().Name}: {ex.Message}");
                    _testResults.Add(DiagTestResult.Fail(testName, "Exception: " + ex.Message, stopwatch.Elapsed));
                }
            }
            finally
            {
                // The restore is always attempted on this path, even after a failed set. A restore
                // failure is only logged as a warning and adds no test result.
                try { await sendCommand(original, CancellationToken.None); }
                catch (Exception ex)
                {
                    Log("WARN: " + testName + " — restore failed: " + ex.Message);
                }
            }
            return;
        }

        var testStopwatch = Stopwatch.StartNew();
        var failReasons = new List<string>();
        bool anySent = false;

        try
        {
            try
            {
                // True is set first, then false. With an original of false the radio already ends
                // on false, but the restore is still sent because anySent is set.
                foreach (var desiredState in new[] { true, false })
                {
                    ct.ThrowIfCancellationRequested();

                    // Set before the await, so a send that throws still triggers the restore in
                    // the finally block.
                    anySent = true;
                    var setResult = await sendCommand(desiredState, ct);
                    if (!setResult.Success)
                    {
                        Log($"  FAIL: {commandName}({desiredState}) — set failed: {setResult.ErrorCode}: {setResult.ErrorMessage}");
                        failReasons.Add($"Set({desiredState}): {setResult.ErrorCode}");
                        // A failed set skips the readback for that state, but the loop still tries
                        // the other state.
                        continue;
                    }

                    // Only ReadFailed counts as no response; any other result goes on to compare
                    // readControl() with the desired state.
                    if (await ReadBackAsync(queryCommandName, null, ct) == ReadBackResult.ReadFailed)
                    {
                        Log($"  FAIL: {commandName}({desiredState}) — no response to state query");
                        failReasons.Add($"Set({desiredState}): no response");
                    }
                    else
                    {
                        bool controlState = readControl();
                        if (controlState == desiredState)
                        {
                            Log($"  PASS: {commandName}({desiredState}) — control={controlState}");
                        }
                        else
                        {
                            Log($"  FAIL: {commandName}({desiredState}) — expected {desiredState}, got {controlState}");
                            failReasons.Add($"Set({desiredState}) got {controlState}");
                        }
                    }
                }

                testStopwatch.Stop();

                // Both states must pass. Otherwise the reasons are joined, for example "Set(True)
                // got False; Set(False): no response".
                if (failReasons.Count == 0)
                {
                    Log($"PASS: {testName} — both states verified in {testStopwatch.ElapsedMilliseconds} ms");
                    _testResults.Add(DiagTestResult.Pass(testName, "Success", testStopwatch.Elapsed));
                }
                else
                {
                    Log("FAIL: " + testName + " " + string.Join("; ", failReasons));
                    _testResults.Add(DiagTestResult.Fail(testName, string.Join("; ", failReasons), testStopwatch.Elapsed));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log($"FAIL: {testName} — {ex.GetType().Name}: {ex.Message}");
                _testResults.Add(DiagTestResult.Fail(testName, "Exception: " + ex.Message, testStopwatch.Elapsed));
            }
        }
        finally
        {
            try
            {
                // Restore is sent whenever a command was sent or the control differs from the value
                // read before the test, since the control may not reflect the radio's state.
                if (anySent || readControl() != original)
                    await sendCommand(original, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // As on the other path, a restore failure is only logged and leaves the recorded
                // result unchanged.
                Log("WARN: " + testName + " — restore failed: " + ex.Message);
            }
        }
    }
}
