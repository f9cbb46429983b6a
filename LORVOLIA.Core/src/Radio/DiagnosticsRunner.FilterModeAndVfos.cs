/*
 * Runs the filter, read-only command, mode and VFO diagnostic tests, recording outcomes in the
 * shared _results list and progress through Log. The filter and mode tests change a radio setting
 * with the caller's token, then restore the earlier value in a finally block using
 * CancellationToken.None. The restore therefore still runs on cancellation, while the cancellation
 * is rethrown to the caller. Any other exception becomes a Fail result instead of propagating. The
 * read-only and VFO tests loop over handbook-defined items, checking the token before each one and
 * handing it to a per-item test method.
 */
using System.Diagnostics;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Contracts.Radio;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Executes diagnostic tests against a connected radio.  The set_filter and
/// mode tests always restore the original setting afterwards.
/// </summary>
internal sealed partial class DiagnosticsRunner
{
    /// <summary>
    /// Probes the filter by setting a width different from the current one. Where read-back is
    /// supported, it then confirms the new width through a state update. For example, an original
    /// 2400 gives a probe of 3000, and an original 1800 gives a probe of 2400.
    /// </summary>
    private async Task TestSetFilterAsync(CancellationToken ct)
    {
        const string testName = "set_filter";
        Log(j.us(-1576731758));
        // Without this handbook command the test is recorded as skipped and the radio is never
        // touched.
        if (!_handbook.Commands.ContainsKey(j.us(-1576731739)))
        {
            Log(j.us(-1576731819));
            _results.Add(DiagTestResult.Skip(testName, j.us(-1576731856)));
            return;
        }
        string vfo = _radio.CurrentState.ActiveVfo;
        // A VFO missing from the state map yields 0, which later suppresses rollback because there
        // is no known width to return to.
        int originalWidth = (_radio.CurrentState.Vfos.TryGetValue(vfo, out VfoState vfoState) ? vfoState.FilterWidth : 0);
        int probeWidth = ((originalWidth == 2400) ? 3000 : 2400);
        // The same GetFilterArgs helper encodes the rollback width, so the probe and the restore
        // are converted into SetFilterAsync arguments the same way.
        var (probeIf, probeWid) = GetFilterArgs(probeWidth);
        if (SupportsReadBack(j.us(-1576731438)))
        {
            // In this branch the stopwatch keeps running through the wait for the state update, so
            // a pass reports command time plus update latency.
            Stopwatch sw = Stopwatch.StartNew();
            var widthConfirmed = false;
            try
            {
                try
                {
                    CommandResult result = await _radio.SetFilterAsync(probeIf, probeWid, vfo, ct);
                    if (!result.Success)
                    {
                        Log($"{j.us(-1576734632)}{testName}{j.us(-1576731456)}{probeIf}{j.us(-1576693340)}{probeWid}{j.us(-1576732869)}{result.ErrorCode}{j.us(-1576675042)}{result.ErrorMessage}");
                        _results.Add(DiagTestResult.Fail(testName, j.us(-1576731417) + result.ErrorCode, sw.Elapsed));
                        return;
                    }
                    // A timeout counts as a failure, and widthConfirmed stays false, so the
                    // finally block rolls back without consulting the cached width.
                    if (await WaitForUpdateAsync(j.us(-1576731639), vfo, ct) == StateWaitResult.TimedOut)
                    {
                        Log(j.us(-1576731609));
                        _results.Add(DiagTestResult.Fail(testName, j.us(-1576731230), sw.Elapsed));
                        return;
                    }
                    // Set only after the update arrived, because from here on the cached state
                    // reflects the radio's report.
                    widthConfirmed = true;
                    int readBack = _radio.CurrentState.Vfos.TryGetValue(vfo, out VfoState updated) ? updated.FilterWidth : 0;
                    sw.Stop();
                    // Only an exact match passes; a probe of 2400 with a read-back of 2500 is
                    // recorded as a failure quoting both widths.
                    if (readBack == probeWidth)
                    {
                        Log($"{j.us(-1576734529)}{testName}{j.us(-1576731314)}{readBack}{j.us(-1576675271)}{sw.ElapsedMilliseconds}{j.us(-1576734637)}");
                        _results.Add(DiagTestResult.Pass(testName, $"{j.us(-1576731269)}{originalWidth}{j.us(-1576731282)}{readBack}", sw.Elapsed));
                    }
                    else
                    {
                        Log($"{j.us(-1576734632)}{testName}{j.us(-1576732276)}{probeWidth}{j.us(-1576734383)}{readBack}");
                        _results.Add(DiagTestResult.Fail(testName, $"{j.us(-1576732329)}{probeWidth}{j.us(-1576734383)}{readBack}", sw.Elapsed));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than recorded as a failure; the finally
                    // block still restores the width.
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"{j.us(-1576734632)}{testName}{j.us(-1576734598)}{ex.GetType().Name}{j.us(-1576675042)}{ex.Message}");
                    _results.Add(DiagTestResult.Fail(testName, j.us(-1576734698) + ex.Message, sw.Elapsed));
                }
            }
            finally
            {
                // Rollback runs on every exit path, including failure, timeout and cancellation,
                // when a width was known, unless the radio reported a new width that is already
                // the original one; before that report the cached width cannot be trusted.
                if (originalWidth > 0 && (!widthConfirmed || (_radio.CurrentState.Vfos.TryGetValue(vfo, out VfoState current) ? current.FilterWidth : 0) != originalWidth))
                {
                    var (rollbackIf, rollbackWid) = GetFilterArgs(originalWidth);
                    try
                    {
                        // CancellationToken.None lets the restore proceed after ct is cancelled.
                        // Its failure is only logged, so the test result or the cancellation
                        // already in flight is kept.
                        await _radio.SetFilterAsync(rollbackIf, rollbackWid, vfo, CancellationToken.None);
                    }
                    catch (Exception ex2)
                    {
                        Log(j.us(-1576731560) + ex2.Message);
                    }
                }
            }
        }
        else
        {
            // Without read-back, a successful command response alone counts as a pass, and the
            // stopwatch measures only the command round trip.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                try
                {
                    CommandResult result = await _radio.SetFilterAsync(probeIf, probeWid, vfo, ct);
                    sw.Stop();
                    if (!result.Success)
                    {
                        Log($"{j.us(-1576734632)}{testName}{j.us(-1576731456)}{probeIf}{j.us(-1576693340)}{probeWid}{j.us(-1576732869)}{result.ErrorCode}{j.us(-1576675042)}{result.ErrorMessage}");
                        _results.Add(DiagTestResult.Fail(testName, j.us(-1576731417) + result.ErrorCode, sw.Elapsed));
                        return;
                    }
                    RecordPass(testName, $"{j.us(-1576731499)}{probeWidth}{j.us(-1576731506)}", sw.Elapsed);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"{j.us(-1576734632)}{testName}{j.us(-1576734598)}{ex.GetType().Name}{j.us(-1576675042)}{ex.Message}");
                    _results.Add(DiagTestResult.Fail(testName, j.us(-1576734698) + ex.Message, sw.Elapsed));
                }
            }
            finally
            {
                // The rollback is attempted whether or not the probe succeeded, provided a width
                // was known before the test.
                if (originalWidth > 0)
                {
                    var (rollbackIf, rollbackWid) = GetFilterArgs(originalWidth);
                    try
                    {
                        await _radio.SetFilterAsync(rollbackIf, rollbackWid, vfo, CancellationToken.None);
                    }
                    catch (Exception ex2)
                    {
                        Log(j.us(-1576731560) + ex2.Message);
                    }
                }
            }
        }
    }

    private async Task TestReadOnlyCommandsAsync(CancellationToken ct)
    {
        // Only commands present both in the handbook and in s_readOnlyCommands are tested, sorted
        // by key so every run visits them in the same order.
        List<string> readOnlyCommands = (from kv in _handbook.Commands
            where s_readOnlyCommands.Contains(kv.Key)
            orderby kv.Key
            select kv.Key).ToList();
        Log($"{j.us(-1576734007)}{readOnlyCommands.Count}{j.us(-1576734062)}");
        // With nothing to test, the method logs and returns without adding any result, not even a
        // skip.
        if (readOnlyCommands.Count == 0)
        {
            Log(j.us(-1576734078));
            return;
        }
        foreach (string cmd in readOnlyCommands)
        {
            // Checked between commands, so a cancellation stops the loop before the next command
            // is sent.
            ct.ThrowIfCancellationRequested();
            await TestReadOnlyCommandAsync(cmd, ct);
        }
    }

    private async Task TestModeAsync(string originalMode, string testName, CancellationToken ct)
    {
        // This picks the handbook's supported mode that matches originalMode ignoring case, or
        // else the first supported mode. A null originalMode matches nothing and falls through to
        // the first mode. An empty SupportedModes list leads to a skip.
        string testMode = _handbook.SupportedModes.FirstOrDefault((string m) => m.Equals(originalMode, StringComparison.OrdinalIgnoreCase))
            ?? _handbook.SupportedModes.FirstOrDefault();
        if (string.IsNullOrEmpty(testMode))
        {
            Log(j.us(-1576732340) + testName + j.us(-1576736433));
            _results.Add(DiagTestResult.Skip(testName, j.us(-1576736494)));
            return;
        }
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            try
            {
                // Both extra arguments are passed as null and are likewise null on the restore
                // call below.
                CommandResult result = await _radio.SetModeAsync(testMode, null, null, ct);
                sw.Stop();
                if (!result.Success)
                {
                    Log($"{j.us(-1576734632)}{testName}{j.us(-1576736503)}{testMode}{j.us(-1576732869)}{result.ErrorCode}{j.us(-1576675042)}{result.ErrorMessage}");
                    _results.Add(DiagTestResult.Fail(testName, j.us(-1576736478) + testMode + j.us(-1576695810) + result.ErrorCode, sw.Elapsed));
                    return;
                }
                RecordPass(testName, j.us(-1576736478) + testMode + j.us(-1576736045), sw.Elapsed);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log($"{j.us(-1576734632)}{testName}{j.us(-1576734598)}{ex.GetType().Name}{j.us(-1576675042)}{ex.Message}");
                _results.Add(DiagTestResult.Fail(testName, j.us(-1576734698) + ex.Message, sw.Elapsed));
            }
        }
        finally
        {
            // A null or empty originalMode skips the restore, leaving the radio in testMode.
            if (!string.IsNullOrEmpty(originalMode))
            {
                try
                {
                    await _radio.SetModeAsync(originalMode, null, null, CancellationToken.None);
                }
                catch (Exception ex2)
                {
                    Log(j.us(-1576733081) + testName + j.us(-1576736103) + ex2.Message);
                }
            }
        }
    }

    /// <summary>
    /// Runs one per-VFO test for each VFO the handbook lists, or records a skip when the required
    /// command is absent.
    /// </summary>
    private async Task TestVfosAsync(CancellationToken ct)
    {
        Log(j.us(-1576731371));
        if (!_handbook.Commands.ContainsKey(j.us(-1576730930)))
        {
            Log(j.us(-1576730885));
            _results.Add(DiagTestResult.Skip(j.us(-1576731050), j.us(-1576731070)));
            return;
        }
        // Computed once per run from the command definition's VfoScope, compared ignoring case,
        // and passed unchanged to every per-VFO test.
        bool scopeMatches = _handbook.Commands.TryGetValue(j.us(-1576730930), out CommandDefinition definition)
            && definition.VfoScope.Equals(j.us(-1576731039), StringComparison.OrdinalIgnoreCase);
        // The state is read once before the loop, so every VFO test receives this same value
        // rather than re-reading _radio.CurrentState.
        RadioState state = _radio.CurrentState;
        foreach (string vfo in _handbook.AvailableVfos)
        {
            ct.ThrowIfCancellationRequested();
            await TestVfoAsync(vfo, state, scopeMatches, ct);
        }
    }
}
