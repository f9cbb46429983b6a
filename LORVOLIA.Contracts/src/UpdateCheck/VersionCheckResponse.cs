using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.UpdateCheck
{
    /// <summary>
    /// Response from the version check endpoint containing server version information,
    /// optional beta update metadata, and application-provided public system messages.
    /// </summary>
    public sealed class VersionCheckResponse
    {
        [JsonPropertyName("serverVersion")]
        public string ServerVersion { get; set; } = string.Empty;

        [JsonPropertyName("clientVersion")]
        public string ClientVersion { get; set; } = string.Empty;

        /// <summary>
        /// An empty string, not null, when no beta build is offered.
        /// </summary>
        [JsonPropertyName("betaServerVersion")]
        public string BetaServerVersion { get; set; } = string.Empty;

        [JsonPropertyName("betaClientVersion")]
        public string BetaClientVersion { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to an empty list, so a response without messages still deserializes to a list
        /// that can be enumerated.
        /// </summary>
        [JsonPropertyName("messages")]
        public List<SystemMessage> Messages { get; set; } = [];
    }
}
