/*
 * Stores an enabled flag and per-VFO offset settings in a dictionary whose keys are compared
 * ignoring case, serialized as JSON.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

public class FrequencyOffsetConfiguration
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("vfos")]
    public Dictionary<string, VfoFrequencyOffsetConfiguration> Vfos { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies each VFO entry through its own Clone into a new case-insensitive dictionary; if Vfos
    /// was replaced by a dictionary holding keys that differ only in case, ToDictionary throws
    /// ArgumentException.
    /// </summary>
    public FrequencyOffsetConfiguration Clone()
    {
        return new FrequencyOffsetConfiguration
        {
            Enabled = Enabled,
            Vfos = Vfos.ToDictionary(
                item => item.Key,
                item => item.Value.Clone(),
                StringComparer.OrdinalIgnoreCase
            ),
        };
    }
}
