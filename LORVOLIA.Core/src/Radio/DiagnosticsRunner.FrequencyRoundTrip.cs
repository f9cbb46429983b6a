/*
 * Checks that one VFO's frequency can be set and read back, and records the outcome as a pass,
 * fail or skip entry in _results, with a line in the log for each step. The VFO is moved 10 kHz
 * above its current frequency. If asked to, the runner first makes that VFO the active one. After
 * a short pause it reads the frequency back, either through a driver read command or, on
 * push-based drivers, from the handler's current state. It then compares the reading with the
 * target, allowing the driver's resolution with a floor of 10 Hz. Once the try block is entered,
 * the finally block puts back the first frequency, and the active VFO when it was changed,
 * whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORVOLIA.Core.Radio;

internal sealed partial class DiagnosticsRunner
{
    public async Task RunAsync(string vfo, LORVOLIA.Contracts.Radio.RadioState initialState, bool activeVfo, CancellationToken ct)
    {
        string vfoLabel = $"VFO {vfo}";
        // A VFO missing from the initial state gives 0, so it is skipped the same way as a
        // non-positive frequency.
        var frequency = initialState.Vfos.TryGetValue(vfo, out var vfoState) ? vfoState.Frequency : 0;
        if (frequency <= 0)
        {
            Log($"diagnostics skipped: {vfoLabel} frequency is invalid vfo={vfo} (no current frequency)");
            _results.Add(DiagTestResult.Skip(vfoLabel, "invalid frequency"));
            return;
        }

        // For example, a VFO at 14074000 Hz is tested at 14084000 Hz.
        var testHz = frequency + 10000L;
        string vfoContext = activeVfo ? " active-vfo" : string.Empty;
        Log($"diagnostics testing {vfoLabel}: current={frequency} temporary={testHz}{vfoContext}");

        // Stays null unless SetVfoAsync succeeded, so the finally block only reselects a VFO when
        // this run changed the selection.
        string? selectedVfo = null;
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // The switch happens only when an active-VFO test was asked for and this VFO is not
            // already active, compared without regard to case.
            if (activeVfo && !string.Equals(vfo, initialState.ActiveVfo, StringComparison.OrdinalIgnoreCase))
            {
                if (!_driver.Commands.ContainsKey("SetActiveVfo"))
                {
                    Log($"diagnostics {vfoLabel}: skip active-VFO test — driver does not support SetActiveVfo command");
                    _results.Add(DiagTestResult.Skip(vfoLabel, "does not support active VFO selection"));
                    return;
                }

                var selectResult = await _handler.SetVfoAsync(vfo, ct).ConfigureAwait(false);
                if (!selectResult.Success)
                {
                    Log($"diagnostics {vfoLabel}: SetVfo({vfo}) failed error={selectResult.ErrorCode}");
                    _results.Add(DiagTestResult.Fail(vfoLabel, $"SetVfo failed: {selectResult.ErrorCode}", sw.Elapsed));
                    return;
                }

                // Keeps the previously active VFO for the finally block. If the state had no
                // active VFO, the value is null and nothing is reselected.
                selectedVfo = initialState.ActiveVfo;
                await Task.Delay(100, ct).ConfigureAwait(false);
            }

            var setResult = await _handler.SetFrequencyAsync(testHz, vfo, ct).ConfigureAwait(false);
            if (!setResult.Success)
            {
                Log($"diagnostics {vfoLabel}: SetFrequency failed error={setResult.ErrorCode}: {setResult.ErrorMessage}");
                _results.Add(DiagTestResult.Fail(vfoLabel, $"SetFrequency failed: {setResult.ErrorCode}", sw.Elapsed));
                return;
            }

            await Task.Delay(150, ct).ConfigureAwait(false);

            long actual;
            var readCommandName = FindFrequencyReadCommandName(vfo);

            if (readCommandName is not null)
            {
                var readResult = await _handler.ReadCommandOnceAsync(readCommandName, ct).ConfigureAwait(false);
                if (!readResult.Success)
                {
                    Log($"diagnostics {vfoLabel}: {readCommandName} failed status={readResult.Status}");
                    _results.Add(DiagTestResult.Fail(vfoLabel, $"read delivery failed: {readResult.Status}", sw.Elapsed));
                    return;
                }

                // Takes the first parsed key that contains "Frequency", ignoring case. If several
                // keys match, the dictionary's enumeration order decides which one is used.
                var freqKey = readResult.ParsedValues.Keys.FirstOrDefault(k =>
                    k.Contains("Frequency", StringComparison.OrdinalIgnoreCase));
                if (freqKey is null || !readResult.ParsedValues.TryGetValue(freqKey, out var rawVal))
                {
                    Log($"diagnostics {vfoLabel}: {readCommandName} parsed no frequency field");
                    _results.Add(DiagTestResult.Fail(vfoLabel, "no frequency in response", sw.Elapsed));
                    return;
                }

                // If the parsed value cannot be converted, this throws and the general catch
                // records a failure.
                actual = Convert.ToInt64(rawVal);
            }
            else if (_driver.IsPushBased)
            {
                Log($"diagnostics {vfoLabel}: waiting {400} ms for push propagation");
                await Task.Delay(400, ct).ConfigureAwait(false);

                // If the VFO is absent after the wait, actual becomes 0 and the comparison below
                // fails.
                actual = _handler.CurrentState.Vfos.TryGetValue(vfo, out var vfoAfter) ? vfoAfter.Frequency : 0;
            }
            else
            {
                Log($"diagnostics {vfoLabel}: skip — driver has no read commands for {vfo}");
                _results.Add(DiagTestResult.Skip(vfoLabel, "driver does not expose read commands"));
                return;
            }

            // The tolerance is never below 10 Hz. With a driver resolution of 1, a target of
            // 14084000 and a reading of 14084010 give a delta of 10, which passes.
            var resolution = Math.Max(_driver.FrequencyResolution, 10L);
            var delta = Math.Abs(actual - testHz);
            // The stopwatch stops here so the pass or fail time leaves out the restore work.
            // Earlier failures report the time elapsed up to their exit.
            sw.Stop();

            if (delta <= resolution)
            {
                Log($"diagnostics {vfoLabel}: PASS expected={testHz} actual={actual} delta={delta} elapsed={sw.ElapsedMilliseconds}ms");
                _results.Add(DiagTestResult.Pass(vfoLabel, $"expected {testHz}, got {actual}", sw.Elapsed));
            }
            else
            {
                Log($"diagnostics {vfoLabel}: FAIL expected={testHz} actual={actual} delta={delta} resolution={resolution} Hz");
                _results.Add(DiagTestResult.Fail(vfoLabel, $"expected {testHz}, got {actual} (delta {delta})", sw.Elapsed));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded as a failure, and the finally block
            // still restores the radio.
            throw;
        }
        catch (Exception ex)
        {
            Log($"diagnostics {vfoLabel}: THREW {ex.GetType().Name}: {ex.Message}");
            _results.Add(DiagTestResult.Fail(vfoLabel, $"exception: {ex.Message}", sw.Elapsed));
        }
        finally
        {
            try
            {
                // Uses CancellationToken.None so the restore still runs after cancellation. Its
                // result is ignored, and only exceptions are logged.
                await _handler.SetFrequencyAsync(frequency, vfo, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"diagnostics {vfoLabel}: restore failed — {ex.Message}");
            }

            if (selectedVfo is not null)
            {
                try
                {
                    await _handler.SetVfoAsync(selectedVfo, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log($"diagnostics {vfoLabel}: restore active VFO failed — {ex.Message}");
                }
            }
        }
    }
}
