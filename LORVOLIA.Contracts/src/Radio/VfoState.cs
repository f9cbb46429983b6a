/*
 * Holds one VFO's frequency, mode, filter width and optional frequency offset for JSON transfer,
 * with Frequency and FilterWidth backed by plain fields that their accessors read and write
 * unchanged.
 */
using System.Text.Json.Serialization;
using LORVOLIA.Contracts.Configuration;

namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// State for a single VFO
    /// </summary>
    public class VfoState
    {
        private long frequency;
        private int filterWidth;

        /// <summary>
        /// Defaults to A; RadioState.WithVfo sets it to the dictionary key when it creates an
        /// entry.
        /// </summary>
        [JsonPropertyName("vfo")]
        public string Vfo { get; set; } = Radio.Vfo.A;

        [JsonPropertyName("frequency")]
        public long Frequency
        {
            get => frequency;
            set => frequency = value;
        }

        /// <summary>
        /// A new instance starts in USB mode.
        /// </summary>
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "USB";

        [JsonPropertyName("filterWidth")]
        public int FilterWidth
        {
            get => filterWidth;
            set => filterWidth = value;
        }

        /// <summary>Gap between the receive and transmit antenna of a slice, as a slice-based radio reports it.</summary>
        [JsonIgnore]
        public int Split { get; set; }

        /// <summary>
        /// Omitted from JSON when null; Clone copies it through its own Clone and keeps null as
        /// null.
        /// </summary>
        [JsonPropertyName("frequencyOffset")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public VfoFrequencyOffsetConfiguration? FrequencyOffset { get; set; }

        public VfoState Clone()
        {
            return new VfoState
            {
                Vfo = Vfo,
                Frequency = Frequency,
                Mode = Mode,
                FilterWidth = FilterWidth,
                FrequencyOffset = FrequencyOffset?.Clone()
            };
        }
    }
}
