/*
 * Runs mode and split diagnostics against the radio engine, adding pass, fail or skip results to
 * the shared _tests list and logging progress. The mode fan-out keeps the candidate modes the
 * profile has commands for and runs alias normalization checks on them, plus a selection and
 * soft-reset check for one mode. The mode set check cycles the active VFO through other supported
 * modes and back, confirms each by reading state, then restores the original mode. The split check
 * sets split on or off, confirms it from engine state and returns a bool instead of recording a
 * result.
 */
using LORVOLIA.Contracts;
using LORVOLIA.Contracts.Radio;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Radio;

internal sealed partial class DiagnosticsRunner
{
    private async Task RunModeFanoutAsync(CancellationToken ct)
    {
        Log(j.us(-1576736198));
        // A candidate is kept only when the operation name built by GetOperationName is a key in
        // the profile's command table; Where keeps the array order.
        var fanoutModes = new[] { j.us(-1576734395), j.us(-1576734345), j.us(-1576734343), j.us(-1576734491) }
            .Where(mode => _profile.Commands.ContainsKey(GetOperationName(mode)))
            .ToList();

        // With no candidate available, the whole fan-out is recorded as one skipped result.
        if (fanoutModes.Count == 0)
        {
            Log(j.us(-1576735805));
            _tests.Add(DiagTestResult.Skip(j.us(-1576735908), j.us(-1576735921)));
            return;
        }

        // When both of the first two candidates are present they run in a fixed order; otherwise
        // the loop below runs whichever one is present, or none.
        if (fanoutModes.Contains(j.us(-1576734395)) && fanoutModes.Contains(j.us(-1576734345)))
        {
            // Cancellation is checked before each awaited check, so a cancel also takes effect
            // between checks.
            ct.ThrowIfCancellationRequested();
            await RunModeAliasNormalizationCheckAsync(j.us(-1576734395), ct);
            ct.ThrowIfCancellationRequested();
            await RunModeAliasNormalizationCheckAsync(j.us(-1576734345), ct);
        }
        else
        {
            foreach (var sharedMode in fanoutModes.Where(mode => mode == j.us(-1576734395) || mode == j.us(-1576734345)))
            {
                ct.ThrowIfCancellationRequested();
                await RunModeAliasNormalizationCheckAsync(sharedMode, ct);
            }
        }

        // The fourth candidate gets an alias check first, then the selection and soft-reset check.
        if (fanoutModes.Contains(j.us(-1576734491)))
        {
            ct.ThrowIfCancellationRequested();
            await RunModeAliasNormalizationCheckAsync(j.us(-1576734491), ct);
            ct.ThrowIfCancellationRequested();
            await RunModeSelectionAndSoftResetCheckAsync(j.us(-1576734491), j.us(-1576735902), ct);
        }
    }

