/*
 * Holds one radio's complete state as a mutable snapshot that System.Text.Json writes under the
 * given camelCase names. Per-VFO frequency, mode and filter data live in the Vfos dictionary, with
 * radio-wide settings such as TX and RX VFO choice, split, RIT and XIT, PTT, tuner and metering
 * beside it. Members marked JsonIgnore, including DynamicVfoValues and the slice, interlock and
 * ATU fields, stay in memory only. Callers change a VFO through WithVfo, which creates the entry
 * on first use. They take a Clone when they need a copy with its own VFO entries, RIT/XIT state
 * and lists.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// Complete radio state snapshot
    /// </summary>
    public class RadioState
    {
        [JsonPropertyName("radioId")]
        public string RadioId { get; set; } = string.Empty;

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; } = string.Empty;

        [JsonPropertyName("radioName")]
        public string RadioName { get; set; } = string.Empty;

        [JsonPropertyName("handbookId")]
        public string HandbookId { get; set; } = string.Empty;

        [JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; } = string.Empty;

        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp and LastSeen both default to the UTC time of construction, and Clone copies
        /// both, so a clone keeps the source's times rather than getting fresh ones.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("connectionStatus")]
        public RadioConnectionStatus ConnectionStatus { get; set; } = RadioConnectionStatus.Disconnected;

        [JsonPropertyName("lastSeen")]
        public DateTime LastSeen { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// A fresh instance lists A and B here even while Vfos is still empty, so the two
        /// collections can disagree until a VFO is added.
        /// </summary>
        [JsonPropertyName("availableVfos")]
        public List<string> AvailableVfos { get; set; } = [Vfo.A, Vfo.B];

        /// <summary>
        /// Starts empty and uses the default case-sensitive comparer, so keys "a" and "A" are
        /// separate VFOs; passing names through Vfo.Normalize gives one key per VFO.
        /// </summary>
        [JsonPropertyName("vfos")]
        public Dictionary<string, VfoState> Vfos { get; set; } = [];

        [JsonPropertyName("activeVfo")]
        public string ActiveVfo { get; set; } = Vfo.A;

        [JsonPropertyName("txVfo")]
        public string TxVfo { get; set; } = Vfo.A;

        /// <summary>
        /// Defaults to A alone, a subset of the default AvailableVfos.
        /// </summary>
        [JsonPropertyName("rxVfos")]
        public List<string> RxVfos { get; set; } = [Vfo.A];

        [JsonPropertyName("split")]
        public bool Split { get; set; }

        [JsonPropertyName("rit")]
        public RitXitState Rit { get; set; } = new();

        [JsonPropertyName("xit")]
        public RitXitState Xit { get; set; } = new();

        [JsonPropertyName("ptt")]
        public bool Ptt { get; set; }

        /// <summary>
        /// Left out of the JSON entirely while null rather than written as null; the same holds for
        /// BridgeControlledBy, SignalVfo and RxVfoSets.
        /// </summary>
        [JsonPropertyName("cwWpm")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CwWpm { get; set; }

        [JsonPropertyName("bridgeControlledBy")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BridgeControlledBy { get; set; }

        /// <summary>
        /// Derived, not stored: both null and an empty string mean no controller, so setting
        /// BridgeControlledBy to "" clears it.
        /// </summary>
        [JsonIgnore]
        public bool BridgeControlled => !string.IsNullOrEmpty(BridgeControlledBy);

        [JsonPropertyName("tuner")]
        public string Tuner { get; set; } = TunerConstants.TunerStateOff;

        [JsonPropertyName("metering")]
        public MeteringState Metering { get; set; } = new();

        /// <summary>
        /// VFO the signal reading belongs to; omitted from JSON when null.
        /// </summary>
        [JsonPropertyName("signalVfo")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SignalVfo { get; set; }

        /// <summary>
        /// Ordered list of RX VFO sets; each set is a list of VFO names.
        /// </summary>
        [JsonPropertyName("rxVfoSets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<List<string>>? RxVfoSets { get; set; }

        [JsonPropertyName("supportedModes")]
        public IReadOnlyList<string> SupportedModes { get; set; } = new List<string>();

        [JsonPropertyName("audioCaptureAvailable")]
        public bool AudioCaptureAvailable { get; set; }

        [JsonPropertyName("audioTransmitAvailable")]
        public bool AudioTransmitAvailable { get; set; }

        [JsonPropertyName("availableCommands")]
        public IReadOnlyList<string> AvailableCommands { get; set; } = new List<string>();

        [JsonPropertyName("commandVfoScopes")]
        public IReadOnlyDictionary<string, string> CommandVfoScopes { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("availableStateFields")]
        public IReadOnlyList<string> AvailableStateFields { get; set; } = new List<string>();

        [JsonPropertyName("isPushBased")]
        public bool IsPushBased { get; set; }

        [JsonPropertyName("frequencyResolution")]
        public int FrequencyResolution { get; set; } = 1;

        [JsonPropertyName("frequencyGroups")]
        public IReadOnlyList<string> FrequencyGroups { get; set; } = ["Amateur", "Shortwave", "FrequencyGroup3", "FrequencyGroup4"];

        [JsonPropertyName("ratedPowerWatts")]
        public int? RatedPowerWatts { get; set; }

        /// <summary>
        /// Never serialized; Clone gives the copy its own dictionary with the same entries.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> DynamicVfoValues { get; set; } = [];

        /// <summary>VFO names under which slice-based radios report their slices.</summary>
        public const string SliceA = Radio.Vfo.A;
        /// <summary>
        /// SliceA and SliceB are the same strings as Vfo.A and Vfo.B, so a slice's state lives in
        /// the same Vfos entry as that VFO.
        /// </summary>
        public const string SliceB = Radio.Vfo.B;

        /// <summary>A VFO with no frequency, for a slice that is not loaded.</summary>
        public static VfoState CreateEmptyVfo(string vfo) => new() { Vfo = vfo, Frequency = 0, Mode = string.Empty };

        /// <summary>Applies <paramref name="update"/> to the named VFO, creating it when absent.</summary>
        public void WithVfo(string vfo, Action<VfoState> update)
        {
            // On a miss, a new VfoState named after the key is stored before update runs, so
            // update always edits the instance held in Vfos; if update throws, the newly added
            // entry remains.
            if (!Vfos.TryGetValue(vfo, out var current))
                Vfos[vfo] = current = new VfoState { Vfo = vfo };
            update(current);
        }

        /// <summary>The active slice of a slice-based radio is its active VFO.</summary>
        [JsonIgnore]
        public string ActiveSlice
        {
            // Reads and writes ActiveVfo itself, so the two names can never hold different values.
            get => ActiveVfo;
            set => ActiveVfo = value;
        }

        /// <summary>Raised whenever a slice is loaded again, so band data cached for it is stale.</summary>
        [JsonIgnore]
        public int BandIndexSequence { get; set; }

        [JsonIgnore]
        public bool InterlockReady { get; set; }

        [JsonIgnore]
        public int InterlockState { get; set; }

        [JsonIgnore]
        public int AtuStatus { get; set; }

        [JsonIgnore]
        public int AtuState { get; set; }

        public RadioState Clone()
        {
            // AvailableVfos, RxVfos, DynamicVfoValues and each inner RxVfoSets list go into new
            // collections, and Vfos, Rit, Xit and Metering go through their own Clone methods.
            // SupportedModes, AvailableCommands, CommandVfoScopes, AvailableStateFields and
            // FrequencyGroups are assigned as is, so copy and original share those collections. A
            // null RxVfoSets stays null.
            return new RadioState
            {
                RadioId = RadioId,
                GroupId = GroupId,
                RadioName = RadioName,
                HandbookId = HandbookId,
                Manufacturer = Manufacturer,
                Model = Model,
                Timestamp = Timestamp,
                ConnectionStatus = ConnectionStatus,
                LastSeen = LastSeen,
                AvailableVfos = new List<string>(AvailableVfos),
                Vfos = Vfos.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Clone()),
                ActiveVfo = ActiveVfo,
                TxVfo = TxVfo,
                RxVfos = new List<string>(RxVfos),
                Split = Split,
                Rit = Rit.Clone(),
                Xit = Xit.Clone(),
                Ptt = Ptt,
                CwWpm = CwWpm,
                SignalVfo = SignalVfo,
                RxVfoSets = RxVfoSets?.Select(s => new List<string>(s)).ToList(),
                BridgeControlledBy = BridgeControlledBy,
                Tuner = Tuner,
                Metering = Metering.Clone(),
                SupportedModes = SupportedModes,
                AudioCaptureAvailable = AudioCaptureAvailable,
                AudioTransmitAvailable = AudioTransmitAvailable,
                AvailableCommands = AvailableCommands,
                CommandVfoScopes = CommandVfoScopes,
                AvailableStateFields = AvailableStateFields,
                IsPushBased = IsPushBased,
                FrequencyResolution = FrequencyResolution,
                FrequencyGroups = FrequencyGroups,
                RatedPowerWatts = RatedPowerWatts,
                DynamicVfoValues = new Dictionary<string, string>(DynamicVfoValues),
                BandIndexSequence = BandIndexSequence,
                InterlockReady = InterlockReady,
                InterlockState = InterlockState,
                AtuStatus = AtuStatus,
                AtuState = AtuState
            };
        }
    }
}
