/*
 * Success or failure envelope for radio commands, serialized to JSON with lower camel-case keys;
 * the factories fill either Data or the error code and message.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Core.Radio
{
    public class CommandResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("errorCode")]
        public string? ErrorCode { get; set; }

        [JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }

        [JsonPropertyName("data")]
        public object? Data { get; set; }

        public static CommandResult Ok(object? data = null)
            => new CommandResult { Success = true, Data = data };

        public static CommandResult Fail(string errorCode, string errorMessage)
            => new CommandResult { Success = false, ErrorCode = errorCode, ErrorMessage = errorMessage };

        public static CommandResult SuccessResult() => Ok();

        /// <summary>
        /// Every failure built this way shares the code "COMMAND_FAILED".
        /// </summary>
        public static CommandResult FailureResult(string errorMessage) => Fail("COMMAND_FAILED", errorMessage);

        /// <summary>
        /// Lets a result be tested directly in a condition; a null result throws here.
        /// </summary>
        public static implicit operator bool(CommandResult result) => result.Success;
    }
}
