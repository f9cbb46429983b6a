/*
 * Holds a command run's outcome: success with optional raw bytes and parsed values, or failure
 * with an error code and message, created through Ok and Fail.
 */
using System.Collections.Generic;

namespace LORVOLIA.Core.Handbook
{
    /// <summary>
    /// Result of a CommandRunner sequence execution.
    /// </summary>
    public class CommandExecutionResult
    {
        public bool Success { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public byte[]? RawResponse { get; set; }
        public Dictionary<string, object?> ParsedValues { get; set; } = new();
        /// <summary>
        /// A null parsedValues is replaced by an empty dictionary, so ParsedValues is never null
        /// after Ok.
        /// </summary>
        public static CommandExecutionResult Ok(byte[]? response = null, Dictionary<string, object?>? parsedValues = null)
            => new CommandExecutionResult { Success = true, RawResponse = response, ParsedValues = parsedValues ?? new() };
        /// <summary>
        /// Fail leaves RawResponse null and ParsedValues empty.
        /// </summary>
        public static CommandExecutionResult Fail(string? code, string? message)
            => new CommandExecutionResult { Success = false, ErrorCode = code, ErrorMessage = message };
    }
}
