/*
 * Runs diagnostic tests against a radio through an injected handler and appends one DiagTestResult
 * per test to a shared list, as a pass, a failure, or executed-but-unverified. Every outcome is
 * first reported through LogRadioMessage, which writes to both the radio log and the application
 * logger. VFO tests pick a handler call by comparing the operation string. The RIT battery runs
 * its toggle, offset and follow-up tests strictly in sequence and checks for cancellation between
 * them. Handbook lookups decide which command ids exist and whether a setting can be read back,
 * and small wrappers expose handler setters and CurrentState getters as delegates for the generic
 * tests.
 */
using Microsoft.Extensions.Logging;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Handbook;
using System.Diagnostics;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Runs the operator-initiated self-test battery against a connected radio and records one
/// <see cref="DiagTestResult"/> per test.
/// </summary>
internal sealed partial class DiagnosticsRunner
{
    /// <summary>
    /// Read-command ids mapped onto the handbook capability that makes them readable.
    /// </summary>
    private static readonly Dictionary<string, string> CapabilityByReadCommand = new(StringComparer.OrdinalIgnoreCase)
    {
        [j.us(-1576737476)] = j.us(-1576737158),
        [j.us(-1576731438)] = j.us(-1576734832),
    };

    private readonly ILogger _logger;
    private readonly IInterfaceAdapter _adapter;
    private readonly RadioHandbook _handbook;
    private readonly IRadioHandler _handler;
    private readonly string _radioId;
    private readonly Func<int> _nextOpId;
    /// <summary>
    /// Every recording path appends here in the order the tests finish. List&lt;T&gt; is not
    /// synchronized, so this relies on tests being awaited one after another.
    /// </summary>
    private readonly List<DiagTestResult> _results = new();

    public DiagnosticsRunner(ILogger logger, IInterfaceAdapter adapter, RadioHandbook handbook, IRadioHandler handler, string radioId, Func<int> nextOpId)
    {
        _logger = logger;
        _adapter = adapter;
        _handbook = handbook;
        _handler = handler;
        _radioId = radioId;
        _nextOpId = nextOpId;
    }

    /// <summary>
    /// Returns the suffixed command id when the handbook publishes it, otherwise the unsuffixed one, otherwise null.
    /// </summary>
    private string? ResolveSuffixedCommandId(string suffix)
    {
        // The suffix is upper-cased with the invariant culture, so "a" and "A" build the same id.
        // When the suffixed id is not published, the plain base id is tried next, and null means
        // neither exists.
        string commandId = j.us(-1576734845) + suffix.ToUpperInvariant();
        if (_handbook.Commands.ContainsKey(commandId))
        {
            return commandId;
        }
        if (_handbook.Commands.ContainsKey(j.us(-1576734845)))
        {
            return j.us(-1576734845);
        }
        return null;
    }

    private Task RunVfoTestAsync(string operation, CancellationToken ct)
    {
        // The operation string doubles as the test name, so the result row is labelled with the
        // operation itself.
        return RunVfoOperationAsync(operation, operation, ct);
    }

