/*
 * Holds one saved control password for a host and port, serialized to JSON, with Host defaulting
 * to the protocol's default host.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

public class ClientEndpointCredential
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = LorvoLiaProtocol.DefaultHost;

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}
