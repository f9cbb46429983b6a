/*
 * Runs a handbook command against a radio through an interface adapter and turns the outcome into
 * a CommandExecutionResult. Both public ExecuteAsync overloads funnel into ExecuteCommandAsync. It
 * runs a multi-step sequence when the definition lists steps, and otherwise a single exchange.
 * Each exchange builds request bytes, then either only sends them or transacts with a timeout. It
 * then checks the reply against the handbook terminator and parses the declared fields into a
 * dictionary with lowercase keys. Failures return a Fail result with a short code rather than
 * throwing, and HandleTransactFailure maps adapter statuses to those codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Adapters;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Executes radio commands defined in a handbook.
/// Handles request building, sending, response parsing, and sequences.
/// </summary>
public class CommandExecutor
{
    private readonly ILogger _logger;
    private readonly IInterfaceAdapter _adapter;
    private readonly RadioHandbook _handbook;
    /// <summary>
    /// Optional address handed to every BuildRequest call; it may be null.
    /// </summary>
    private readonly string? _civAddress;
    /// <summary>
    /// Used only as the radio prefix in log messages.
    /// </summary>
    private readonly string _radioId;
    /// <summary>
    /// Timeout applied to every TransactAsync call made by this instance, whether single command or
    /// sequence step.
    /// </summary>
    private readonly TimeSpan _defaultTimeout;
    /// <summary>
    /// Fallback of 2 seconds, used when the handbook's polling section gives no command timeout.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    public CommandExecutor(ILogger logger, IInterfaceAdapter adapter, RadioHandbook handbook, string? civAddress = null, string? radioId = null)
    {
        _logger = logger;
        _adapter = adapter;
        _handbook = handbook;
        _civAddress = civAddress;
        // A null radio id becomes "0", so log templates always receive a value.
        _radioId = radioId ?? "0";
        // The pattern match falls back to DefaultTimeout when CommandTimeoutMs is null; a
        // configured 500 gives a 500 ms timeout.
        _defaultTimeout = handbook.Polling.CommandTimeoutMs is int timeout
            ? TimeSpan.FromMilliseconds(timeout)
            : DefaultTimeout;
    }

    /// <summary>
    /// Execute a command by name with optional parameters.
    /// </summary>
    public async Task<CommandExecutionResult> ExecuteAsync(
        string commandName,
        int opId,
        CancellationToken ct = default,
        params (string Key, object Value)[] parameters)
    {
        // An unknown name returns COMMAND_NOT_FOUND without touching the adapter.
        if (!_handbook.Commands.TryGetValue(commandName, out var commandDef))
        {
            _logger.LogWarning("[radio:{RadioId} {OpId}] Command not found: {CommandName}", _radioId, opId, commandName);
            return CommandExecutionResult.Fail("COMMAND_NOT_FOUND", $"Command '{commandName}' not found in handbook");
        }

        // The method name is passed down only so that logs and radio log entries show which entry
        // point was used.
        return await ExecuteCommandAsync(commandDef, opId, nameof(ExecuteAsync), ct, parameters).ConfigureAwait(false);
    }

    /// <summary>
    /// Execute a command definition with a parameter dictionary.
    /// </summary>
    public async Task<CommandExecutionResult> ExecuteAsync(
        CommandDefinition commandDef,
        int opId,
        Dictionary<string, object> parameters,
        CancellationToken ct = default)
    {
        // A null definition fails early; a null parameters dictionary is not checked here.
        if (commandDef == null)
        {
            return CommandExecutionResult.Fail("INVALID_COMMAND", "Command definition is null");
        }

        // Converts the dictionary into the same tuple array the other overload takes, so both
        // share one execution path.
        var paramTuples = parameters.Select(kvp => (kvp.Key, kvp.Value)).ToArray();
        return await ExecuteCommandAsync(commandDef, opId, nameof(ExecuteAsync), ct, paramTuples).ConfigureAwait(false);
    }

    private async Task<CommandExecutionResult> ExecuteCommandAsync(
        CommandDefinition commandDef,
        int opId,
        string sourceMethod,
        CancellationToken ct,
        params (string Key, object Value)[] parameters)
    {
        // Opens a logging scope for this op id and method; the using declaration closes it when
        // the method returns, early returns included.
        using var _ = Logger.RadioOpContext.Begin(opId, sourceMethod);
        _adapter.RadioLog($"{sourceMethod} enter", $"command={commandDef.Name} params={FormatParams(parameters)}");
        // For compound commands with sequences, execute the sequence
        if (commandDef.Sequence.Count > 0)
        {
            // A definition with any sequence steps is treated as compound, and its own request is
            // never built or sent.
            return await ExecuteSequenceAsync(commandDef, opId, sourceMethod, ct, parameters).ConfigureAwait(false);
        }

        return await ExecuteSingleAsync(commandDef, opId, sourceMethod, ct, parameters).ConfigureAwait(false);
    }

    private async Task<CommandExecutionResult> ExecuteSingleAsync(
        CommandDefinition commandDef,
        int opId,
        string sourceMethod,
        CancellationToken ct,
        params (string Key, object Value)[] parameters)
    {
        // Request bytes come from the definition, the optional address, the handbook's
        // hex-encoding flag and the caller's parameters.
        var request = commandDef.BuildRequest(_civAddress, _handbook.IsHexEncoding, parameters);

        // A null or empty request counts as a build failure, and nothing is sent to the adapter.
        if (request == null || request.Length == 0)
        {
            _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Failed to build request for {CommandName}", _radioId, opId, sourceMethod, commandDef.Name);
            return CommandExecutionResult.Fail("BUILD_FAILED", "Failed to build request bytes");
        }

        // Set-only commands are sent without reading a reply and succeed with no response bytes or
        // fields.
        if (!commandDef.Response.ExpectsResponse)
        {
            var sendOk = await _adapter.SendAsync(request, ct).ConfigureAwait(false);
            if (!sendOk)
            {
                _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Send failed for {CommandName} (not connected)", _radioId, opId, sourceMethod, commandDef.Name);
                return CommandExecutionResult.Fail("SEND_FAILED", "Adapter not connected or write failed");
            }

            _adapter.RadioLog($"{sourceMethod} exit", $"command={commandDef.Name} status=ok_set");
            return CommandExecutionResult.Ok();
        }

        // Calculate expected response length
        var expectedLength = commandDef.Response.ExpectedLength;
        // When the radio echoes the request, the request length is passed as stripLength; a 6-byte
        // request gives 6, and otherwise 0 is passed.
        var stripLength = commandDef.Response.ExpectEcho ? request.Length : 0;

        // Send and wait for response using TransactAsync
        var result = await _adapter.TransactAsync(request, _defaultTimeout, expectedLength, ct, stripLength, isExpectedFrame: null).ConfigureAwait(false);

        // A non-Ok status and an Ok status without a response both go to HandleTransactFailure, so
        // the code below runs only when HasResponse is true.
        if (result.Status != TransactStatus.Ok || !result.HasResponse)
        {
            return HandleTransactFailure(opId, sourceMethod, commandDef.Name, result);
        }

        var response = result.Response!;

        // Validate response
        if (!commandDef.Response.IsSuccess(response, _handbook.Terminator))
        {
            // The same ASCII-safe rendering of the reply goes into both the warning and the
            // failure message.
            var wireText = Logger.WireFormat.ToAsciiSafe(response);
            _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Invalid response for {CommandName}: {ResponseHex}", _radioId, opId, sourceMethod, commandDef.Name, wireText);
            return CommandExecutionResult.Fail("INVALID_RESPONSE", $"Response validation failed: {wireText}");
        }

        // Parse response fields
        var data = ParseResponseFields(commandDef, opId, sourceMethod, response);

        // Fields are joined as "key=value" pairs for the exit log entry; an empty result logs an
        // empty data string.
        var formattedData = data.Count > 0 ? string.Join(", ", data.Select(kvp => $"{kvp.Key}={kvp.Value}")) : string.Empty;
        _adapter.RadioLog(
            $"{sourceMethod} exit",
            $"command={commandDef.Name} fields={data.Count} data={formattedData}");

        // Success carries both the raw reply and the parsed fields.
        return CommandExecutionResult.Ok(response, data);
    }

    private async Task<CommandExecutionResult> ExecuteSequenceAsync(
        CommandDefinition commandDef,
        int opId,
        string sourceMethod,
        CancellationToken ct,
        params (string Key, object Value)[] parameters)
    {
        _adapter.RadioLog($"{sourceMethod} enter", $"command={commandDef.Name} steps={commandDef.Sequence.Count}");

        // Fields from all executed steps collect here, so a later step's condition can test a
        // field read by an earlier step.
        var data = new Dictionary<string, object>();
        // Holds the reply of the last step that got one; it stays null if every step was set-only
        // or skipped.
        byte[]? lastResponse = null;

        foreach (var step in commandDef.Sequence)
        {
            // Check condition if present
            if (!string.IsNullOrEmpty(step.Condition) && !EvaluateCondition(step.Condition, parameters, data))
            {
                // A step whose condition evaluates false is logged as skipped and not sent.
                _adapter.RadioLog($"{sourceMethod} enter", $"command={commandDef.Name} step={step.Name} skipped");
                continue;
            }

            // Every step is built from the same caller parameters, not from fields gathered
            // earlier.
            var request = step.BuildRequest(_civAddress, _handbook.IsHexEncoding, parameters);

            if (request == null || request.Length == 0)
            {
                _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Failed to build request for sequence step {StepName} in {CommandName}",
                    _radioId, opId, sourceMethod, commandDef.Name, step.Name);
                // Any failing step ends the whole sequence, and fields already gathered are
                // dropped along with it.
                return CommandExecutionResult.Fail("BUILD_FAILED", $"Failed to build request for step '{step.Name}'");
            }

            // For set-only steps, send without waiting for response
            if (!step.Response.ExpectsResponse)
            {
                // Set-only steps are sent without waiting for a reply and add no fields.
                var sendOk = await _adapter.SendAsync(request, ct).ConfigureAwait(false);
                if (!sendOk)
                {
                    _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Send failed for sequence step {StepName} in {CommandName} (not connected)",
                        _radioId, opId, sourceMethod, commandDef.Name, step.Name);
                    return CommandExecutionResult.Fail("SEND_FAILED", $"Adapter not connected for step '{step.Name}'");
                }

                // Delay after set-only command for radio to process
                if (step.DelayAfterMs > 0)
                {
                    // The delay honours the token, so cancellation here throws out of the method
                    // rather than returning a CANCELED result.
                    await Task.Delay(step.DelayAfterMs, ct).ConfigureAwait(false);
                }

                // Skips the lastResponse update, because a set-only step has no reply.
                continue;
            }

            var expectedLength = step.Response.ExpectedLength;
            var stripLength = step.Response.ExpectEcho ? request.Length : 0;

            // Each step gets the full per-exchange timeout, so a sequence can take up to steps ×
            // timeout plus any configured delays.
            var result = await _adapter.TransactAsync(request, _defaultTimeout, expectedLength, ct, stripLength, isExpectedFrame: null).ConfigureAwait(false);

            if (result.Status != TransactStatus.Ok || !result.HasResponse)
            {
                // The step name is appended to the command name so failure logs show which step
                // broke.
                return HandleTransactFailure(opId, sourceMethod, $"{commandDef.Name} step={step.Name}", result);
            }

            var response = result.Response!;

            if (!step.Response.IsSuccess(response, _handbook.Terminator))
            {
                var wireText = Logger.WireFormat.ToAsciiSafe(response);
                _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Invalid response for sequence step {StepName} in {CommandName}: {ResponseHex}",
                    _radioId, opId, sourceMethod, commandDef.Name, step.Name, wireText);
                // Step validation failures use the code STEP_FAILED, while single commands use
                // INVALID_RESPONSE.
                return CommandExecutionResult.Fail("STEP_FAILED", $"Step '{step.Name}' failed: {wireText}");
            }

            // Parse fields from this step
            var stepData = ParseResponseFields(step, opId, sourceMethod, response);
            foreach (var kvp in stepData)
            {
                // A field name returned by more than one step keeps the value from the later step.
                data[kvp.Key] = kvp.Value;
            }

            lastResponse = response;

            // Delay after more expensive steps (mode switching, etc.)
            if (step.DelayAfterMs > 0)
            {
                await Task.Delay(step.DelayAfterMs, ct).ConfigureAwait(false);
            }
        }

        var formattedData = data.Count > 0 ? string.Join(", ", data.Select(kvp => $"{kvp.Key}={kvp.Value}")) : string.Empty;
        _adapter.RadioLog(
            $"{sourceMethod} exit",
            $"sequence command={commandDef.Name} fields={data.Count} data={formattedData}");

        // Success returns the last reply together with the fields merged from every step that ran.
        return CommandExecutionResult.Ok(lastResponse, data);
    }

    /// <summary>
    /// Parses each declared field on its own, so one bad field does not stop the others. A throwing
    /// parser is logged and its field is left out, and null values are also left out. Keys are
    /// lowercased, so "Freq" and "FREQ" share one key and the later field wins.
    /// </summary>
    private Dictionary<string, object> ParseResponseFields(CommandDefinition commandDef, int opId, string sourceMethod, byte[] response)
    {
        var data = new Dictionary<string, object>();

        foreach (var field in commandDef.Response.Fields)
        {
            try
            {
                var value = field.Parse(response);
                if (value != null)
                {
                    data[field.Name.ToLowerInvariant()] = value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Failed to parse field {Field} in {CommandName}: {Message}",
                    _radioId, opId, sourceMethod, commandDef.Name, field.Name, ex.Message);
                _adapter.RadioLog(
                    "parse error",
                    $"command={commandDef.Name} field={field.Name} message={ex.Message}");
            }
        }

        return data;
    }

    /// <summary>
    /// Same parsing as the definition overload, but for a sequence step; the step name appears in
    /// both log entries.
    /// </summary>
    private Dictionary<string, object> ParseResponseFields(SequenceStep step, int opId, string sourceMethod, byte[] response)
    {
        var data = new Dictionary<string, object>();

        foreach (var field in step.Response.Fields)
        {
            try
            {
                var value = field.Parse(response);
                if (value != null)
                {
                    data[field.Name.ToLowerInvariant()] = value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Failed to parse field {Field} in step {StepName}: {Message}",
                    _radioId, opId, sourceMethod, step.Name, field.Name, ex.Message);
                _adapter.RadioLog(
                    "parse error",
                    $"command={step.Name} field={field.Name} message={ex.Message}");
            }
        }

        return data;
    }

    /// <summary>
    /// Parameters are searched before gathered data, and the first parameter whose key matches
    /// without regard to case decides the result. A false match there does not fall back to data.
    /// For "mode = USB", left becomes "mode" and right becomes "USB", so a parameter Mode="usb"
    /// gives true.
    /// </summary>
    private bool EvaluateCondition(string condition, (string Key, object Value)[] parameters, Dictionary<string, object> data)
    {
        // Simple condition evaluation: "param=value" or "field=value"
        condition = condition.Trim();

        // Check for equality
        if (condition.Contains('='))
        {
            // Splitting into at most two parts keeps later '=' signs in the value; "a=b=c"
            // compares against "b=c".
            var parts = condition.Split('=', 2);
            var left = parts[0].Trim().ToLowerInvariant();
            var right = parts[1].Trim();

            // Find left value
            foreach (var (key, value) in parameters)
            {
                if (key.Equals(left, StringComparison.OrdinalIgnoreCase))
                {
                    return value?.ToString()?.Equals(right, StringComparison.OrdinalIgnoreCase) == true;
                }
            }

            // Data keys were lowercased during parsing, which is why left is lowercased before
            // this lookup.
            if (data.TryGetValue(left, out var dataValue))
            {
                return dataValue?.ToString()?.Equals(right, StringComparison.OrdinalIgnoreCase) == true;
            }

            // A name found in neither parameters nor data makes the condition false, so the step
            // is skipped.
            return false;
        }

        // Just check truthiness of a parameter
        foreach (var (key, value) in parameters)
        {
            if (key.Equals(condition, StringComparison.OrdinalIgnoreCase))
            {
                // Without '=', a bool value is used directly, and any other value counts as true
                // only if its text is "true", ignoring case.
                if (value is bool b) return b;
                return value?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
            }
        }

        // The bare condition is lowercased only for the data lookup, matching the lowercase field
        // keys.
        if (data.TryGetValue(condition.ToLowerInvariant(), out var dataValue2))
        {
            if (dataValue2 is bool b2) return b2;
            return dataValue2?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
        }

        return false;
    }

    /// <summary>
    /// Removes the request bytes from the front of the reply only when the reply is strictly longer
    /// and begins with all of them. For a 3-byte request and a 5-byte reply starting with those
    /// bytes, the last 2 bytes are returned. A reply of equal or shorter length comes back
    /// unchanged.
    /// </summary>
    private byte[] StripEcho(byte[] request, byte[] response)
    {
        // If response starts with the same bytes as request, strip them
        if (response.Length > request.Length)
        {
            var match = true;
            for (int i = 0; i < request.Length && match; i++)
            {
                if (response[i] != request[i])
                    match = false;
            }
            if (match)
            {
                return response.Skip(request.Length).ToArray();
            }
        }
        return response;
    }

    /// <summary>
    /// Renders parameters as "key=value" pairs for the enter log entry; null or empty input gives
    /// an empty string.
    /// </summary>
    private static string FormatParams((string Key, object Value)[]? parameters)
    {
        if (parameters == null || parameters.Length == 0)
        {
            return string.Empty;
        }

        return string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}"));
    }

    /// <summary>
    /// Maps a failed transaction to a result code: Timeout, NotConnected and Canceled get their own
    /// codes, and any other status becomes TRANSACT_FAILED.
    /// </summary>
    private CommandExecutionResult HandleTransactFailure(
        int opId,
        string sourceMethod,
        string commandName,
        TransactResult result)
    {
        if (result.Status == TransactStatus.Timeout)
        {
            // A timeout that received some bytes reports the byte count, which tells a short reply
            // apart from silence.
            var detail = result.IsPartial
                ? $"Timeout (partial data: {result.BytesReceived} bytes)"
                : "Timeout waiting for response";
            _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Timeout executing {CommandName}: partial={Partial} bytes={Bytes} elapsedMs={Elapsed}",
                _radioId, opId, sourceMethod, commandName, result.IsPartial, result.BytesReceived, result.ElapsedMs);
            return CommandExecutionResult.Fail("TIMEOUT", detail);
        }

        if (result.Status == TransactStatus.NotConnected)
        {
            _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Adapter not connected for {CommandName}", _radioId, opId, sourceMethod, commandName);
            return CommandExecutionResult.Fail("NOT_CONNECTED", "Adapter not connected or not authenticated");
        }

        if (result.Status == TransactStatus.Canceled)
        {
            _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Transaction cancelled for {CommandName}", _radioId, opId, sourceMethod, commandName);
            return CommandExecutionResult.Fail("CANCELED", "Transaction was cancelled");
        }

        // When the adapter gives no error text, a generic message takes its place in both the log
        // and the result.
        _logger.LogWarning("[radio:{RadioId} {OpId}] {Method}: Transaction failed for {CommandName}: {Error}",
            _radioId, opId, sourceMethod, commandName, result.Error ?? "unknown error");
        return CommandExecutionResult.Fail("TRANSACT_FAILED", result.Error ?? "Transaction failed");
    }
}