    /// <summary>
    /// Dispatches one VFO operation and records the outcome and elapsed time as a single result row.
    /// </summary>
    private async Task RunVfoOperationAsync(string operation, string testName, CancellationToken ct)
    {
        // Timing starts before the start message is logged, so Elapsed includes that logging call.
        Stopwatch stopwatch = Stopwatch.StartNew();
        LogRadioMessage(j.us(-1576734569) + testName);
        try
        {
            CommandResult result;
            // Plain string equality selects the handler call. An unrecognised operation produces a
            // failed CommandResult and a Fail row instead of an exception.
            if (operation == j.us(-1576734395))
            {
                result = await _handler.VfoAtoBAsync(ct);
            }
            else if (operation == j.us(-1576734345))
            {
                result = await _handler.VfoBtoAAsync(ct);
            }
            else if (operation == j.us(-1576734343))
            {
                result = await _handler.VfoEqualizeAsync(ct);
            }
            else if (operation == j.us(-1576734491))
            {
                result = await _handler.VfoSwapAsync(ct);
            }
            else
            {
                result = CommandResult.Fail(j.us(-1576734441), j.us(-1576734462) + operation);
            }

            // Stopped before the outcome is logged, so that logging time is not counted in the
            // recorded duration.
            stopwatch.Stop();
            if (result.Success)
            {
                LogRadioMessage(j.us(-1576734529) + testName + j.us(-1576734428) + stopwatch.ElapsedMilliseconds + j.us(-1576734637));
                _results.Add(DiagTestResult.Pass(testName, j.us(-1576734424), stopwatch.Elapsed));
            }
            else
            {
                LogRadioMessage(j.us(-1576734632) + testName + j.us(-1576734647) + result.ErrorCode + j.us(-1576675042) + result.ErrorMessage);
                // The failure detail joins the error code and message with the same separator used
                // in the log line.
                _results.Add(DiagTestResult.Fail(testName, result.ErrorCode + j.us(-1576675042) + result.ErrorMessage, stopwatch.Elapsed));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without recording a row, so the whole battery stops. Any
            // other exception becomes a Fail row timed up to the point of the throw.
            throw;
        }
        catch (Exception ex)
        {
            LogRadioMessage(j.us(-1576734632) + testName + j.us(-1576734598) + ex.GetType().Name + j.us(-1576675042) + ex.Message);
            _results.Add(DiagTestResult.Fail(testName, j.us(-1576734698) + ex.Message, stopwatch.Elapsed));
        }
    }

    /// <summary>
    /// RIT battery: toggle test, offset test, then the follow-up RIT test, stopping early on cancellation.
    /// </summary>
    private async Task RunRitTestsAsync(CancellationToken ct)
    {
        LogRadioMessage(j.us(-1576736836));
        await RunToggleTestAsync(j.us(-1576736955), j.us(-1576736900), j.us(-1576736913), j.us(-1576736994),
            SetRitEnabledAsync, IsRitEnabled, ct);
        // A cancellation noticed between tests returns quietly, and no rows are recorded for the
        // tests that were skipped.
        if (ct.IsCancellationRequested)
        {
            return;
        }
        await RunOffsetTestAsync(j.us(-1576737011), j.us(-1576733031), j.us(-1576733296), j.us(-1576733668),
            SetRitOffsetAsync, GetRitOffset, ct);
        if (ct.IsCancellationRequested)
        {
            return;
        }
        await RunRitFollowUpTestAsync(ct);
    }

    /// <summary>
    /// Splits a span into a negative lower half and a positive upper half around zero.
    /// </summary>
    private static (int Low, int High) SplitAroundZero(int span)
    {
        // Integer division puts any odd unit on the positive side. For span 5, half is 2 and the
        // result is (-2, 3); for span 4 it is (-2, 2).
        int half = span / 2;
        return (-half, span - half);
    }

    private bool CanReadBack(string prefix, string suffix)
    {
        // Read-back counts as possible when a specific read command resolves, when one shared
        // command id is published, or when the handbook reports itself push-based.
        return ResolveReadCommandId(prefix, suffix) != null || _handbook.Commands.ContainsKey(j.us(-1576733991)) || _handbook.IsPushBased;
    }

    private string? ResolveReadCommandId(string prefix, string suffix)
    {
        string commandId;
        // The suffixed form is tried only for a non-empty suffix. For prefix P and suffix "b", the
        // base+P+"B" id is checked first, then base+P, and null is returned if neither is
        // published.
        if (!string.IsNullOrEmpty(suffix))
        {
            string suffixedId = j.us(-1576734465) + prefix + suffix.ToUpperInvariant();
            if (_handbook.Commands.ContainsKey(suffixedId))
            {
                return suffixedId;
            }
        }
        commandId = j.us(-1576734465) + prefix;
        if (!_handbook.Commands.ContainsKey(commandId))
        {
            return null;
        }
        return commandId;
    }

    /// <summary>
    /// Records a test whose command was sent but whose effect could not be verified within the time window.
    /// </summary>
    private void RecordTimeout(string testName, string detail, TimeSpan timeout)
    {
        LogRadioMessage($"{j.us(-1576733081)}{testName}{j.us(-1576734800)}{detail}{j.us(-1576675271)}{timeout.TotalMilliseconds.ToString(j.us(-1576680120))}{j.us(-1576734637)}");
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, j.us(-1576734896), new object[]{_radioId, testName, detail});
        // Unlike Pass and Fail, the recorded duration here is the timeout window, not a measured
        // elapsed time.
        _results.Add(DiagTestResult.ExecutedUnverified(testName, detail, timeout));
    }

    /// <summary>
    /// Pushes an informational message to the radio log and writes it to the application log.
    /// </summary>
    private void LogRadioMessage(string message)
    {
        // A logging failure must not fail a test, so it is caught and sent to the debug log. If
        // RadioLog throws, the information log line is skipped.
        try
        {
            _adapter.RadioLog(j.us(-1576743039), message, null);
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, j.us(-1576734958), new object[]{_radioId, message});
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, j.us(-1576734925), new object[]{_radioId, message});
        }
    }

    private bool HasCommand(string commandId)
    {
        return _handbook.Commands.ContainsKey(commandId);
    }

    /// <summary>
    /// These wrappers match the setter and getter delegate shapes taken by RunToggleTestAsync and
    /// RunOffsetTestAsync. Null goes in as the second handler argument.
    /// </summary>
    private Task<CommandResult> SetRitEnabledAsync(bool enabled, CancellationToken ct)
    {
        return _handler.SetRitAsync(enabled, null, ct);
    }

    private bool IsRitEnabled()
    {
        // Verification reads the handler's cached CurrentState rather than querying the radio, so
        // it only sees changes once that state has been updated.
        return _handler.CurrentState.Rit.Enabled;
    }

    private Task<CommandResult> SetRitOffsetAsync(int offsetHz, CancellationToken ct)
    {
        return _handler.SetRitOffsetAsync(offsetHz, ct);
    }

    private int GetRitOffset()
    {
        return _handler.CurrentState.Rit.Offset;
    }

    private Task<CommandResult> SetXitEnabledAsync(bool enabled, CancellationToken ct)
    {
        return _handler.SetXitAsync(enabled, null, ct);
    }

    private bool IsXitEnabled()
    {
        return _handler.CurrentState.Xit.Enabled;
    }

    private Task<CommandResult> SetXitOffsetAsync(int offsetHz, CancellationToken ct)
    {
        return _handler.SetXitOffsetAsync(offsetHz, ct);
    }

    private int GetXitOffset()
    {
        return _handler.CurrentState.Xit.Offset;
    }
}
