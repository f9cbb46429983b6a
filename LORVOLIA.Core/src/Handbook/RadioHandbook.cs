using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORVOLIA.Core.Handbook
{
    /// <summary>
    /// Class for working with the radio handbook
    /// </summary>
    public class RadioHandbook
    {
        /// <summary>
        /// Path of the file the handbook was loaded from
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string InterfaceType { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string Terminator { get; set; } = "\r";
        public string CwKeyingMode { get; set; } = "sd-tone";
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Frequency resolution in Hz. 
        /// If handbook provides 4-byte BCD, this is 1.
        /// If handbook mandates mod-10 (sending 11 digits), this is 10.
        /// </summary>
        public int FrequencyResolution { get; set; } = 1;

        /// <summary>
        /// Rated RF output power of this radio, in watts.
        /// Read from the root "power" element in the handbook (for example 100).
        /// Null means the handbook does not declare a rated power and the UI should
        /// fall back to a relative slider scale.
        /// </summary>
        public int? RatedPowerWatts { get; set; }

        // Dynamically determined VFO for signal commands
        public string? SignalVfo { get; set; } = null;

        /// <summary>
        /// Indicates whether this radio is push-based (sends asynchronous messages)
        /// or poll-based (requires polling for status).
        /// True = Push-based radio (Icom-style, sends FE FD frames automatically)
        /// False = Poll-based radio (Yaesu/Kenwood-style, requires explicit command polling)
        /// </summary>
        public bool IsPushBased { get; set; } = false;

        /// <summary>
        /// True when selecting a VFO also makes it the transmit VFO (radio_info/selected_vfo_follows_tx).
        /// </summary>
        public bool SelectedVfoFollowsTx { get; set; }

        /// <summary>
        /// Handbook format version (radio_info/schema_version, 1 when absent); version 4 adds
        /// per-receiver VFO selection.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Indicates whether this radio has a single shared VFO (like Yaesu 2900/991)
        /// where TX and RX commands control the same physical VFO.
        /// When true, setting RX frequency also affects TX frequency (and vice versa).
        /// Default is false (dual independent VFOs like Kenwood).
        /// </summary>
        public bool SharedVfoMode { get; set; } = false;

        /// <summary>
        /// Command encoding: "ascii" (default) or "hex". When "hex", patterns and responses operate
        /// on raw bytes rather than ASCII, and frames must be sent/received as bytes.
        /// </summary>
        public string CommandEncoding { get; set; } = "ascii";

        /// <summary>
        /// Frequency groups defined in the definition file (e.g. tx, rx).
        /// All groups listed are required; radio loading fails if any are missing.
        /// </summary>
        public HashSet<string> FrequencyGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase) { "tx", "rx", "polling", "startup" };

        public bool IsHexEncoding => CommandEncoding.Equals("hex", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Default connection settings
        /// </summary>
        public ConnectionDefaults ConnectionDefaults { get; set; } = new ConnectionDefaults();

        /// <summary>
        /// Optional debug-window poll that isolates a socket lost to an isolated request timeout.
        /// </summary>
        public ConnectionCheckConfig? ConnectionCheck { get; set; }

        /// <summary>
        /// Dictionary of commands
        /// Key = command name (e.g., "set_TX_frequency")
        /// </summary>
        public Dictionary<string, CommandDefinition> Commands { get; set; } = new();

        /// <summary>
        /// Command to run upon connection and again after a timeout, before any
        /// other traffic flows. Normally just the combined-mode entry command, but
        /// it can recover the radio to a known state.
        /// </summary>
        public List<InitializationCommand> InitCommands { get; set; } = new();

        /// <summary>
        /// Polling settings from the new format
        /// </summary>
        public PollConfiguration Polling { get; set; } = new PollConfiguration();

        /// <summary>
        /// Global named value maps declared in the definition. Responses, parameters and push
        /// fields reference one of these by <c>MapRef</c>.
        /// After <see cref="Initialize"/> every referencing field holds a copy of its
        /// resolved dictionary in its <c>ValueMap</c>.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GlobalValueMaps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Mode mapping from standard CAT to radio-specific mode
        /// </summary>
        public Dictionary<string, string> ModeMap { get; set; } = new();
        
        /// <summary>
        /// Optional separate mode map for SET commands (overrides ModeMap for set operations).
        /// Use when GET returns a different code than what SET expects.
        /// </summary>
        public Dictionary<string, string> ModeSetMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reverse mode map from radio-specific mode to standard CAT
        /// </summary>
        public Dictionary<string, string> ReverseModeMap { get; private set; } = new();

        /// <summary>
        /// Sets the reverse mode map. Used internally by Initialize().
        /// </summary>
        private void SetReverseModeMap(Dictionary<string, string> map) => ReverseModeMap = map;

        /// <summary>
        /// Dictionary mapping standard VFO names (VFOA, VFOB) to radio-specific VFO mnemonics (tA, tB).
        /// Keys are case-insensitive and always uppercase.
        /// </summary>
        public Dictionary<string, string> VfoMap { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Logical VFO names defined by this handbook, represented using the canonical uppercase
        /// names used in <see cref="VfoMap"/> and CAT framing.
        /// </summary>
        public List<string> AvailableVfos { get; set; } = new();

        /// <summary>
        /// List of supported modes
        /// </summary>
        public List<string> SupportedModes { get; set; } = new List<string>
        {
            "USB", "LSB", "CW", "FM", "AM"
        };

        /// <summary>
        /// Push message definitions (для радио с asynchronous updates)
        /// </summary>
        public Dictionary<string, PushMessageDefinition> PushMessages { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set of state keys that "read" commands are capable of returning.
        /// </summary>
        public HashSet<string> ReadableCapabilities { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the essential command polling interval
        /// </summary>
        public int EssentialPollInterval => Polling.EssentialInterval;

        /// <summary>
        /// Gets the extended command polling interval
        /// </summary>
        public int ExtendedPollInterval => Polling.ExtendedInterval;

        /// <summary>
        /// Gets the metering command polling interval
        /// </summary>
        public int MeteringPollInterval => Polling.MeteringInterval;

        /// <summary>
        /// Initializes derived data after deserialization: resolves mode maps and value maps
        /// and normalizes the available VFOs
        /// </summary>
        public void Initialize()
        {
            // A "mode" global value map, when present, replaces any ModeMap loaded from the
            // definition. Its keys are radio codes and its values are standard CAT modes.
            if (GlobalValueMaps.TryGetValue("mode", out Dictionary<string, string>? modeStateMap))
            {
                // Cleared so that entries from the definition cannot mix with the ones derived
                // from the global map.
                ModeMap.Clear();
                SetReverseModeMap(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

                foreach (var kvp in modeStateMap)
                {
                    // Every radio code maps back to its standard mode, so several codes may decode
                    // to the same mode.
                    ReverseModeMap[kvp.Key] = kvp.Value;
                    // When several radio codes share one standard mode, the first code met wins
                    // for sending. For example, entries "1"->"LSB" and "9"->"LSB" give
                    // ModeMap["LSB"] = "1". This depends on the enumeration order of the global
                    // map.
                    if (!ModeMap.ContainsKey(kvp.Value))
                    {
                        ModeMap[kvp.Value] = kvp.Key;
                    }
                }

                // ModeSetMap is left untouched here, so it still overrides ModeMap when a mode is
                // sent.
                _logger?.LogDebug("Initialized Mode Maps from GlobalValueMaps. ModeMap has {Count} entries.", ModeMap.Count);
            }
            else
            {
                // Fallback: direct reverse of ModeMap for legacy usage (e.g. tests)
                SetReverseModeMap(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                // If two standard modes share one radio code, the later entry overwrites the
                // earlier one in the reverse map.
                foreach (var kvp in ModeMap)
                {
                    ReverseModeMap[kvp.Value] = kvp.Key;
                }
            }

            // All three resolution passes run before AvailableVfos is filtered. A MapRef that
            // names no global map leaves that field's existing ValueMap as it was.
            ResolveSharedStateMaps();
            ResolveSharedValueMaps();
            // Each resolved field gets its own copy of the dictionary, so changing one field's map
            // does not touch the global map or any other field.
            ResolveGlobalValueMaps();

            // Remove invalid Available VFOs that aren't in VfoMap
            for (int i = AvailableVfos.Count - 1; i >= 0; i--)
            {
                // Entries are trimmed and upper-cased because VfoMap lookups use these canonical
                // names.
                string vfo = (AvailableVfos[i] ?? string.Empty).Trim().ToUpperInvariant();
                // An entry is kept only if VfoMap maps it to a non-blank mnemonic. Entries that
                // are null, blank, unmapped or mapped to blank are dropped.
                if (string.IsNullOrWhiteSpace(vfo) || !VfoMap.TryGetValue(vfo, out string? mapped) || string.IsNullOrWhiteSpace(mapped))
                {
                    // This logs the index of the removed entry, not its name.
                    _logger?.LogDebug("Removing invalid or unmapped Available VFO '{Vfo}'", i);
                    // The list is walked from the end, so removing an entry does not shift the
                    // indices still to be visited.
                    AvailableVfos.RemoveAt(i);
                    continue;
                }

                // Each surviving entry is stored back in normalized form. Duplicates are not
                // removed.
                AvailableVfos[i] = vfo;
            }
        }

        /// <summary>
        /// Resolves global value maps so push fields have their ValueMap populated.
        /// </summary>
        private void ResolveGlobalValueMaps()
        {
            // Push fields (MapRef)
            foreach (PushMessageDefinition pm in PushMessages.Values)
            {
                foreach (PushFieldDefinition field in pm.Fields)
                {
                    if (!string.IsNullOrEmpty(field.MapRef))
                    {
                        if (GlobalValueMaps.TryGetValue(field.MapRef, out Dictionary<string, string>? vm))
                        {
                            field.ValueMap = new Dictionary<string, string>(vm);
                            _logger?.LogTrace("Resolved map '{MapRef}' for push field '{StateKey}' in message '{Msg}' ({Count} entries)",
                                field.MapRef, field.StateKey, pm.Command, field.ValueMap.Count);
                        }
                        else
                        {
                            _logger?.LogDebug("MapRef '{MapRef}' not found for push field '{StateKey}'",
                                field.MapRef, field.StateKey);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Resolves shared value maps referenced by request parameters.
        /// </summary>
        private void ResolveSharedValueMaps()
        {
            // Request parameters
            foreach (CommandDefinition cmd in Commands.Values)
            {
                // Parameters whose MapRef is unknown are skipped without a log, unlike response
                // and push fields.
                ResolveParameterMaps(cmd.Request.Parameters);
                foreach (SequenceStep step in cmd.Sequence)
                {
                    ResolveParameterMaps(step.Request.Parameters);
                }
            }
        }

        /// <summary>
        /// Reads the capability spans from the handbook's <c>send_vfo_tx</c> command
        /// and returns each span as a list of VFO names in canonical (uppercase) form.
        /// Returns <c>null</c> if the required command or parameter is missing.
        /// </summary>
        public List<List<string>>? GetReceiverSets()
        {
            // This relies on the parameter ValueMap that ResolveSharedValueMaps fills in, so
            // Initialize must have run first.
            if (!Commands.TryGetValue("send_vfo_tx", out var cmd))
                return null;

            // Each value in the "vfo" parameter map is a comma-separated list of VFO codes forming
            // one span.
            var readOnlyStateTextSet = cmd.Request.Parameters.FirstOrDefault(p => p.Name == "vfo")?.ValueMap;
            if (readOnlyStateTextSet == null)
                return null;

            var sets = new List<List<string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (string ranges in readOnlyStateTextSet.Values)
            {
                // Codes are matched to AvailableVfos without regard to case. A code with no match
                // becomes null.
                var vfoCodes = ranges
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(NormalizeVfoCode)
                    .ToList();

                // Skip placeholders with no real VFOs.
                if (vfoCodes.Count == 0 || vfoCodes.Any(string.IsNullOrEmpty))
                    continue;

                // Names come out in AvailableVfos order, not the order written in the span. So
                // "VFOB,VFOA" and "VFOA,VFOB" produce the same list.
                var names = AvailableVfos.Where(vfo => vfoCodes.Contains(vfo))
                        .ToList();

                // The joined names act as the key for removing duplicates. For example, two spans
                // that both resolve to VFOA and VFOB give the single key "VFOA:VFOB" and are added
                // only once.
                if (seen.Add(string.Join(":", names)))
                    sets.Add(names);
            }

            // The result can be empty but not null once both the command and the "vfo" parameter
            // exist.
            return sets;
        }

        /// <summary>
        /// Resolves shared value maps referenced by response fields.
        /// </summary>
        private void ResolveSharedStateMaps()
        {
            // Response fields
            foreach (CommandDefinition cmd in Commands.Values)
            {
                ResolveResponseFieldMaps(cmd.Response.Fields, cmd.Name);
                foreach (SequenceStep step in cmd.Sequence)
                {
                    // The context string is used only in log messages, for example
                    // "get_mode/step1".
                    ResolveResponseFieldMaps(step.Response.Fields, cmd.Name + "/" + step.Name);
                }
            }
        }

        private void ResolveResponseFieldMaps(List<ResponseFieldDefinition> fields, string context)
        {
            foreach (ResponseFieldDefinition field in fields)
            {
                if (!string.IsNullOrEmpty(field.MapRef))
                {
                    if (GlobalValueMaps.TryGetValue(field.MapRef, out Dictionary<string, string>? vm))
                    {
                        field.ValueMap = new Dictionary<string, string>(vm);
                        _logger?.LogTrace("Resolved map '{MapRef}' for response field '{Field}' in command '{Cmd}' ({Count} entries)",
                            field.MapRef, field.Name, context, field.ValueMap.Count);
                    }
                    else
                    {
                        _logger?.LogDebug("MapRef '{MapRef}' not found for response field '{Field}' in command '{Cmd}'",
                            field.MapRef, field.Name, context);
                    }
                }
            }
        }

        /// <summary>
        /// Builds command data to send
        /// </summary>
        /// <param name="commandName">Command entry name</param>
        /// <param name="civAddress">CI-V address for Icom radios. Null or empty for non-Icom.</param>
        /// <param name="parameters">Command parameters</param>
        /// <returns>Data to send or null on error</returns>
        public byte[]? BuildCommand(string commandName, string? civAddress = null, params (string Name, object Value)[] parameters)
        {
            if (!Commands.TryGetValue(commandName, out CommandDefinition? command))
            {
                _logger?.LogWarning("Command not found: {Name}", commandName);
                return null;
            }

            // When the command name is not found, this method returns null rather than throwing.
            return command!.Request.Build(civAddress, IsHexEncoding, parameters);
        }

        /// <summary>
        /// Converts a pattern-format frame to bytes. For hex-encoding handbooks, parses the string
        /// as hex (e.g. "9E12 3400 0100 0201 01FD CD") to raw bytes. For ascii, encodes as ASCII.
        /// </summary>
        public byte[] FrameToBytes(string frame)
        {
            if (string.IsNullOrEmpty(frame))
                return Array.Empty<byte>();
            if (IsHexEncoding)
                return RequestDefinition.ParseHexFrame(frame) ?? Array.Empty<byte>();
            return Encoding.ASCII.GetBytes(frame);
        }

        /// <summary>
        /// Parses a response from a radio
        /// </summary>
        /// <param name="commandName">Command entry name</param>
        /// <param name="response">Radio's response</param>
        /// <returns>Dictionary with parsed data</returns>
        public Dictionary<string, object?> ParseResponse(string commandName, byte[] response)
        {
            var result = new Dictionary<string, object?>();

            if (!Commands.TryGetValue(commandName, out CommandDefinition? command))
            {
                _logger?.LogWarning("Command not found: {Name}", commandName);
                return result;
            }

            // A response that does not match the command's expected success
            // pattern (e.g. an Icom radio sitting at a transient band transition and
            // answering with a zero-filled reply, or a NAK) must NOT be decoded at all:
            // every field would bounds-check out of range and get its field default
            // (frequency 0, mode ""), which overwrote the valid known state. Skip it so
            // the caller leaves the radio state untouched.
            if (!string.IsNullOrEmpty(command!.Response.Pattern) && !command.Response.CanParse(response))
            {
                _logger?.LogWarning("Skipping unparseable {Command} response (pattern {Pattern}): {Data}",
                    commandName, command.Response.Pattern, FormatBytesForLog(response));
                return result;
            }

            foreach (ResponseFieldDefinition field in command.Response.Fields)
            {
                object? parsedValue = field.Parse<object>(response);

                if (parsedValue != null)
                {
                    string format = (field.Format ?? string.Empty).Trim();
                    // A one-byte BCD field with a two-digit format is turned back into its two hex
                    // digits. For example, byte 0x25 parses as 37 and becomes "25". If the
                    // conversion fails, the parsed value is kept.
                    if (field.Length == 1 && (format.Equals("D2", StringComparison.OrdinalIgnoreCase) || format.Equals("I2", StringComparison.OrdinalIgnoreCase)))
                    {
                        if ((field.Type ?? string.Empty).Equals("BCD", StringComparison.OrdinalIgnoreCase))
                        {
                            try { parsedValue = Convert.ToByte(parsedValue).ToString("X2"); }
                            catch (Exception ex) { _logger?.LogDebug(ex, "Conversion issue with 2 digit BCD fixup: {Val}", parsedValue); }
                        }
                    }
                }

                // Fields that fail to parse are still stored with a null value. Callers that must
                // not overwrite state have to skip the nulls.
                result[field.Name] = parsedValue;
                _logger?.LogTrace("Parsed field '{Name}' = {Value} from {Command}", field.Name, parsedValue, commandName);
            }

            return result;
        }

        private static string FormatBytesForLog(byte[]? bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return "(empty)";
            var sb = new StringBuilder(bytes.Length);
            // At most 64 bytes are shown, and an ellipsis marks any that were cut off.
            int max = Math.Min(bytes.Length, 64);
            for (int i = 0; i < max; i++)
            {
                byte b = bytes[i];
                // Printable ASCII bytes are written as characters. All other bytes are written as
                // \xNN.
                if (b >= 32 && b < 127) sb.Append((char)b);
                else sb.Append("\\x").Append(b.ToString("X2"));
            }
            if (bytes.Length > max) sb.Append('…');
            return sb.ToString();
        }

        /// <summary>
        /// Checks if a response indicates success
        /// </summary>
        /// <param name="commandName">Command name</param>
        /// <param name="response">Radio's response</param>
        /// <returns>True if the response indicates success</returns>
        public bool IsSuccessResponse(string commandName, byte[] response)
        {
            if (!Commands.TryGetValue(commandName, out CommandDefinition? command))
            {
                // Unknown command: any non-empty response counts as a success.
                return (response.Length > 0);
            }

            return command!.Response.IsSuccess(response, Terminator);
        }

        public bool IsSuccessResponse(byte[] response)
        {
            if (response == null || response.Length == 0)
                return false;

            // Global rule: ANY response containing '?' is an error/invalid command
            if (Encoding.ASCII.GetString(response).Contains('?'))
                return false;

            return true;
        }

        /// <summary>
        /// Checks if a command's successful response terminates the exchange with a
        /// terminator. Commands with <c>expects_response="false"</c> (set commands)
        /// are final on send and expect no terminator.
        /// </summary>
        /// <param name="commandName">Command name</param>
        /// <returns>True if the command expects a terminator-bearing terminal response</returns>
        public bool CommandExpectsResponse(string commandName)
        {
            if (!Commands.TryGetValue(commandName, out CommandDefinition? command))
            {
                // Unknown commands are assumed to expect a reply.
                return true;
            }

            return command!.Response.ExpectsResponse;
        }

        /// <summary>
        /// Checks if a mode is supported by converting it from standard CAT to radio-specific format
        /// </summary>
        /// <param name="standardMode">Standard CAT mode (e.g., "USB", "LSB", "CW", "FM", "AM")</param>
        /// <returns>True if the mode is supported by the radio</returns>
        public bool IsModeSupported(string standardMode)
        {
            if (string.IsNullOrWhiteSpace(standardMode))
                return false;
            
            // Check if mode exists in ModeSetMap or ModeMap
            if (ModeSetMap.ContainsKey(standardMode))
                return true;
            
            if (ModeMap.ContainsKey(standardMode))
                return true;
            
            // Also check SupportedModes list
            return SupportedModes.Contains(standardMode, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a standard CAT mode to the radio-specific mode
        /// </summary>
        /// <param name="standardMode">Standard CAT mode (e.g., "USB", "LSB", "CW")</param>
        /// <returns>Radio-specific mode code, or the original mode if no mapping exists</returns>
        public string MapModeToRadio(string standardMode)
        {
            if (ModeSetMap.TryGetValue(standardMode, out var setMode))
                return setMode;

            if (ModeMap.TryGetValue(standardMode, out var mode))
                return mode;

            // An unmapped mode is sent to the radio unchanged.
            return standardMode; // Return as-is if no mapping
        }

        /// <summary>
        /// Processes asynchronous data from a radio (for push-based radios like Icom IC-7300).
        /// </summary>
        /// <param name="data">Raw data received from the radio.</param>
        /// <param name="updateCallback">Callback that receives the parsed state values.</param>
        public void ProcessUnsolicitedData(byte[] data, Action<Dictionary<string, object?>> updateCallback)
        {
            if (data == null || data.Length == 0)
                return;

            // Decode as Latin-1 (one char per byte) and split by terminator to process each potential message
            string raw = Encoding.Latin1.GetString(data);
            var results = new Dictionary<string, object?>();

            // Splitting removes the terminator and drops empty pieces. The terminator is added
            // back below so that response patterns still match.
            var segments = raw.Split(new[] { Terminator }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                // This goes through Latin-1, so bytes above 0x7F survive the round-trip.
                byte[] segBytes = Encoding.Latin1.GetBytes(segment + Terminator);
                // Only the first command whose pattern matches decodes a segment, so the order of
                // Commands decides which match wins when patterns overlap.
                foreach (CommandDefinition cmd in Commands.Values)
                {
                    if (cmd.Response.CanParse(segBytes))
                    {
                        var parsed = ParseResponse(cmd.Name, segBytes);
                        foreach (var kvp in parsed)
                        {
                            // Null values are skipped so that a field that failed to parse does
                            // not clear a known value.
                            if (kvp.Value != null)
                            {
                                // When several segments report the same key, the last one wins,
                                // and the callback runs once per call.
                                results[kvp.Key] = kvp.Value;
                            }
                        }
                        break;
                    }
                }
            }

            if (results.Count > 0)
            {
                updateCallback(results);
            }
        }

        private void ResolveParameterMaps(List<ParameterDefinition> parameters)
        {
            foreach (ParameterDefinition param in parameters)
            {
                if (!string.IsNullOrEmpty(param.MapRef) && GlobalValueMaps.TryGetValue(param.MapRef, out Dictionary<string, string>? vm))
                {
                    param.ValueMap = new Dictionary<string, string>(vm);
                }
            }
        }

        /// <summary>
        /// Returns the available VFO matching the given code, or null if none matches.
        /// </summary>
        private string? NormalizeVfoCode(string code)
        {
            return AvailableVfos.FirstOrDefault(vfo => string.Equals(vfo, code, StringComparison.OrdinalIgnoreCase));
        }

        private readonly Microsoft.Extensions.Logging.ILogger? _logger;

        public RadioHandbook()
        {
        }

        public RadioHandbook(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
        }

    }
}
