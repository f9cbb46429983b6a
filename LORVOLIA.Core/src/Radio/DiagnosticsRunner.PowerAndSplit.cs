/*
 * Runs two diagnostic tests against the transceiver: one that changes output power and one that
 * toggles split. Each test adds one Pass, Fail or Skip entry to _results and logs to the GUI. Both
 * tests save the current setting, change it through _transceiver, and check the new value in
 * CurrentState when a read-back path exists. A finally block then puts the original setting back
 * using CancellationToken.None. Cancellation is rethrown to the caller, while any other exception
 * becomes a Fail result. ReadBackAsync refreshes the cached state between the write and the check.
 */
using System.Diagnostics;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// 既存サービスを使った疎通テスト。
/// 失敗しても他のテストは継続する。
/// </summary>
internal sealed partial class DiagnosticsRunner
{
    /// <summary>電力制御テスト（変化 + 復元）</summary>
    public async Task RunPowerTestAsync(CancellationToken ct)
    {
        GuiLog(LogIcons.TEST + IxterexRuntimes.Kn[31479595].GetString());
        // The test is skipped when the command table has no entry for the power command, so
        // nothing is written to the radio.
        if (!_commands.Commands.ContainsKey(IxterexRuntimes.Kn[31480211].GetString()))
        {
            GuiLog(IxterexRuntimes.Kn[31480187].GetString());
            _results.Add(DiagTestResult.Skip(IxterexRuntimes.Kn[31479940].GetString(), IxterexRuntimes.Kn[31482804].GetString()));
            return;
        }

        var originalPower = _transceiver.CurrentState.Metering.Power;
        // Moves power by 10 in a direction that keeps it at or below 100 when it started there, so
        // the new value always differs from the original. For example, 50 becomes 60, 90 becomes
        // 100, and 95 becomes 85.
        var changedPower = originalPower <= 90 ? originalPower + 10 : originalPower - 10; // 10%刻み

        // Without read-back, only the write can be checked, so this branch times just
        // SetPowerAsync and never compares a value.
        if (!IsReadBackSupported(""))
        {
            var writeSw = Stopwatch.StartNew();
            try
            {
                // The caller's token is passed here so cancellation can stop the write. The
                // restore below does not use it.
                var r = await _transceiver.SetPowerAsync(changedPower, ct);
                writeSw.Stop();
                if (!r.Success)
                {
                    GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479940].GetString() + IxterexRuntimes.Kn[31482804].GetString() + changedPower + IxterexRuntimes.Kn[31481649].GetString() + r.ErrorCode + IxterexRuntimes.Kn[31481647].GetString() + r.ErrorMessage);
                    _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479940].GetString(), IxterexRuntimes.Kn[31479978].GetString() + r.ErrorCode, writeSw.Elapsed));
                    return;
                }

                // Reached only when the radio reported success. The elapsed time covers the write
                // alone.
                AddWriteOnlyResult(IxterexRuntimes.Kn[31479940].GetString(), IxterexRuntimes.Kn[31482090].GetString() + changedPower + "", writeSw.Elapsed);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any exception other than cancellation is turned into a Fail result, and the
                // method returns normally.
                GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479940].GetString() + IxterexRuntimes.Kn[31479936].GetString() + ex.GetType().Name + IxterexRuntimes.Kn[31481647].GetString() + ex.Message);
                _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479940].GetString(), IxterexRuntimes.Kn[31482132].GetString() + ex.Message, writeSw.Elapsed));
            }
            finally
            {
                try
                {
                    // The restore runs after success, failure or cancellation.
                    // CancellationToken.None keeps a canceled token from blocking it, and a failed
                    // restore is only logged.
                    await _transceiver.SetPowerAsync(originalPower, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    GuiLog(IxterexRuntimes.Kn[31480079].GetString() + ex.Message);
                }
            }
            // Stops the write-only path from falling through into the read-back path.
            return;
        }

        var sw = Stopwatch.StartNew();
        // Starts as false so that any early return or exception forces the restore in finally.
        var readBackConfirmed = false;
        try
        {
            var r = await _transceiver.SetPowerAsync(changedPower, ct);
            if (!r.Success)
            {
                GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479940].GetString() + IxterexRuntimes.Kn[31482804].GetString() + changedPower + IxterexRuntimes.Kn[31481649].GetString() + r.ErrorCode + IxterexRuntimes.Kn[31481647].GetString() + r.ErrorMessage);
                _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479940].GetString(), IxterexRuntimes.Kn[31479978].GetString() + r.ErrorCode, sw.Elapsed));
                return;
            }

            var readBack = await ReadBackAsync("", null, ct);
            // ReadFailed ends the test as a failure. Unavailable still goes on to compare the
            // cached value, but leaves readBackConfirmed false.
            if (readBack == ReadBackResult.ReadFailed)
            {
                GuiLog("");
                _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479940].GetString(), "", sw.Elapsed));
                return;
            }
            readBackConfirmed = readBack == ReadBackResult.Ok;

            // Compares against the cached state that the read-back refreshed. The stopwatch stops
            // here, so the timing includes the read-back delay of 150 or 400 ms.
            var actualPower = _transceiver.CurrentState.Metering.Power;
            sw.Stop();
            if (actualPower == changedPower)
            {
                GuiLog(LogIcons.OK + IxterexRuntimes.Kn[31479940].GetString() + "" + actualPower + "" + sw.ElapsedMilliseconds + IxterexRuntimes.Kn[31480279].GetString());
                _results.Add(DiagTestResult.Pass(IxterexRuntimes.Kn[31479940].GetString(), "" + originalPower + "" + actualPower, sw.Elapsed));
            }
            else
            {
                GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479940].GetString() + "" + changedPower + "" + actualPower);
                _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479940].GetString(), "" + changedPower + "" + actualPower, sw.Elapsed));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479940].GetString() + IxterexRuntimes.Kn[31479936].GetString() + ex.GetType().Name + IxterexRuntimes.Kn[31481647].GetString() + ex.Message);
            _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479940].GetString(), IxterexRuntimes.Kn[31482132].GetString() + ex.Message, sw.Elapsed));
        }
        finally
        {
            try
            {
                // Skips the restore only when a completed read-back shows the radio is already at
                // the original value; otherwise the cached state cannot be trusted.
                if (!readBackConfirmed || _transceiver.CurrentState.Metering.Power != originalPower)
                {
                    // A failed restore is caught below and logged, so it never hides the test
                    // result already recorded.
                    await _transceiver.SetPowerAsync(originalPower, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                GuiLog(IxterexRuntimes.Kn[31480079].GetString() + ex.Message);
            }
        }
    }

    /// <summary>読み返しによる反映確認</summary>
    private async Task<ReadBackResult> ReadBackAsync(string commandName, string? subCommand, CancellationToken ct)
    {
        // A read command specific to the written command is tried first. If there is none, a
        // general read command is used when the table contains one.
        var readCommand = ResolveReadCommand(commandName, subCommand);
        if (readCommand == null)
        {
            readCommand = _commands.Commands.ContainsKey(IxterexRuntimes.Kn[31480013].GetString()) ? IxterexRuntimes.Kn[31480013].GetString() : null;
        }

        if (readCommand != null)
        {
            // Waits 150 ms before reading. Task.Delay throws if ct is canceled during the wait.
            await Task.Delay(150, ct);
            var readResult = await _transceiver.ReadCommandOnceAsync(readCommand, true, ct);
            // Only the success of the read is reported here. Comparing the value is left to the
            // caller, which checks CurrentState.
            return readResult.Success ? ReadBackResult.Ok : ReadBackResult.ReadFailed;
        }

        // When there is no read command but the radio pushes updates, it waits 400 ms and returns
        // Ok without any explicit read.
        if (_commands.IsPushBased)
        {
            await Task.Delay(400, ct);
            return ReadBackResult.Ok;
        }

        // Unavailable means neither a read command nor push updates exist to confirm the write.
        return ReadBackResult.Unavailable;
    }

    /// <summary>スプリット切替テスト（0 → 1 → 0）</summary>
    public async Task RunSplitTestAsync(CancellationToken ct)
    {
        GuiLog(LogIcons.TEST + IxterexRuntimes.Kn[31479488].GetString());
        // If the split command is missing, the test is skipped, the same way the power test
        // handles a missing command.
        if (!_commands.Commands.ContainsKey(IxterexRuntimes.Kn[31480218].GetString()))
        {
            GuiLog(IxterexRuntimes.Kn[31480186].GetString());
            _results.Add(DiagTestResult.Skip(IxterexRuntimes.Kn[31479581].GetString(), IxterexRuntimes.Kn[31482812].GetString()));
            return;
        }

        // Without read-back, a separate routine runs and this method returns. No original split is
        // saved and no restore runs here.
        if (!CanReadBack("", null))
        {
            await RunWithoutReadBackAsync(IxterexRuntimes.Kn[31479581].GetString(), ct);
            return;
        }

        var originalSplit = _transceiver.CurrentState.Split;
        GuiLog(IxterexRuntimes.Kn[31479640].GetString() + originalSplit);

        var sw = Stopwatch.StartNew();
        // Counts the steps that failed verification, from 0 to 3.
        int errors = 0;
        var splitConfirmed = false;
        try
        {
            // The cycle starts from false whatever the original value is. For example, if
            // originalSplit is true, the sequence ends on false, and the finally block sets it
            // back to true.
            foreach (var state in new[] { false, true, false })
            {
                // Checks for cancellation between steps, so a cancel stops the cycle before the
                // next write.
                ct.ThrowIfCancellationRequested();
                if (!await VerifySplitWithRetryAsync(state, ct)) errors++;
            }
            sw.Stop();
            splitConfirmed = errors == 0;

            if (errors == 0)
            {
                GuiLog(LogIcons.OK + IxterexRuntimes.Kn[31479581].GetString() + IxterexRuntimes.Kn[31480519].GetString() + sw.ElapsedMilliseconds + IxterexRuntimes.Kn[31480279].GetString());
                _results.Add(DiagTestResult.Pass(IxterexRuntimes.Kn[31479581].GetString(), IxterexRuntimes.Kn[31480569].GetString(), sw.Elapsed));
            }
            else
            {
                GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479581].GetString() + IxterexRuntimes.Kn[31480195].GetString() + errors + IxterexRuntimes.Kn[31480537].GetString());
                // The failure detail reports how many of the three steps failed.
                _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479581].GetString(), errors + IxterexRuntimes.Kn[31480537].GetString(), sw.Elapsed));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            GuiLog(LogIcons.ERR + IxterexRuntimes.Kn[31479581].GetString() + IxterexRuntimes.Kn[31479936].GetString() + ex.GetType().Name + IxterexRuntimes.Kn[31481647].GetString() + ex.Message);
            _results.Add(DiagTestResult.Fail(IxterexRuntimes.Kn[31479581].GetString(), IxterexRuntimes.Kn[31479591].GetString() + ex.Message, sw.Elapsed));
        }
        finally
        {
            try
            {
                // Skips the restore only when every step was confirmed and the last state is
                // already originalSplit; after a failed step the cached state cannot be trusted.
                if (!splitConfirmed || _transceiver.CurrentState.Split != originalSplit)
                {
                    // The second argument is passed as null. CancellationToken.None lets the
                    // restore run even after ct is canceled, and any error it raises is only
                    // logged.
                    await _transceiver.SetSplitAsync(originalSplit, null, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                GuiLog(IxterexRuntimes.Kn[31479495].GetString() + ex.Message);
            }
        }
    }
}
