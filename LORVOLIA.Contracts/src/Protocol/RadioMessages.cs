/*
 * Protocol messages carry a fixed "type" string, which each subclass supplies through a
 * getter-only override.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol;

/// <summary>
/// Abstrakcyjna klasa bazowa dla wszystkich wiadomości protokołu.
/// </summary>
public abstract class Message
{
    [JsonPropertyName("type")]
    public abstract string Type { get; }
}

/// <summary>
/// Wiadomość żądania (Request) z aplikacji klienckiej lub systemu.
/// </summary>
public class RequestMessage : Message
{
    public override string Type => "request";

    /// <summary>
    /// Each new instance gets a fresh GUID string, so a request that is not given an id still has a
    /// unique one.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("clientId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientId { get; set; }

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("radioId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RadioId { get; set; }

    /// <summary>
    /// Values are typed object; when read back with System.Text.Json they arrive as JsonElement,
    /// not as the original CLR types.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, object>? Params { get; set; }
}
