/*
 * Holds whether RIT or XIT is on and its offset; Clone gives a fully separate copy because both
 * fields are value types.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// RIT/XIT state
    /// </summary>
    public class RitXitState
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("offset")]
        public int Offset { get; set; }

        public RitXitState Clone()
        {
            return new RitXitState
            {
                Enabled = Enabled,
                Offset = Offset
            };
        }
    }
}
