/*
 * JSON settings naming a leading radio id, a frequency basis string that defaults to display, and
 * a bidirectional flag.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

public class FollowConfiguration
{
    [JsonPropertyName("leadingRadioId")]
    public string LeadingRadioId { get; set; } = string.Empty;

    [JsonPropertyName("frequencyBasis")]
    public string FrequencyBasis { get; set; } = FrequencyBasisValues.Display;

    [JsonPropertyName("bidirectional")]
    public bool Bidirectional { get; set; }
}
