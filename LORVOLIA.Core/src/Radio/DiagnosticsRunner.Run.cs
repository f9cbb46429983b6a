/*
 * Runs a fixed sequence of CAT diagnostic checks against the rig. Each check appends its result to
 * the shared _tests list, and the list is then turned into a DiagnosticsReport with the elapsed
 * time and a cancellation flag. RunAsync clears _tests first, so results from an earlier run never
 * mix in. If any check throws, the sequence ends, but a report of the checks done so far is still
 * returned. TestSplitToggleAsync flips Split from the controller's current state and restores it
 * in a finally block.
 */
using System.Diagnostics;
using LORVOLIA.Contracts.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Диагностический тест CAT-канала рига.
///
/// Проверки выполняются по очереди. При проверке записи Split переключается
/// в противоположное состояние и ВСЕГДА возвращается в исходное, в том числе
/// при ошибке или отмене.
///
/// Отмена (CancellationToken) проверяется между проверками; Split
/// восстанавливается в любом случае.
/// </summary>
internal sealed partial class DiagnosticsRunner
{
    /// <summary>Запускает диагностику; отчёт собирается независимо.</summary>
    public async Task<DiagnosticsReport> RunAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        _tests.Clear();

        Log("[diag] === ДИАГНОСТИКА ПЕРЕД ЭКСПЕРТИЗОЙ начата ===");

        try
        {
            await CheckControllerAsync(ct);
            // Each later check starts only if no cancellation was requested. A check that throws
            // OperationCanceledException jumps straight to the catch below, skipping the remaining
            // checks.
            if (!ct.IsCancellationRequested) await CheckTransceiverAsync(ct);
            if (!ct.IsCancellationRequested) await CheckReadDataAsync(ct);
            if (!ct.IsCancellationRequested) await CheckMenuReadAsync(ct);
            if (!ct.IsCancellationRequested) await RunCheck5Async(ct);
            if (!ct.IsCancellationRequested) await RunCheck6Async(ct);
            if (!ct.IsCancellationRequested) await RunCheck7Async(ct);
            if (!ct.IsCancellationRequested) await RunCheck8Async(ct);
            if (!ct.IsCancellationRequested) await RunCheck9Async(ct);
            if (!ct.IsCancellationRequested) await RunCheck10Async(ct);
            if (!ct.IsCancellationRequested) await RunWriteTestAsync(ct);
        }
        catch (OperationCanceledException)
        {
            Log("[diag] === ДИАГНОСТИКА прервана отменой (Split восстановлен, если успел проверяться) ===");
        }
        catch (Exception ex)
        {
            Log($"[diag] === ДИАГНОСТИКА упала с исключением: {ex.GetType().Name}: {ex.Message}");
            // The general catch logs the failure to both sinks, including the rig name, and then
            // falls through so that a partial report is still built.
            _logger.LogError(ex, "[diag] === ДИАГНОСТИКА упала с исключением ({Rig}) ===", _rigName);
        }

        sw.Stop();
        // The token is read after the checks end, so a cancellation that arrives after the last
        // check still marks the report as interrupted.
        var cancelled = ct.IsCancellationRequested;
        // The report wraps a read-only view of a copy of the list.
        var report = new DiagnosticsReport(_tests.GetRange(0, _tests.Count).AsReadOnly(), sw.Elapsed, cancelled);

        // An interrupted summary carries the ОБОРВАНО prefix and leaves out the elapsed
        // milliseconds.
        var summary = cancelled
            ? $"ОБОРВАНО: {report.Passed} passed, {report.Failed} failed, {report.Unverified} unverified, {report.Skipped} skipped (total={report.Total})"
            : $"{report.Passed} passed, {report.Failed} failed, {report.Unverified} unverified, {report.Skipped} skipped, total={report.Total}, {sw.ElapsedMilliseconds} ms";
        Log($"[diag] === ДИАГНОСТИКА ПЕРЕД ЭКСПЕРТИЗОЙ закончена: {summary} ===");

        return report;
    }

    /// <summary>Переключает Split в противоположное состояние через set_split_mode и возвращает исходное.</summary>
    private async Task TestSplitToggleAsync(string testName, CancellationToken ct)
    {
        // The original value comes from the controller's cached state. For example, with Split
        // off, the target is on, and the finally block sets it back to off.
        var original = _controller.CurrentState.Split;
        var target = !original;
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await _controller.SetSplitAsync(target, ct: ct);
            sw.Stop();

            if (!result.Success)
            {
                Log($"[diag] FAIL: {testName} — SetSplit({target}) → {result.ErrorCode}: {result.ErrorMessage}");
                _tests.Add(DiagTestResult.Fail(testName, $"SetSplit({target}) → {result.ErrorCode}", sw.Elapsed));
                // Returning from inside the try still runs the finally block, so Split is restored
                // even when the set was rejected.
                return;
            }

            AddPass(testName, $"SetSplit({target}) → OK, трансивер принял команду (Split будет восстановлен)", sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded as a failure, so RunAsync's catch
            // handles it. The finally block runs first.
            throw;
        }
        catch (Exception ex)
        {
            Log($"[diag] FAIL: {testName} — {ex.GetType().Name}: {ex.Message}");
            _tests.Add(DiagTestResult.Fail(testName, $"исключение: {ex.Message}", sw.Elapsed));
        }
        finally
        {
            // ВОССТАНОВЛЕНИЕ: исходное состояние Split при любом исходе
            try
            {
                // CancellationToken.None lets the restore run even when ct is already cancelled.
                await _controller.SetSplitAsync(original, ct: CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log($"[diag] Восстановление Split после {testName} failed: {ex.Message}");
            }
        }
    }
}
