using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol;

/// <summary>
/// Type tags of the handshake frames.
/// </summary>
public static class ProtocolMessageTypes
{
    public const string Hello = "hello";
    public const string Error = "error";
}

/// <summary>
/// Error codes a handshake rejection carries.
/// </summary>
public static class ProtocolErrorCodes
{
    public const string ProtocolMismatch = "PROTOCOL_MISMATCH";
    public const string AuthRequired = ErrorCodes.AuthRequired;
    public const string AuthFailed = ErrorCodes.AuthFailed;
}

/// <summary>
/// The frame sent before a handshake rejection closes the socket.
/// </summary>
public class ErrorMessage : Message
{
    public override string Type => ProtocolMessageTypes.Error;

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
