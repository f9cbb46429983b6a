/*
 * Error payload written as code and message, plus Details and RetryAfterMs, which are left out
 * while null.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol;

/// <summary>
/// The error carried by a failed <see cref="ResponseMessage"/>.
/// </summary>
public class ErrorInfo
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Declared as object, so the serializer writes whatever runtime value is assigned.
    /// </summary>
    [JsonPropertyName("details")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Details { get; set; }

    [JsonPropertyName("retryAfterMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RetryAfterMs { get; set; }
}