    private async Task RunModeSetCheckAsync(CancellationToken ct)
    {
        Log(j.us(-1576738064));
        if (!_profile.Commands.ContainsKey(j.us(-1576738169)))
        {
            Log(j.us(-1576738167));
            _tests.Add(DiagTestResult.Skip(j.us(-1576738178), j.us(-1576738198)));
            return;
        }

        var originalState = _engine.CurrentState;
        var activeVfo = originalState.ActiveVfo;
        // originalMode is null when the active VFO has no entry in Vfos.
        var originalMode = originalState.Vfos.TryGetValue(activeVfo, out var activeVfoState) ? activeVfoState.Mode : null;

        // If the state condition cannot be awaited for this VFO, the fallback runs without
        // readback and receives originalMode even when it is null or empty.
        if (!CanAwaitStateCondition(j.us(-1576698019), activeVfo))
        {
            await RunModeSetWithoutReadbackAsync(j.us(-1576738178), originalMode, ct);
            return;
        }

        // Without a known original mode there is nothing to return to, so the test is skipped.
        if (string.IsNullOrEmpty(originalMode))
        {
            Log(j.us(-1576738290));
            _tests.Add(DiagTestResult.Skip(j.us(-1576738178), j.us(-1576737907)));
            return;
        }

        // Up to two supported modes that differ from the original, compared case-insensitively,
        // are followed by the original itself, so the run ends where it began. For example,
        // supported A, B, C with original B gives A, C, B; if only B is supported, the list is
        // just B.
        var targetModes = _profile.SupportedModes
            .Where(mode => !string.Equals(mode, originalMode, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .Append(originalMode)
            .ToList();

        Log($"{j.us(-1576734569)}{j.us(-1576738178)}{j.us(-1576737886)}{originalMode}{j.us(-1576737968)}{string.Join(j.us(-1576730708), targetModes)}");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var failures = new List<string>();

        try
        {
            foreach (var mode in targetModes)
            {
                ct.ThrowIfCancellationRequested();

                // A rejected set is recorded as a failure and the loop moves on without waiting
                // for state.
                var result = await _engine.SetModeAsync(mode, null, null, ct);
                if (!result.Success)
                {
                    Log($"{j.us(-1576737970)}{mode}{j.us(-1576737941)}{result.ErrorCode}{j.us(-1576675042)}{result.ErrorMessage}");
                    failures.Add(mode);
                    continue;
                }

                var waitResult = await WaitForStateConditionAsync(j.us(-1576698019), activeVfo, ct);
                // Only a timeout counts as failure here; any other wait result goes on to the
                // readback comparison.
                if (waitResult == StateWaitResult.TimedOut)
                {
                    Log($"{j.us(-1576737970)}{mode}{j.us(-1576738021)}");
                    failures.Add(mode);
                    continue;
                }

                var observed = _engine.CurrentState.Vfos.TryGetValue(activeVfo, out var observedVfoState) ? observedVfoState.Mode : null;
                if (string.Equals(observed, mode, StringComparison.OrdinalIgnoreCase))
                {
                    Log($"{j.us(-1576738001)}{mode}{j.us(-1576732092)}{observed}{j.us(-1576732061)}");
                }
                else
                {
                    Log($"{j.us(-1576737970)}{mode}{j.us(-1576732055)}{mode}{j.us(-1576734383)}{observed ?? j.us(-1576732252)}{j.us(-1576732152)}");
                    failures.Add(mode);
                }
            }

            sw.Stop();
            // Pass requires every target to succeed, and the elapsed time covers all of them.
            if (failures.Count == 0)
            {
                Log($"{j.us(-1576734529)}{j.us(-1576738178)}{j.us(-1576734560)}{targetModes.Count}{j.us(-1576737588)}{sw.ElapsedMilliseconds}{j.us(-1576734637)}");
                _tests.Add(DiagTestResult.Pass(j.us(-1576738178), j.us(-1576737564) + string.Join(j.us(-1576692530), targetModes), sw.Elapsed));
            }
            else
            {
                Log($"{j.us(-1576734632)}{j.us(-1576738178)}{j.us(-1576734647)}{failures.Count}{j.us(-1576737643)}{targetModes.Count}{j.us(-1576738643)}{string.Join(j.us(-1576692530), failures)}");
                _tests.Add(DiagTestResult.Fail(j.us(-1576738178), j.us(-1576737635) + string.Join(j.us(-1576692530), failures), sw.Elapsed));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not recorded as a failed test; the finally block
            // still restores the mode.
            throw;
        }
        catch (Exception ex)
        {
            Log($"{j.us(-1576734632)}{j.us(-1576738178)}{j.us(-1576734598)}{ex.GetType().Name}{j.us(-1576675042)}{ex.Message}");
            _tests.Add(DiagTestResult.Fail(j.us(-1576738178), j.us(-1576734698) + ex.Message, sw.Elapsed));
        }
        finally
        {
            try
            {
                // The original mode is set again only when the active VFO reports a different one,
                // with CancellationToken.None so this still runs after a cancel. Restore errors
                // are only logged.
                if (!string.Equals(_engine.CurrentState.Vfos.GetValueOrDefault(activeVfo)?.Mode, originalMode, StringComparison.OrdinalIgnoreCase))
                {
                    _ = await _engine.SetModeAsync(originalMode, null, null, CancellationToken.None);
                }
            }
            catch (Exception restoreEx)
            {
                Log($"{j.us(-1576737650)}{restoreEx.Message}");
            }
        }
    }

    /// <summary>
    /// Returns true only when the set succeeds, the wait does not time out and the engine's Split
    /// equals the requested value.
    /// </summary>
    private async Task<bool> RunSplitSetCheckAsync(bool split, CancellationToken ct)
    {
        var label = $"{j.us(-1576734716)}{split}{j.us(-1576675296)}";
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var setResult = await _engine.SetSplitAsync(split, null, ct);
        if (!setResult.Success)
        {
            Log($"{j.us(-1576734668)}{label}{j.us(-1576734687)}{setResult.ErrorCode}{j.us(-1576675042)}{setResult.ErrorMessage}");
            return false;
        }

        // The cast selects the overload that takes a nullable string VFO, and null is passed.
        var waitResult = await WaitForStateConditionAsync(j.us(-1576734242), (string?)null, ct);
        if (waitResult == StateWaitResult.TimedOut)
        {
            Log($"{j.us(-1576734668)}{label}{j.us(-1576734270)}");
            return false;
        }

        var final = _engine.CurrentState.Split;
        // The stopwatch stops after readback, so the logged time covers the set and the wait.
        sw.Stop();
        if (final == split)
        {
            Log($"{j.us(-1576734314)}{label}{j.us(-1576734333)}{final}{j.us(-1576675271)}{sw.ElapsedMilliseconds}{j.us(-1576734637)}");
            return true;
        }

        Log($"{j.us(-1576734668)}{label}{j.us(-1576734275)}{split}{j.us(-1576734383)}{final}");
        return false;
    }
}
