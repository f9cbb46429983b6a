using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.RuntimeConfig
{
    /// <summary>
    /// Client runtime configuration.
    /// </summary>
    public sealed class RuntimeConfiguration
    {
        /// <summary>
        /// Null when no update-check endpoint is configured.
        /// </summary>
        [JsonPropertyName("updateCheckUrl")]
        public string? UpdateCheckUrl { get; set; }

        /// <summary>
        /// List of country names or country codes.
        /// </summary>
        [JsonPropertyName("countries")]
        public List<string> Countries { get; set; } = new();
    }
}
