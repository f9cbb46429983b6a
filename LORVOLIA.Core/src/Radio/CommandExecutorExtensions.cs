using LORVOLIA.Core.Handbook;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// The <see cref="CommandExecutor"/> call RadioHandler makes with named arguments.
/// </summary>
internal static class CommandExecutorExtensions
{
    /// <summary>
    /// Runs a handbook command with the given arguments; null arguments are left out. The result
    /// carries the parsed response fields as its data.
    /// </summary>
    public static async Task<CommandResult> ExecuteAsync(
        this CommandExecutor executor,
        string commandName,
        Dictionary<string, object?> arguments,
        CancellationToken ct = default)
    {
        var parameters = arguments.Where(kv => kv.Value is not null).Select(kv => (kv.Key, kv.Value!)).ToArray();
        var result = await executor.ExecuteAsync(commandName, 0, ct, parameters).ConfigureAwait(false);
        return result.Success
            ? CommandResult.Ok(result.ParsedValues)
            : CommandResult.Fail(result.ErrorCode ?? "COMMAND_FAILED", result.ErrorMessage ?? "Command failed");
    }
}
