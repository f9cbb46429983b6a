/*
 * Carries one message's id, title and body plus a date window, version bounds and priority, all
 * read from JSON by the listed names; missing strings take their defaults and Priority falls back
 * to 1.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.UpdateCheck
{
    /// <summary>
    /// Public system message delivered with the version check response.
    /// </summary>
    public sealed class SystemMessage
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("body")]
        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// DateFrom and DateTo stay at DateTime.MinValue when absent from the JSON.
        /// </summary>
        [JsonPropertyName("dateFrom")]
        public DateTime DateFrom { get; set; }

        [JsonPropertyName("dateTo")]
        public DateTime DateTo { get; set; }

        [JsonPropertyName("minVersion")]
        public string MinVersion { get; set; } = "MIN_VERSION_PLACEHOLDER";

        [JsonPropertyName("maxVersion")]
        public string MaxVersion { get; set; } = "MAX_VERSION_PLACEHOLDER";

        [JsonPropertyName("priority")]
        public int Priority { get; set; } = 1;
    }
}
