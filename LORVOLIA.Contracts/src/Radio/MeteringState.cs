namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// Metering state for a radio including S-meter, SWR, and power meter readings.
    /// </summary>
    public class MeteringState
    {
        /// <summary>
        /// The int readings (SMeter, Power, Alc) are not nullable and default to 0, so they are
        /// always serialized and a 0 cannot be told apart from no reading.
        /// </summary>
        private int _sMeter;
        /// <summary>
        /// The float? readings are written as null when unset, since they have no WhenWritingNull
        /// rule; only the sub-receiver fields and ReducedBandwidth are omitted.
        /// </summary>
        private float? _signalDbm;
        private float? _sMeterMeter;
        private float? _swr;
        private float? _swrMeter;
        private int _power;
        private float? _powerWatts;
        private float? _powerMeter;
        private int _alc;
        /// <summary>
        /// The sub-receiver fields stay null unless set, which keeps them out of the JSON for
        /// single-receiver radios.
        /// </summary>
        private int? _sMeterSub;
        private float? _sMeterMeterSub;
        private float? _signalDbmSub;
        /// <summary>
        /// Three states: true, false, or null when it cannot be determined; null omits the property
        /// entirely.
        /// </summary>
        private bool? _reducedBandwidth;

        public MeteringState() { }

        /// <summary>
        /// S-meter reading in standard levels (0=S0, 9=S9, >9=S9+).
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("sMeter")]
        public int SMeter { get => _sMeter; set => _sMeter = value; }

        /// <summary>
        /// Absolute signal level in dBm.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("signalDbm")]
        public float? SignalDbm { get => _signalDbm; set => _signalDbm = value; }

        /// <summary>
        /// S-meter value from the radio's meter endpoint.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("sMeterMeter")]
        public float? SMeterMeter { get => _sMeterMeter; set => _sMeterMeter = value; }

        /// <summary>
        /// Standing wave ratio (1.0 = optimal).
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("swr")]
        public float? Swr { get => _swr; set => _swr = value; }

        /// <summary>
        /// SWR reading from the radio's meter endpoint.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("swrMeter")]
        public float? SwrMeter { get => _swrMeter; set => _swrMeter = value; }

        /// <summary>
        /// Power meter reading in standard units.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("power")]
        public int Power { get => _power; set => _power = value; }

        /// <summary>
        /// Power output in watts.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("powerWatts")]
        public float? PowerWatts { get => _powerWatts; set => _powerWatts = value; }

        /// <summary>
        /// Power meter reading from the radio's meter endpoint.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("powerMeter")]
        public float? PowerMeter { get => _powerMeter; set => _powerMeter = value; }

        /// <summary>
        /// Automatic Level Control reading.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("alc")]
        public int Alc { get => _alc; set => _alc = value; }

        /// <summary>
        /// Sub-receiver S-meter value in standard levels.
        /// Null for single-receiver radios.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("sMeterSub")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? SMeterSub { get => _sMeterSub; set => _sMeterSub = value; }

        /// <summary>
        /// Sub-receiver S-meter from the radio's meter endpoint.
        /// Null for single-receiver radios.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("sMeterMeterSub")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public float? SMeterMeterSub { get => _sMeterMeterSub; set => _sMeterMeterSub = value; }

        /// <summary>
        /// Sub-receiver signal level in dBm.
        /// Null for single-receiver radios.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("signalDbmSub")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public float? SignalDbmSub { get => _signalDbmSub; set => _signalDbmSub = value; }

        /// <summary>
        /// Whether the current filter bandwidth is reduced; null = indeterminate.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("reducedBandwidth")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public bool? ReducedBandwidth { get => _reducedBandwidth; set => _reducedBandwidth = value; }

        /// <summary>
        /// Creates a copy of this state.
        /// </summary>
        public MeteringState Clone()
        {
            // Every field must be listed here; a field added to the class but not to this
            // initializer silently resets to its default in the copy. All members are value types
            // or nullable value types, so the copy shares no state with the original.
            return new MeteringState
            {
                ReducedBandwidth = ReducedBandwidth,
                SMeter = SMeter,
                SignalDbm = SignalDbm,
                SMeterMeter = SMeterMeter,
                Swr = Swr,
                SwrMeter = SwrMeter,
                Power = Power,
                PowerWatts = PowerWatts,
                PowerMeter = PowerMeter,
                Alc = Alc,
                SMeterSub = SMeterSub,
                SMeterMeterSub = SMeterMeterSub,
                SignalDbmSub = SignalDbmSub,
            };
        }
    }
}
