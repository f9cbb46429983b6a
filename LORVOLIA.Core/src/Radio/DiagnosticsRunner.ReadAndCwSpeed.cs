/*
 * Runs diagnostic checks against the live rig, and each adds at most one entry to the shared
 * _results list while logging progress through Log. The read test fetches one command and passes
 * or fails on the rig's reported success. The CW speed test writes 22 WPM. Where no read-back
 * exists, it records the write as unverified; otherwise it waits for a read-back and compares the
 * state value with 22. Cancellation is rethrown instead of recorded, other exceptions become
 * failed results, and the speed restore uses CancellationToken.None so it still runs after a
 * cancelled run.
 */
using System.Diagnostics;

namespace LORVOLIA.Core.Radio;

internal sealed partial class DiagnosticsRunner
{
    /// <summary>
    /// Reads a single command once from the live rig and records the result under the command's name.
    /// </summary>
    private async Task RunReadTestAsync(string commandName, CancellationToken ct)
    {
        Log("Running: " + commandName);
        // The stopwatch starts before the try so that the exception path can still report how long
        // the attempt ran.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var result = await _rig.ReadCommandOnceAsync(commandName, ct);

            stopwatch.Stop();
            if (result.Success)
            {
                // Parsed values are flattened to key=value pairs joined by commas. For example,
                // entries A=1 and B=2 give "A=1, B=2", and an empty set gives "(no payload)",
                // which then becomes the pass detail.
                var values = result.ParsedValues.Count > 0
                    ? string.Join(", ", result.ParsedValues.Select(kv => $"{kv.Key}={kv.Value}"))
                    : "(no payload)";
                Log($"✓ {commandName}: [{values}] in {stopwatch.ElapsedMilliseconds}ms");
                _results.Add(DiagTestResult.Pass(commandName, values, stopwatch.Elapsed));
            }
            else
            {
                Log($"✗ {commandName}: {result.Status} ({result.Error ?? string.Empty}) in {stopwatch.ElapsedMilliseconds}ms");
                _results.Add(DiagTestResult.Fail(commandName, $"{result.Status}: {result.Error}", stopwatch.Elapsed));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a stopped run ends instead of being logged as a
            // failing command.
            throw;
        }
        catch (Exception ex)
        {
            Log($"✗ {commandName}: {ex.GetType().Name}: {ex.Message}");
            _results.Add(DiagTestResult.Fail(commandName, "Exception: " + ex.Message, stopwatch.Elapsed));
        }
    }

    /// <summary>
    /// Sets the CW speed to 22 WPM and, where the rig can report it back, verifies the change.
    /// The original speed is always restored afterwards.
    /// </summary>
    private async Task RunCwSpeedWriteTestAsync(CancellationToken ct)
    {
        const string testName = "CW Speed";
        Log("Running: CW Speed");

        // A profile without the CW speed command records a Skip and returns before any write, so
        // there is nothing to restore.
        if (!_profile.Commands.ContainsKey(KnownCommands.CwSpeed))
        {
            Log("○ CW Speed: not in catalog");
            _results.Add(DiagTestResult.Skip(testName, "not in catalog"));
            return;
        }

        // The speed is captured before the write so that the finally blocks can put the rig back.
        // A null value means the state had no known speed, and no restore is attempted.
        var originalWpm = _rig.CurrentState.CwWpm;

        if (!CanVerifyAfterSet(KnownCommands.CwSpeed))
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                try
                {
                    var result = await _rig.SetCwSpeedAsync(22, ct);
                    stopwatch.Stop();

                    if (!result.Success)
                    {
                        Log($"✗ {testName}: set 22 WPM failed ({result.ErrorCode}): {result.ErrorMessage}");
                        _results.Add(DiagTestResult.Fail(testName, "Could not set CW speed: " + result.ErrorCode, stopwatch.Elapsed));
                        return;
                    }

                    // Acceptance by the rig is recorded as unverified instead of passed, because
                    // nothing has confirmed the new speed.
                    AddUnverified(testName, "Set 22 WPM accepted; no read-back available to verify it", stopwatch.Elapsed);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"✗ {testName}: {ex.GetType().Name}: {ex.Message}");
                    _results.Add(DiagTestResult.Fail(testName, "Exception: " + ex.Message, stopwatch.Elapsed));
                }
            }
            finally
            {
                // This restore runs even when the set failed or the original was already 22.
                // Errors from the restore are only logged and do not change the recorded result.
                if (originalWpm.HasValue)
                {
                    try
                    {
                        await _rig.SetCwSpeedAsync(originalWpm.Value, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Log("Could not restore CW speed: " + ex.Message);
                    }
                }
            }
            // Returning here keeps the verifying path below from making a second write.
            return;
        }

        // This stopwatch keeps running through the read-back wait, so the reported time covers
        // both the set and its confirmation.
        var verifyStopwatch = Stopwatch.StartNew();
        try
        {
            try
            {
                var result = await _rig.SetCwSpeedAsync(22, ct);

                if (!result.Success)
                {
                    Log($"✗ {testName}: set 22 WPM failed ({result.ErrorCode}): {result.ErrorMessage}");
                    _results.Add(DiagTestResult.Fail(testName, "Could not set CW speed: " + result.ErrorCode, verifyStopwatch.Elapsed));
                    return;
                }

                // Only ReadFailed is treated as a timeout. Any other outcome goes on to compare
                // the value held in CurrentState, not a value returned by the wait.
                var outcome = await WaitForReadBackAsync(KnownCommands.CwSpeed, null, ct);
                if (outcome == ReadBackResult.ReadFailed)
                {
                    Log("✗ CW Speed: read-back timed out");
                    _results.Add(DiagTestResult.Fail(testName, "Read-back timed out", verifyStopwatch.Elapsed));
                    return;
                }

                var readBack = _rig.CurrentState.CwWpm;
                verifyStopwatch.Stop();

                // readBack is nullable, and a null compares unequal to 22. It is reported as
                // "(none)" in the log and "no value" in the result.
                if (readBack == 22)
                {
                    Log($"✓ {testName}: read back {readBack} in {verifyStopwatch.ElapsedMilliseconds}ms");
                    _results.Add(DiagTestResult.Pass(testName, $"Read back {readBack} WPM", verifyStopwatch.Elapsed));
                }
                else
                {
                    Log($"✗ {testName}: set 22, read back {readBack?.ToString() ?? "(none)"}");
                    _results.Add(DiagTestResult.Fail(testName,
                        $"Set 22, read back {readBack?.ToString() ?? "no value"}", verifyStopwatch.Elapsed));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log($"✗ {testName}: {ex.GetType().Name}: {ex.Message}");
                _results.Add(DiagTestResult.Fail(testName, "Exception: " + ex.Message, verifyStopwatch.Elapsed));
            }
        }
        finally
        {
            // Unlike the unverified path, this restore is skipped when the original speed was
            // already 22.
            if (originalWpm.HasValue && originalWpm.Value != 22)
            {
                try
                {
                    await _rig.SetCwSpeedAsync(originalWpm.Value, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Log("Could not restore CW speed: " + ex.Message);
                }
            }
        }
    }
}
