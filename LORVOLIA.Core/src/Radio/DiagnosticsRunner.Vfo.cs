/*
 * Runs the VFO selection diagnostic and adds one pass, fail or skip entry to _results for each
 * run. The test is skipped when the rig lacks GetVfoUiInfo or advertises no channels. When
 * SetVfoUiCommand exists, each advertised channel is set, followed by a command step, and checked
 * against the active-VFO mirror in _state; otherwise only one channel is set. Both paths restore
 * the starting VFO with CancellationToken.None, so restoration is attempted even after
 * cancellation. Cancellation propagates to the caller, and any other exception becomes a Fail
 * result.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

internal sealed partial class DiagnosticsRunner
{
    /// <summary>
    /// Exercises VFO selection. When the VFO-UI command is available, every advertised
    /// channel is selected and confirmed in turn; otherwise a single target channel is set.
    /// The previously active VFO is restored afterwards.
    /// </summary>
    public async Task RunVfoTestsAsync(CancellationToken ct)
    {
        const string TestName = "VFO A/B";
        Log("==== VFO A/B TEST START ====");

        if (!_context.Commands.ContainsKey(CatCommandIds.GetVfoUiInfo))
        {
            Log("GetVfoUiInfo not available — VFO A/B test skipped.");
            _results.Add(DiagTestResult.Skip(TestName, "Not supported on this rig"));
            return;
        }

        // Captured before any switching, so the finally blocks can return the rig to the VFO it
        // had when the test began.
        var previousVfo = _state.CurrentState.ActiveVfo;
        var channels = _context.AvailableVfos;
        if (channels.Count == 0)
        {
            Log("No VFO channels advertised — VFO A/B test skipped.");
            _results.Add(DiagTestResult.Skip(TestName, "No VFO channels advertised"));
            return;
        }

        // Failures are collected rather than ending the loop, so one bad channel still lets the
        // remaining channels be checked, and all of them are reported in a single Fail entry.
        if (IsCommandAvailable(CatCommandIds.SetVfoUiCommand))
        {
            var channelSw = System.Diagnostics.Stopwatch.StartNew();
            var failures = new List<string>();
            try
            {
                foreach (var channel in channels)
                {
                    ct.ThrowIfCancellationRequested();

                    // Select the channel via the rig's VFO-UI surface
                    var setResult = await _state.SetVfoAsync(channel, ct);
                    if (!setResult.Success)
                    {
                        Log($"  VFO_{channel} set — FAIL: {setResult.ErrorCode}: {setResult.ErrorMessage}");
                        failures.Add($"VFO_{channel} set failed: {setResult.ErrorCode}");
                        continue;
                    }

                    // Only ReadFailed counts as a failure here; any other outcome falls through to
                    // the mirror check.
                    var outcome = await RunCommandStepAsync("VFO-CHAN-GAIN", null, ct);
                    if (outcome == ReadBackResult.ReadFailed)
                    {
                        Log($"  VFO_{channel} — FAIL (command step failed)");
                        failures.Add($"VFO_{channel} command step failed");
                        continue;
                    }

                    var mirror = _state.CurrentState.ActiveVfo;
                    // The comparison ignores case, so a mirror value of "a" confirms channel "A".
                    if (string.Equals(mirror, channel, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"  VFO_{channel} — PASS (active VFO mirror confirms '{mirror}')");
                    }
                    else
                    {
                        Log($"  VFO_{channel} — expected '{channel}', active VFO mirror shows '{mirror}'");
                        failures.Add($"VFO_{channel} not confirmed by rig state, active VFO mirror shows {mirror}");
                    }
                }

                channelSw.Stop();

                // Pass requires every channel to succeed. For example, with channels A and B,
                // where the mirror still shows A after B is set, the result is Fail with one entry
                // for VFO_B.
                if (failures.Count == 0)
                {
                    Log($"{TestName} — PASS: {channels.Count} channels verified in {channelSw.ElapsedMilliseconds} ms");
                    _results.Add(DiagTestResult.Pass(TestName,
                        "All channels verified: " + string.Join(", ", channels),
                        channelSw.Elapsed));
                }
                else
                {
                    Log("VFO channel switching — FAIL: " + string.Join(", ", failures));
                    _results.Add(DiagTestResult.Fail(TestName, string.Join(", ", failures), channelSw.Elapsed));
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not recorded as a test failure; the finally
                // block still attempts the restore.
                throw;
            }
            catch (Exception ex)
            {
                Log($"{TestName} — FAIL exception: {ex.GetType().Name}: {ex.Message}");
                _results.Add(DiagTestResult.Fail(TestName, "Exception: " + ex.Message, channelSw.Elapsed));
            }
            finally
            {
                // Restore prior channel before completing.
                try
                {
                    // The restore is sent only when the mirror differs from the saved VFO. Its
                    // result object is not inspected, so only a thrown exception produces the
                    // warning.
                    if (!string.Equals(_state.CurrentState.ActiveVfo, previousVfo, StringComparison.OrdinalIgnoreCase))
                        await _state.SetVfoAsync(previousVfo, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Log("Warning: failed to restore VFO: " + ex.Message);
                }
            }
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Prefers channel "A" in any letter case and otherwise takes the first advertised
            // channel; for example, ["B", "a"] selects "a".
            var targetChannel = channels.FirstOrDefault(c => string.Equals(c, "A", StringComparison.OrdinalIgnoreCase)) ?? channels[0];
            var switchResult = await _state.SetVfoAsync(targetChannel, ct);
            // Stopped immediately after the set, so the recorded time covers only the switch
            // itself.
            sw.Stop();

            if (!switchResult.Success)
            {
                Log($"{TestName} — VFO {targetChannel} set — FAIL: {switchResult.ErrorCode}: {switchResult.ErrorMessage}");
                _results.Add(DiagTestResult.Fail(TestName, $"VFO {targetChannel} set failed: {switchResult.ErrorCode}", sw.Elapsed));
                return;
            }

            Pass(TestName, $"VFO {targetChannel} set successfully", sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log($"{TestName} — FAIL exception: {ex.GetType().Name}: {ex.Message}");
            _results.Add(DiagTestResult.Fail(TestName, "Exception: " + ex.Message, sw.Elapsed));
        }
        finally
        {
            try
            {
                // Unlike the multi-channel path, this restore is sent unconditionally, even when
                // the active VFO already matches the saved one.
                await _state.SetVfoAsync(previousVfo, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log("Warning: failed to restore VFO: " + ex.Message);
            }
        }
    }
}
