/*
 * Turns a radio handbook XML document into a RadioHandbook object and reports non-fatal problems
 * as ValidationIssue notices. A load first allocates the _parseNotices list and then runs
 * ParseRadioElement. ParseRadioElement calls one Parse step per top-level section in a fixed
 * order, and each step fills its part of the handbook. Helpers that find skippable problems append
 * to the shared _parseNotices list. The load hands that list back and clears the field in a
 * finally block. Helpers at the end turn missing or malformed attribute text into defaults or null
 * instead of throwing.
 */
using System.Xml.Linq;
using LORVOLIA.Core.Validation;
using Microsoft.Extensions.Logging;
using System.Globalization;
using LORVOLIA.Contracts.Handbook;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Parses XML handbooks into RadioHandbook objects.
/// </summary>
public partial class HandbookParser
{
    private readonly ILogger<HandbookParser>? _logger;
    
    /// <summary>
    /// Parse-time notices collected during the current XML load and handed back
    /// through the LoadFromFile/LoadFromXml out-param. Null outside a load.
    /// </summary>
    private List<ValidationIssue>? _parseNotices;

    /// <summary>
    /// The logger is optional; every log call in this class uses ?. so a parser built without one
    /// still parses, only silently.
    /// </summary>
    public HandbookParser(ILogger<HandbookParser>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Load a handbook from an XML file.
    /// </summary>
    /// <param name="filePath">Path to the XML handbook file.</param>
    /// <param name="parseNotices">
    /// Non-fatal parse-time notices for this file (e.g. ignored duplicate definitions)
    /// that the loader should surface. Empty when the file parsed cleanly, and empty
    /// (with a null handbook) when the file could not be read or parsed at all. A new
    /// list is allocated for every load, so repeated reloads cannot accumulate stale
    /// notices from a previous file.
    /// </param>
    public RadioHandbook? LoadFromFile(string filePath, out IReadOnlyList<ValidationIssue> parseNotices)
    {
        // Fresh list per load: LoadFromFile/LoadFromXml are called repeatedly (once per
        // discovered file during discovery, again on registry reload), so accumulating
        // onto a shared or previous list would leak notices across files.
        _parseNotices = new List<ValidationIssue>();
        try
        {
            _logger?.LogDebug("Parsing handbook from {FilePath}", filePath);
            // XDocument.Load throws on a missing file or malformed XML; the catch below turns that
            // into a null handbook.
            var doc = XDocument.Load(filePath);
            var handbook = ParseRadioElement(doc);
            // Initialize runs only once all sections are parsed. It is skipped when
            // ParseRadioElement returned null for a wrong root element.
            handbook?.Initialize();
            // Hands out the same list the Parse helpers appended to during this load. It is empty
            // when nothing was skipped or malformed.
            parseNotices = _parseNotices;
            return handbook;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to parse handbook from {FilePath}", filePath);
            // On an exception the caller gets whatever notices were collected before the failure.
            // That list is empty when the load or XML parse itself threw, but may hold entries
            // when a later section step threw.
            parseNotices = _parseNotices;
            return null;
        }
        finally
        {
            // Resetting to null makes the helpers' _parseNotices?.Add calls no-ops outside a load,
            // so nothing is collected between loads.
            _parseNotices = null;
        }
    }

    /// <summary>
    /// Convenience overload for callers that only want the handbook; the notices are discarded.
    /// </summary>
    public RadioHandbook? LoadFromFile(string filePath)
    {
        return LoadFromFile(filePath, out _);
    }

    /// <summary>
    /// Parse a handbook from XML content.
    /// </summary>
    /// <param name="xmlContent">XML content to parse.</param>
    /// <param name="parseNotices">
    /// Non-fatal parse-time notices for this content (e.g. ignored duplicate definitions)
    /// that the loader should surface. Empty when the XML parsed cleanly, and empty (with
    /// a null handbook) when the XML could not be parsed at all. See
    /// <see cref="LoadFromFile(string, out IReadOnlyList{ValidationIssue})"/> for the
    /// per-load allocation guarantee.
    /// </param>
    public RadioHandbook? LoadFromXml(string xmlContent, out IReadOnlyList<ValidationIssue> parseNotices)
    {
        _parseNotices = new List<ValidationIssue>();
        try
        {
            // XDocument.Parse throws on malformed text, which ends in the catch with a null
            // handbook, exactly like a failed file load.
            var doc = XDocument.Parse(xmlContent);
            var handbook = ParseRadioElement(doc);
            handbook?.Initialize();
            parseNotices = _parseNotices;
            return handbook;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to parse handbook from XML content");
            parseNotices = _parseNotices;
            return null;
        }
        finally
        {
            _parseNotices = null;
        }
    }

    public RadioHandbook? LoadFromXml(string xmlContent)
    {
        return LoadFromXml(xmlContent, out _);
    }

    /// <summary>
    /// Validates the root, then fills a new handbook section by section. The call order carries
    /// dependencies between steps, so reordering can change results.
    /// </summary>
    private RadioHandbook? ParseRadioElement(XDocument doc)
    {
        var radio = doc.Root;
        // Only the local name is compared, so a namespaced <radio> root is accepted. A missing
        // root or any other name yields null without an exception or a notice.
        if (radio?.Name.LocalName != "radio")
        {
            _logger?.LogError("Invalid handbook XML: root element must be <radio>");
            return null;
        }

        var handbook = new RadioHandbook(_logger);

        // Metadata must run before ParseDefaults, because a non-empty <defaults>/<terminator>
        // overwrites the terminator set from <radio_info>.
        ParseRadioMetadata(radio, handbook);
        ParseDefaults(radio, handbook);
        ParseGlobalValueMaps(radio, handbook);
        ParseCommands(radio, handbook);
        // Must follow ParseCommands, since it walks the parsed commands, and ParseRadioMetadata,
        // which sets RatedPowerWatts.
        ApplyRatedPowerWattsToSpanFieldDefinitions(handbook);
        ParsePolling(radio, handbook);
        ParseInitCommands(radio, handbook);
        // Runs after metadata and defaults because the expect_echo fallback reads the final
        // Protocol and Terminator.
        ParseConnectionCheck(radio, handbook);
        ParsePushMessages(radio, handbook);
        ParseReadableCapabilities(radio, handbook);
        ParseVfoMap(radio, handbook);
        ParseSupportedModes(radio, handbook);
        ParseModeMap(radio, handbook);
        ParseModeSetMap(radio, handbook);

        _logger?.LogInformation(
            "Parsed handbook: {Manufacturer} {Model} {Version} with {CommandCount} commands and {MapCount} global maps",
            handbook.Manufacturer, handbook.Model, handbook.Version, handbook.Commands.Count,
            handbook.GlobalValueMaps.Count);

        return handbook;
    }
    
    /// <summary>
    /// Post-process the parsed handbook: propagate the rated transmit output
    /// power onto every response field and request parameter definition of
    /// each command and of each of its sequence steps. No-op when the
    /// XML did not declare a rated power.
    /// </summary>
    private static void ApplyRatedPowerWattsToSpanFieldDefinitions(RadioHandbook handbook)
    {
        // The pattern binds the non-null value to rated; when RatedPowerWatts is null no
        // definition is touched.
        if (handbook.RatedPowerWatts is not {} rated) return;

        foreach (var cmd in handbook.Commands.Values)
        {
            foreach (var field in cmd.Response.Fields)
                field.RatedPowerWatts = rated;

            foreach (var param in cmd.Request.Parameters)
                param.RatedPowerWatts = rated;

            foreach (var step in cmd.Sequence)
            {
                foreach (var field in step.Response.Fields)
                    field.RatedPowerWatts = rated;
                foreach (var param in step.Request.Parameters)
                    param.RatedPowerWatts = rated;
            }
        }
    }

    /// <summary>
    /// Copies &lt;radio_info&gt; children onto the handbook. A missing &lt;radio_info&gt; leaves
    /// every metadata property at its RadioHandbook default, including the terminator, rated power
    /// and frequency groups.
    /// </summary>
    private void ParseRadioMetadata(XElement radio, RadioHandbook handbook)
    {
        var radioInfo = radio.Element("radio_info");
        if (radioInfo == null)
            return;

        handbook.Manufacturer = radioInfo.Element("manufacturer")?.Value ?? string.Empty;
        handbook.Model = radioInfo.Element("model")?.Value ?? string.Empty;
        handbook.Version = radioInfo.Element("version")?.Value ?? string.Empty;
        handbook.InterfaceType = radioInfo.Element("interface_type")?.Value ?? string.Empty;
        handbook.Protocol = radioInfo.Element("protocol")?.Value ?? string.Empty;
        // An absent <terminator> element falls back to a line feed, while a present but empty one
        // keeps the empty string.
        handbook.Terminator = radioInfo.Element("terminator")?.Value ?? "\n";
        handbook.Status = radioInfo.Element("status")?.Value ?? string.Empty;
        
        // Missing or non-integer text gives a resolution of 1; for example "10" gives 10 and "ten"
        // gives 1.
        handbook.FrequencyResolution = ParseIntOrDefault(
            radioInfo.Element("frequency_resolution")?.Value, 1);
        _logger?.LogDebug("Frequency resolution: {Resolution} Hz",
            handbook.FrequencyResolution);
        // Rated transmit output power. Unset, zero or negative leaves it null.
        var ratedPowerText = radioInfo.Element("rated_power_watts")?.Value;
        var ratedPowerWatts = ParseIntOrDefault(ratedPowerText, 0);
        // Example: "100" yields 100, while "0", "-5", "abc" or a missing element all parse to 0 or
        // below and store null, which also disables the rated-power step.
        handbook.RatedPowerWatts = ratedPowerWatts > 0 ? ratedPowerWatts : null;
        // Surrounding whitespace is trimmed, and a blank value is stored as null rather than an
        // empty string.
        var signalVfo = radioInfo.Element("signal_vfo")?.Value?.Trim();
        handbook.SignalVfo = string.IsNullOrEmpty(signalVfo) ? null : signalVfo;
        if (handbook.RatedPowerWatts is { } rated)
            _logger?.LogDebug("Rated transmit power: {Rated} W", rated);

        // ParseBoolOrDefault accepts only text that bool.TryParse understands, such as "true" or
        // "False". A value like "1" or "yes" falls back to false here.
        handbook.IsPushBased = ParseBoolOrDefault(
            radioInfo.Element("is_push_based")?.Value, false);
        if (handbook.IsPushBased)
            _logger?.LogDebug("Radio is push-based (broadcasts state changes)");

        handbook.SharedVfoMode = ParseBoolOrDefault(
            radioInfo.Element("shared_vfo_mode")?.Value, false);
        handbook.SelectedVfoFollowsTx = ParseBoolOrDefault(
            radioInfo.Element("selected_vfo_follows_tx")?.Value, false);
        handbook.SchemaVersion = ParseIntOrDefault(radioInfo.Element("schema_version")?.Value, 1);

        var cwKeyingElement = radioInfo.Element("cw_keying");
        var cwKeyingMode = cwKeyingElement?.Attribute("mode")?.Value;
        // Only the mode attribute of <cw_keying> is read. A known value is stored. An unknown one
        // is only logged, and a blank or missing one does nothing, so in both cases CwKeyingMode
        // keeps its existing value.
        if (!string.IsNullOrWhiteSpace(cwKeyingMode))
        {
            if (cwKeyingMode is "native" or "key_cw_string" or "key_cw_string_with_ptt")
            {
                handbook.CwKeyingMode = cwKeyingMode;
            }
            else
            {
                _logger?.LogWarning(
                    "Unknown cw_keying mode '{Mode}' for {Manufacturer} {Model}; defaulting to native",
                    cwKeyingMode,
                    handbook.Manufacturer,
                    handbook.Model);
            }
        }

        // An absent element means "ascii"; the text is stored as written, without validation.
        handbook.CommandEncoding = radioInfo.Element("command_encoding")?.Value ?? "ascii";
        _logger?.LogDebug("Command encoding: {Encoding}", handbook.CommandEncoding);

        // Frequency-group allowlist. Presence of the <frequency_groups> block enables
        // each optional group unless its attribute is explicitly set to false.
        var freqGroupsElement = radioInfo.Element("frequency_groups");
        if (freqGroupsElement != null)
        {
            // The set compares case-insensitively. Example: <frequency_groups
            // split_vfo_offset="false"/> yields transverter, shifted_band_span and tuning_step. An
            // unparsable attribute counts as true. Without the block, FrequencyGroups is not
            // assigned here.
            handbook.FrequencyGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ParseBoolOrDefault(freqGroupsElement.Attribute("split_vfo_offset")?.Value, true))
                handbook.FrequencyGroups.Add("split_vfo_offset");
            if (ParseBoolOrDefault(freqGroupsElement.Attribute("shifted_band_span")?.Value, true))
                handbook.FrequencyGroups.Add("shifted_band_span");
            if (ParseBoolOrDefault(freqGroupsElement.Attribute("transverter")?.Value, true))
                handbook.FrequencyGroups.Add("transverter");
            if (ParseBoolOrDefault(freqGroupsElement.Attribute("tuning_step")?.Value, true))
                handbook.FrequencyGroups.Add("tuning_step");
            _logger?.LogDebug("Frequency groups: {Groups}",
                string.Join(", ", handbook.FrequencyGroups));
        }
    }

    /// <summary>
    /// Builds ConnectionDefaults only when &lt;defaults&gt; exists. Otherwise ConnectionDefaults
    /// keeps its handbook default, not the fallbacks below.
    /// </summary>
    private void ParseDefaults(XElement radio, RadioHandbook handbook)
    {
        var defaults = radio.Element("defaults");
        if (defaults == null)
            return;

        // Each missing or non-numeric value falls back independently, for example 9600 baud, 8
        // data bits, 1 stop bit and parity "none". An invalid civ_address becomes null with a
        // logged warning.
        handbook.ConnectionDefaults = new ConnectionDefaults
        {
            BaudRate = ParseIntOrDefault(defaults.Element("baud_rate")?.Value, 9600),
            DataBits = ParseIntOrDefault(defaults.Element("data_bits")?.Value, 8),
            StopBits = ParseIntOrDefault(defaults.Element("stop_bits")?.Value, 1),
            Parity = defaults.Element("parity")?.Value ?? "none",
            CivAddress = ParseHexByteAsString(defaults.Element("civ_address")?.Value, handbook),
            RtsEnable = ParseBoolOrDefault(defaults.Element("rts_enable")?.Value, false),
            DtrEnable = ParseBoolOrDefault(defaults.Element("dtr_enable")?.Value, false)
        };

        // A non-empty terminator here replaces the one from <radio_info>; an empty element is
        // ignored.
        var terminator = defaults.Element("terminator")?.Value;
        if (!string.IsNullOrEmpty(terminator))
            handbook.Terminator = terminator;
    }

    /// <summary>
    /// Parse a defaults-block hex byte element into its canonical "0xNN" form.
    /// An invalid value logs a warning and yields null instead of an uncaught
    /// format exception during setup.
    /// </summary>
    private string? ParseHexByteAsString(string? text, RadioHandbook handbook)
    {
        var normalized = text?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return null;

        // The prefix check is case-insensitive, so "0X5e" and "0x5e" both reduce to "5e".
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[2..];

        // Example: " 0x5e " trims to "0x5e", loses the prefix to "5e", parses to 94 and is
        // returned as "0x5E". Text like "1FF" overflows a byte, and a bare "0x" leaves nothing to
        // parse, so both fall through to the warning.
        if (byte.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return $"0x{value:X2}";

        // The warning names the model, or FilePath when Model is empty. Because ParseDefaults runs
        // after metadata, Model is already populated if <radio_info> gave one.
        _logger?.LogWarning("HandbookParser: Invalid hex byte in {Handbook}: '{Value}'",
            string.IsNullOrEmpty(handbook.Model) ? handbook.FilePath : handbook.Model, normalized);
        return null;
    }

    /// <summary>
    /// Reads named raw-to-code lookup tables from &lt;value_maps&gt;. A later map with the same
    /// name replaces an earlier one.
    /// </summary>
    private void ParseGlobalValueMaps(XElement radio, RadioHandbook handbook)
    {
        var mapsContainer = radio.Element("value_maps");
        if (mapsContainer == null)
            return;

        foreach (var mapElement in mapsContainer.Elements("map"))
        {
            var mapName = mapElement.Attribute("name")?.Value;
            // A nameless map cannot be referenced, so it is skipped with both a warning notice and
            // a log entry.
            if (string.IsNullOrEmpty(mapName))
            {
                _parseNotices?.Add(new ValidationIssue(
                    ValidationSeverity.Warning, "value_maps",
                    "<map> element missing name attribute",
                    "Add a name attribute to each <map> element so it can be referenced"));
                _logger?.LogWarning("Value map without name attribute");
                continue;
            }

            var valueMap = new Dictionary<string, string>();
            foreach (var mapEntry in mapElement.Elements("value"))
            {
                var raw = mapEntry.Attribute("raw")?.Value;
                var display = mapEntry.Attribute("code")?.Value;
                // raw must be non-empty, while code only needs to be present, so code="" maps a
                // raw value to an empty string. A repeated raw value keeps the last entry.
                if (!string.IsNullOrEmpty(raw) && display != null)
                {
                    valueMap[raw] = display;
                }
            }

            // A map with no usable entries is never stored, so a map_ref to it will not find it in
            // GlobalValueMaps.
            if (valueMap.Count > 0)
            {
                handbook.GlobalValueMaps[mapName] = valueMap;
                _logger?.LogDebug("Loaded global value map \"{MapName}\" with {Count} entries",
                    mapName, valueMap.Count);
            }
        }
    }

    private void ParseCommands(XElement radio, RadioHandbook handbook)
    {
        var commands = radio.Element("commands");
        if (commands == null)
            return;

        // Commands without a name attribute come back null from ParseCommand and are dropped
        // without a notice. A repeated name replaces the earlier definition.
        foreach (var cmdElement in commands.Elements("command"))
        {
            var command = ParseCommand(cmdElement);
            if (command != null)
            {
                handbook.Commands[command.Name] = command;
                _logger?.LogTrace("Parsed command {CommandName}", command.Name);
            }
        }
    }

    /// <summary>
    /// Builds one command by parsing its request, then its rest response, then the command-level
    /// expects_response override, then any sequence steps. Returns null only when the name
    /// attribute is missing or empty.
    /// </summary>
    private CommandDefinition? ParseCommand(XElement element)
    {
        var name = element.Attribute("name")?.Value;
        if (string.IsNullOrEmpty(name))
            return null;

        // Missing description, vfo_scope or signal_vfo become empty strings, not null.
        var command = new CommandDefinition
        {
            Name = name,
            Description = element.Element("description")?.Value ?? string.Empty,
            VfoScope = element.Attribute("vfo_scope")?.Value ?? string.Empty,
            SignalVfo = element.Attribute("signal_vfo")?.Value ?? string.Empty
        };

        ParseRequest(element, command);
        // ParseRest replaces Response wholesale when <rest> exists, so it must run before the
        // override below or the override would be lost.
        ParseRest(element, command);

        // A command-level expects_response element overrides the response setting.
        var expectsResponseAttr = element.Element("expects_response")?.Value;
        // An element that is present but holds unparsable text still counts and sets
        // ExpectsResponse to true, because true is the fallback.
        if (expectsResponseAttr != null)
        {
            // Null Response becomes a valid empty definition, never a throw.
            command.Response ??= new ResponseDefinition();
            command.Response.ExpectsResponse = ParseBoolOrDefault(expectsResponseAttr, true);
        }

        // Sequence steps are parsed last and are independent of the command's own request and
        // response.
        ParseSequence(element, command);

        return command;
    }

    /// <summary>
    /// Replaces the command's request only when a &lt;request&gt; element exists, then appends
    /// parameters from three places.
    /// </summary>
    private void ParseRequest(XElement element, CommandDefinition command)
    {
        var request = element.Element("request");
        if (request == null)
            return;

        // A <frame> child wins over a frame attribute; with neither, the template is an empty
        // string.
        command.Request = new RequestDefinition
        {
            FrameTemplate = request.Element("frame")?.Value ?? request.Attribute("frame")?.Value ?? string.Empty
        };
        
        var paramsElement = request.Element("parameters");
        if (paramsElement != null)
        {
            foreach (var param in paramsElement.Elements("parameter"))
                ParseParameter(command, param);
        }

        foreach (var field in request.Elements("field"))
            ParseParameter(command, field);

        foreach (var param in request.Elements("parameter"))
            ParseParameter(command, param);
    }

    /// <summary>
    /// Appends to command.Request.Parameters, so it relies on ParseRequest having just assigned a
    /// fresh RequestDefinition.
    /// </summary>
    private void ParseParameter(CommandDefinition command, XElement paramElement)
    {
        // Missing or non-integer numbers use neutral values: divisor and multiplier 1, offset 0.
        // Absent or non-integer min and max stay null, meaning no bound.
        command.Request.Parameters.Add(new ParameterDefinition
        {
            Name = paramElement.Attribute("name")?.Value ?? string.Empty,
            Type = paramElement.Attribute("type")?.Value ?? string.Empty,
            Format = paramElement.Attribute("format")?.Value ?? string.Empty,
            Divisor = ParseIntOrDefault(paramElement.Attribute("divisor")?.Value, 1),
            Multiplier = ParseIntOrDefault(paramElement.Attribute("multiplier")?.Value, 1),
            Offset = ParseIntOrDefault(paramElement.Attribute("offset")?.Value, 0),
            Unit = paramElement.Attribute("unit")?.Value ?? "raw",
            MinValue = ParseIntOrNull(paramElement.Attribute("min")?.Value),
            MaxValue = ParseIntOrNull(paramElement.Attribute("max")?.Value),
            MapRef = paramElement.Attribute("map_ref")?.Value
        });
    }

    /// <summary>
    /// Builds the command's response definition from &lt;rest&gt;. Elements are generally preferred
    /// over the equivalent attributes.
    /// </summary>
    private void ParseRest(XElement element, CommandDefinition command)
    {
        var restElement = element.Element("rest");
        if (restElement == null)
            return;

        // A <pattern> element takes precedence over a pattern attribute.
        var pattern = restElement.Element("pattern")?.Value 
                      ?? restElement.Attribute("pattern")?.Value;

        // wait_response wins over expects_response when both elements exist.
        var expectsResponseAttr = restElement.Element("wait_response")?.Value
                                  ?? restElement.Element("expects_response")?.Value;

        // A <length> element takes precedence over an expected_length attribute.
        var lengthAttr = restElement.Element("length")?.Value
                         ?? restElement.Attribute("expected_length")?.Value;

        var expectEcho = ParseBoolOrDefault(
            restElement.Element("expect_echo")?.Value,
            false);

        // An explicit flag decides, and unparsable text counts as true. Without a flag a response
        // is expected when a pattern, an echo or a positive length is given. Example: only
        // <length>6</length> gives true, while an empty <rest/> gives false.
        var expectsResponse = expectsResponseAttr != null 
            ? ParseBoolOrDefault(expectsResponseAttr, true)
            : !string.IsNullOrEmpty(pattern) || expectEcho || ParseIntOrDefault(lengthAttr, 0) > 0;

        // A non-integer or missing length becomes 0, which matches the zero used in the inference
        // above.
        command.Response = new ResponseDefinition
        {
            Pattern = pattern ?? string.Empty,
            SuccessIndicator = restElement.Element("success")?.Value ?? string.Empty,
            ExpectEcho = expectEcho,
            ExpectsResponse = expectsResponse,
            ExpectedLength = ParseIntOrDefault(lengthAttr, 0)
        };

        // Fields are appended in three passes: the <fields> container, then direct <field>
        // children, then a typed <spans_map>. Fields without a name are dropped.
        var fieldsElement = restElement.Element("fields");
        if (fieldsElement != null)
        {
            foreach (var field in fieldsElement.Elements("field"))
            {
                var fieldDef = ParseFieldDefinition(field);
                if (fieldDef != null)
                    command.Response.Fields.Add(fieldDef);
            }
        }

        foreach (var field in restElement.Elements("field"))
        {
            var fieldDef = ParseFieldDefinition(field);
            if (fieldDef != null)
                command.Response.Fields.Add(fieldDef);
        }

        // Only the first <spans_map> child is read.
        var spansMapRest = restElement.Element("spans_map");
        if (spansMapRest != null)
            ParseTypedFieldElement(spansMapRest, command.Response);
    }

    /// <summary>
    /// Parse a typed response element into field definitions appended to the
    /// response. Elements without a type, or with an unknown type, are ignored.
    /// </summary>
    private void ParseTypedFieldElement(XElement element, ResponseDefinition response)
    {
        var type = element.Attribute("type")?.Value;
        if (string.IsNullOrEmpty(type))
            return;

        // The type is upper-cased before matching, so "bcd_freq" and "BCD_FREQ" select the same
        // case. An unmatched type adds nothing.
        switch (type.ToUpperInvariant())
        {
            // Start uses ParseStartIndex, defaulting to 0, and length defaults to 5. Only
            // endian="big" (any case) selects big-endian; anything else, including absence, is
            // little-endian.
            case "BCD_FREQ":
                response.Fields.Add(new ResponseFieldDefinition
                {
                    Name = element.Attribute("name")?.Value ?? "Frequency",
                    Type = "BcdFrequency",
                    StartIndex = ParseStartIndex(element.Attribute("start")?.Value),
                    Length = ParseIntOrDefault(element.Attribute("length")?.Value, 5),
                    Format = element.Attribute("endian")?.Value?.ToLowerInvariant() == "big" 
                        ? "BigEndianBcd" 
                        : "LittleEndianBcd"
                });
                return;

            // Unlike BCD_FREQ, start is a plain integer defaulting to 2, length defaults to 9, and
            // the format is always ascii.
            case "BCD_CHAR":
                response.Fields.Add(new ResponseFieldDefinition
                {
                    Name = element.Attribute("name")?.Value ?? "Frequency",
                    Type = "BcdFrequency",
                    StartIndex = ParseIntOrDefault(element.Attribute("start")?.Value, 2),
                    Length = ParseIntOrDefault(element.Attribute("length")?.Value, 9),
                    Format = "ascii"
                });
                return;

            // Defaults are name "mode", start 5 and length 1. Entries from <value> children
            // populate the field's own ValueMap rather than a global map.
            case "MAP_LOOKUP":
            case "LittleEndian":
                var mapField = new ResponseFieldDefinition
                {
                    Name = element.Attribute("name")?.Value ?? "mode",
                    Type = "MapLookup",
                    StartIndex = ParseIntOrDefault(element.Attribute("start")?.Value, 5),
                    Length = ParseIntOrDefault(element.Attribute("length")?.Value, 1),
                    Format = "LittleEndian"
                };
                
                foreach (var mapEntry in element.Elements("value"))
                {
                    var match = mapEntry.Attribute("code")?.Value;
                    var result = mapEntry.Attribute("mode")?.Value 
                                 ?? mapEntry.Attribute("display")?.Value;
                    // Each entry maps the code attribute to the mode attribute, or to display when
                    // mode is absent. Entries missing either side are skipped, and a repeated code
                    // keeps the last result.
                    if (!string.IsNullOrEmpty(match) && !string.IsNullOrEmpty(result))
                    {
                        mapField.ValueMap[match] = result;
                    }
                }
                
                response.Fields.Add(mapField);
                return;

            // Delegates to ParseFieldDefinition for each nested <field>, so these fields get the
            // full attribute set.
            case "CUSTOM":
                foreach (var field in element.Elements("field"))
                {
                    var fieldDef = ParseFieldDefinition(field);
                    if (fieldDef != null)
                        response.Fields.Add(fieldDef);
                }
                return;
        }
    }

    /// <summary>
    /// Parse one response field element from its attributes; null when it has no name. A
    /// malformed swr_scale or dbm_scale is reported as a parse notice and left unset.
    /// </summary>
    private ResponseFieldDefinition? ParseFieldDefinition(XElement element)
    {
        var name = element.Attribute("name")?.Value;
        if (string.IsNullOrEmpty(name))
            return null;

        // Missing numbers fall back to neutral values: length 1, multiplier 1, offset 0, mask 0.
        // Divisor and full_scale stay null when absent, and unit defaults to "raw".
        var field = new ResponseFieldDefinition
        {
            Name = name,
            Type = element.Attribute("type")?.Value ?? string.Empty,
            StartIndex = ParseStartIndex(element.Attribute("start")?.Value),
            Length = ParseIntOrDefault(element.Attribute("length")?.Value, 1),
            Format = element.Attribute("format")?.Value ?? string.Empty,
            MapRef = element.Attribute("map_ref")?.Value,
            Mask = ParseByte(element.Attribute("mask")?.Value) ?? 0,
            Masks = ParseHexByteArray(element.Attribute("masks")?.Value),
            Invert = ParseBoolOrDefault(element.Attribute("invert")?.Value, false),
            Multiplier = ParseIntOrDefault(element.Attribute("multiplier")?.Value, 1),
            Offset = ParseIntOrDefault(element.Attribute("offset")?.Value, 0),
            Divisor = ParseDoubleOrNull(element.Attribute("divisor")?.Value),
            FullScale = ParseDoubleOrNull(element.Attribute("full_scale")?.Value),
            Unit = element.Attribute("unit")?.Value ?? "raw",
            SwrScale = SwrScale.TryParse(element.Attribute("swr_scale")?.Value, out var swrError),
            DbmScale = DbmScale.TryParse(element.Attribute("dbm_scale")?.Value ?? string.Empty, out var dbmError)
        };

        // Each scale parser reports error text through its out value. Every non-empty error
        // becomes a Warning notice keyed by the field name, and the field itself is still
        // returned.
        foreach (var error in new[] { swrError, dbmError }.Where(e => e.Length > 0))
        {
            _parseNotices?.Add(new ValidationIssue(
                ValidationSeverity.Warning, $"fields/{name}", error,
                $"Fix the scale of field {name}; it is ignored until then."));
        }

        return field;
    }

    /// <summary>
    /// Appends one SequenceStep per &lt;step&gt; in document order. Each step carries its own
    /// request, response and post-step delay.
    /// </summary>
    private void ParseSequence(XElement element, CommandDefinition command)
    {
        var sequence = element.Element("sequence");
        if (sequence == null)
            return;

        foreach (var step in sequence.Elements("step"))
        {
            // A missing or non-integer delay_ms gives no delay after the step; a missing name or
            // condition becomes an empty string.
            var seqStep = new SequenceStep
            {
                Name = step.Attribute("name")?.Value ?? string.Empty,
                Condition = step.Attribute("condition")?.Value ?? string.Empty,
                DelayAfterMs = ParseIntOrDefault(step.Attribute("delay_ms")?.Value, 0)
            };

            // A step may nest its frame and parameters in <request> or put them directly on
            // <step>. If <request> has no <frame>, the step's own <frame> is used instead.
            var stepCmdElement = step.Element("request") ?? step;
            var frameTemplate = stepCmdElement.Element("frame")?.Value 
                                ?? step.Element("frame")?.Value;
                                
            // Without a non-empty frame the step gets no new RequestDefinition and its parameters
            // are not read.
            if (!string.IsNullOrEmpty(frameTemplate))
            {
                seqStep.Request = new RequestDefinition { FrameTemplate = frameTemplate };
                
                // Parameters come only from the <parameters> container of the request element
                // chosen above.
                var stepParamsElement = stepCmdElement.Element("parameters");
                if (stepParamsElement != null)
                {
                    foreach (var param in stepParamsElement.Elements("parameter"))
                    {
                        seqStep.Request.Parameters.Add(new ParameterDefinition
                {
                    Name = param.Attribute("name")?.Value ?? string.Empty,
                    Type = param.Attribute("type")?.Value ?? string.Empty,
                    Format = param.Attribute("format")?.Value ?? string.Empty,
                    Divisor = ParseIntOrDefault(param.Attribute("divisor")?.Value, 1),
                    Multiplier = ParseIntOrDefault(param.Attribute("multiplier")?.Value, 1),
                    Offset = ParseIntOrDefault(param.Attribute("offset")?.Value, 0),
                    Unit = param.Attribute("unit")?.Value ?? "raw",
                    MinValue = ParseIntOrNull(param.Attribute("min")?.Value),
                    MaxValue = ParseIntOrNull(param.Attribute("max")?.Value)
                        });
                    }
                }
            }

            // Step responses read only <fields>/<field> children; direct fields and typed
            // spans_map are not handled here.
            var rest = step.Element("rest");
            if (rest != null)
            {
                // Unlike command-level <rest>, a step without wait_response expects a response by
                // default, even when no pattern or length is given.
                seqStep.Response = new ResponseDefinition
                {
                    Pattern = rest.Element("pattern")?.Value ?? string.Empty,
                    SuccessIndicator = rest.Element("success")?.Value ?? string.Empty,
                    ExpectEcho = ParseBoolOrDefault(rest.Element("expect_echo")?.Value, false),
                    ExpectsResponse = ParseBoolOrDefault(rest.Element("wait_response")?.Value, true),
                    ExpectedLength = ParseIntOrDefault(rest.Element("length")?.Value, 0)
                };

                var fieldsElement = rest.Element("fields");
                if (fieldsElement != null)
                {
                    foreach (var field in fieldsElement.Elements("field"))
                    {
                        var fieldDef = ParseFieldDefinition(field);
                        if (fieldDef != null)
                            seqStep.Response.Fields.Add(fieldDef);
                    }
                }
            }
            else
            {
                // A step without <rest> is marked as sending only, so nothing waits for a reply
                // after it.
                seqStep.Response = new ResponseDefinition { ExpectsResponse = false };
            }

            command.Sequence.Add(seqStep);
        }
    }

    /// <summary>
    /// Builds push message definitions keyed by upper-cased command prefix. A repeated command
    /// replaces the earlier definition.
    /// </summary>
    private void ParsePushMessages(XElement radio, RadioHandbook handbook)
    {
        var pushMessages = radio.Element("push_messages");
        if (pushMessages == null)
            return;

        foreach (var msg in pushMessages.Elements("message"))
        {
            var command = msg.Attribute("command")?.Value;
            // A message without a command cannot be keyed, so it is skipped with a warning notice.
            if (string.IsNullOrEmpty(command))
            {
                _parseNotices?.Add(new ValidationIssue(
                    ValidationSeverity.Warning, "push_messages",
                    "Missing required attribute: command",
                    "Add a command attribute (the OM command prefix) to each <message> element"));
                _logger?.LogWarning("push_messages: Missing required attribute 'command'");
                continue;
            }

            // Upper-casing makes "fa" and "FA" the same key. Missing or non-integer arg indexes
            // stay null.
            var pushMsg = new PushMessageDefinition
            {
                Command = command.ToUpperInvariant(),
                TrxArgIndex = ParseIntOrNull(msg.Attribute("trx_arg_index")?.Value),
                VfoArgIndex = ParseIntOrNull(msg.Attribute("vfo_arg_index")?.Value)
            };

            foreach (var field in msg.Elements("field"))
            {
                // Defaults when attributes are missing: arg_index 0, format "ascii", type
                // "MapLookup", multiplier 1, offset 0.
                var argIndex = ParseIntOrDefault(field.Attribute("arg_index")?.Value, 0);
                var format = field.Attribute("format")?.Value ?? "ascii";
                var type = field.Attribute("type")?.Value ?? "MapLookup";
                var stateKey = field.Attribute("state_key")?.Value;
                var mapRef = field.Attribute("map_ref")?.Value;
                var multiplier = ParseIntOrDefault(field.Attribute("multiplier")?.Value, 1);
                var offset = ParseIntOrDefault(field.Attribute("offset")?.Value, 0);

                // A field without state_key is skipped on its own; the message keeps its other
                // fields and is still stored.
                if (string.IsNullOrEmpty(stateKey))
                {
                    _parseNotices?.Add(new ValidationIssue(
                        ValidationSeverity.Warning, $"push_messages/{command}",
                        "field missing required 'state_key' attribute; skipped",
                        $"Add a state_key attribute to the field element for push message {command}."));
                    _logger?.LogWarning("push_messages: Field missing required 'state_key' attribute for {Command}", command);
                    continue;
                }

                pushMsg.Fields.Add(new PushFieldDefinition
                {
                    StateKey = stateKey,
                    ArgIndex = argIndex,
                    Format = format,
                    Type = type,
                    MapRef = mapRef,
                    Multiplier = multiplier,
                    Offset = offset
                });
            }

            // Stored even when every field was skipped, in which case the message has zero fields.
            handbook.PushMessages[pushMsg.Command] = pushMsg;
            _logger?.LogDebug("Parsed push message: {Command} with {FieldCount} fields",
                pushMsg.Command, pushMsg.Fields.Count);
        }

        // The count is the size of the dictionary, so duplicate commands are counted once.
        _logger?.LogInformation("Parsed {Count} push messages", handbook.PushMessages.Count);
    }

    /// <summary>
    /// Replaces the handbook's VFO map and list with the &lt;vfo&gt; entries, each keyed by
    /// upper-cased name and mapped to its code attribute.
    /// </summary>
    private void ParseVfoMap(XElement radio, RadioHandbook handbook)
    {
        var vfosElement = radio.Element("vfos");
        if (vfosElement == null)
            return;

        var vfoElements = vfosElement.Elements("vfo").ToList();
        // A missing or empty <vfos> block leaves the existing VfoMap and AvailableVfos untouched.
        if (vfoElements.Count == 0)
            return;

        // Handbook defines available VFOs - replace defaults
        handbook.VfoMap.Clear();
        // From here on the defaults are already cleared, so if every <vfo> is skipped, both the
        // map and the list end up empty.
        var vfos = new List<string>();

        // Both attributes are trimmed first, so a whitespace-only value counts as missing and the
        // entry is skipped with an Error-severity notice.
        foreach (var vfo in vfoElements)
        {
            var name = vfo.Attribute("name")?.Value?.Trim();
            var setCommand = vfo.Attribute("code")?.Value?.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                _parseNotices?.Add(new ValidationIssue(
                    ValidationSeverity.Error, "vfos",
                    "VFO element missing required attribute; VFO skipped",
                    "Add a name attribute to every <vfo> element"));
                _logger?.LogWarning("VFO element missing required 'name' attribute");
                continue;
            }
            if (string.IsNullOrWhiteSpace(setCommand))
            {
                _parseNotices?.Add(new ValidationIssue(
                    ValidationSeverity.Error, $"vfos/{name}",
                    "VFO element missing required attribute; VFO skipped",
                    $"Add a set_command attribute to the <vfo> element for VFO {name}."));
                _logger?.LogWarning("VFO {Name} missing required 'set_command' attribute", name);
                continue;
            }

            // Example: name=" a " code="FR0" stores VfoMap["A"] = "FR0". A repeated name
            // overwrites the map entry but appears twice in the list.
            name = name.ToUpperInvariant();
            handbook.VfoMap[name] = setCommand;
            vfos.Add(name);
        }

        // The list keeps document order, which the map does not guarantee.
        handbook.AvailableVfos = vfos;
    }

    /// <summary>
    /// Replaces SupportedModes only when at least one mode name survives cleanup.
    /// </summary>
    private void ParseSupportedModes(XElement radio, RadioHandbook handbook)
    {
        var supportedModes = radio.Element("supported_modes");
        if (supportedModes == null)
            return;

        // Uses the element's full text. Trimming after the split removes whitespace-only pieces;
        // for example "USB, LSB,,CW " gives USB, LSB and CW.
        var modes = supportedModes.Value.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(m => m.Trim())
            .Where(m => !string.IsNullOrEmpty(m))
            .ToList();

        if (modes.Count > 0)
        {
            handbook.SupportedModes = modes;
        }
    }

    /// <summary>
    /// Reads name-to-code pairs into ModeMap; pairs missing either attribute are skipped.
    /// </summary>
    private void ParseModeMap(XElement radio, RadioHandbook handbook)
    {
        var modeMap = radio.Element("mode_map");
        if (modeMap == null)
            return;

        foreach (var mode in modeMap.Elements("mode"))
        {
            var name = mode.Attribute("name")?.Value;
            var code = mode.Attribute("code")?.Value;

            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(code))
            {
                // Names are stored as written, and a repeated name keeps the last code.
                handbook.ModeMap[name] = code;
            }
        }

        _logger?.LogDebug("Parsed {Count} mode mappings", handbook.ModeMap.Count);
    }

    /// <summary>
    /// Same rules as ParseModeMap but fills ModeSetMap, keeping the two tables independent.
    /// </summary>
    private void ParseModeSetMap(XElement radio, RadioHandbook handbook)
    {
        var modeSetMap = radio.Element("mode_set_map");
        if (modeSetMap == null)
            return;

        foreach (var mode in modeSetMap.Elements("mode"))
        {
            var name = mode.Attribute("name")?.Value;
            var code = mode.Attribute("code")?.Value;

            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(code))
            {
                handbook.ModeSetMap[name] = code;
            }
        }

        _logger?.LogDebug("Parsed {Count} mode set mappings (write commands)", handbook.ModeSetMap.Count);
    }

    /// <summary>
    /// Replaces Polling with a new configuration whenever &lt;polling&gt; exists, so tiers not
    /// listed keep PollConfiguration's own defaults.
    /// </summary>
    private void ParsePolling(XElement radio, RadioHandbook handbook)
    {
        var polling = radio.Element("polling");
        if (polling == null)
            return;

        // Absent or non-integer attributes stay null, which the debug log below shows as
        // "default".
        handbook.Polling = new PollConfiguration
        {
            CommandTimeoutMs = ParseIntOrNull(polling.Attribute("command_timeout_ms")?.Value),
            MaxConsecutiveFailures = ParseIntOrNull(polling.Attribute("max_failures")?.Value),
        };

        foreach (var tier in polling.Elements("tier"))
        {
            // Tier names are upper-cased, so "essential" matches ESSENTIAL. A missing name gives
            // null and lands in the default branch.
            var tierName = tier.Attribute("name")?.Value?.ToUpperInvariant();
            // A tier without a valid interval_ms polls every 100 ms.
            var intervalMs = ParseIntOrDefault(tier.Attribute("interval_ms")?.Value, 100);
            var items = tier.Elements("poll")
                .Select(ParsePollItem)
                .Where(p => p != null)
                .Cast<PollItem>()
                .ToList();

            // A repeated tier name overwrites the earlier tier's interval and items rather than
            // merging them.
            switch (tierName)
            {
                case "ESSENTIAL":
                    handbook.Polling.EssentialInterval = intervalMs;
                    handbook.Polling.EssentialPolls = items;
                    break;
                case "METERING":
                    handbook.Polling.MeteringInterval = intervalMs;
                    handbook.Polling.MeteringPolls = items;
                    break;
                case "EXTENDED":
                    handbook.Polling.ExtendedInterval = intervalMs;
                    handbook.Polling.ExtendedPolls = items;
                    break;
                // The warning logs the original attribute text, not the upper-cased copy.
                default:
                    _logger?.LogWarning("Unknown tier name '{TierName}' with {Count} polls - skipping",
                        tier.Attribute("name")?.Value, items.Count);
                    break;
            }
        }

        _logger?.LogDebug(
            "Parsed polling config: {EssentialCount} essential @ {EssentialInterval}ms, {ExtendedCount} extended @ {ExtendedInterval}ms, {MeteringCount} metering @ {MeteringInterval}ms",
            handbook.Polling.EssentialPolls.Count,
            handbook.Polling.EssentialInterval,
            handbook.Polling.ExtendedPolls.Count,
            handbook.Polling.ExtendedInterval,
            handbook.Polling.MeteringPolls.Count,
            handbook.Polling.MeteringInterval);

        if (handbook.Polling.CommandTimeoutMs != null || handbook.Polling.MaxConsecutiveFailures != null)
        {
            _logger?.LogDebug(
                "Polling config overrides: command_timeout_ms={CommandTimeout}, max_failures={MaxFailures}",
                handbook.Polling.CommandTimeoutMs?.ToString() ?? "default",
                handbook.Polling.MaxConsecutiveFailures?.ToString() ?? "default");
        }
    }

    /// <summary>
    /// Returns null for a &lt;poll&gt; without a command; the tier query filters those out before
    /// the Cast.
    /// </summary>
    private PollItem? ParsePollItem(XElement el)
    {
        var command = el.Attribute("command")?.Value;
        if (string.IsNullOrEmpty(command))
            return null;
            
        var item = new PollItem
        {
            Command = command,
            Condition = el.Attribute("condition")?.Value
        };
        
        var updatesStr = el.Attribute("updates")?.Value;
        if (!string.IsNullOrEmpty(updatesStr))
        {
            // Example: updates="freq, mode" gives ["freq", "mode"]. A missing or empty attribute
            // leaves Updates at its PollItem default.
            item.Updates = updatesStr.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                     .Select(s => s.Trim())
                                     .ToList();
        }
        
        return item;
    }

    /// <summary>
    /// Appends init commands in document order; nothing is deduplicated.
    /// </summary>
    private void ParseInitCommands(XElement radio, RadioHandbook handbook)
    {
        var initCommands = radio.Element("init_commands");
        if (initCommands == null)
            return;

        foreach (var cmd in initCommands.Elements("command"))
        {
            // The name attribute wins over a <name> element. Missing flags are false, and a
            // missing or non-integer delay_after_ms gives 50 ms.
            handbook.InitCommands.Add(new InitializationCommand
            {
                Name = cmd.Attribute("name")?.Value ?? cmd.Element("name")?.Value ?? string.Empty,
                Description = cmd.Element("description")?.Value ?? string.Empty,
                Frame = cmd.Element("frame")?.Value ?? string.Empty,
                ExpectResponse = ParseBoolOrDefault(cmd.Element("expects_response")?.Value, false),
                RequiresTelemetry = ParseBoolOrDefault(cmd.Element("requires_telemetry")?.Value, false),
                ReceiveSignal = ParseBoolOrDefault(cmd.Element("receive_signal")?.Value, false),
                DelayAfterMs = ParseIntOrDefault(cmd.Element("delay_after_ms")?.Value, 50)
            });
        }
    }

    /// <summary>
    /// Builds the connection probe only when &lt;connection_check&gt; exists.
    /// </summary>
    private void ParseConnectionCheck(XElement radio, RadioHandbook handbook)
    {
        var connCheck = radio.Element("connection_check");
        if (connCheck == null)
            return;

        // The echo fallback is true when the protocol is expert_text (any case) or the final
        // terminator is a carriage return, for example from <defaults>.
        var handbookUsesTextWrapper = string.Equals(handbook.Protocol, "expert_text", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(handbook.Terminator, "\r", StringComparison.OrdinalIgnoreCase);

        // Defaults are a 1000 timeout, 3 retries and an empty command and pattern. An explicit
        // expect_echo overrides the fallback computed above.
        handbook.ConnectionCheck = new ConnectionCheckConfig
        {
            Command = connCheck.Element("command")?.Value ?? string.Empty,
            ExpectedPattern = connCheck.Element("expected_pattern")?.Value ?? string.Empty,
            Timeout = ParseIntOrDefault(connCheck.Element("timeout")?.Value, 1000),
            Retries = ParseIntOrDefault(connCheck.Element("retries")?.Value, 3),
            ExpectEcho = ParseBoolOrDefault(connCheck.Element("expect_echo")?.Value, handbookUsesTextWrapper)
        };
    }

    /// <summary>
    /// Adds capability names whose readable attribute parses as true. A missing, unparsable or
    /// false value leaves the name out.
    /// </summary>
    private void ParseReadableCapabilities(XElement radio, RadioHandbook handbook)
    {
        var capabilities = radio.Element("readable_capabilities");
        if (capabilities == null)
            return;

        foreach (var capability in capabilities.Elements("capability"))
        {
            var name = capability.Attribute("name")?.Value;
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var readable = ParseBoolOrDefault(capability.Attribute("readable")?.Value, false);
            if (readable)
            {
                handbook.ReadableCapabilities.Add(name);
            }
        }
    }

    /// <summary>
    /// Uses int.TryParse with default styles, so surrounding whitespace and a sign are accepted.
    /// "12.5", "abc" and values outside the int range give null.
    /// </summary>
    private static int? ParseIntOrNull(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        if (!int.TryParse(text, out var val)) return null;
        return val;
    }

    /// <summary>
    /// Same parsing as ParseIntOrNull but returns the caller's fallback, so "abc" and a missing
    /// value are indistinguishable.
    /// </summary>
    private static int ParseIntOrDefault(string? text, int defaultValue)
    {
        if (string.IsNullOrEmpty(text))
            return defaultValue;
        if (!int.TryParse(text, out var value))
            return defaultValue;
        return value;
    }

    /// <summary>
    /// Nullable-double sibling of <see cref="ParseIntOrNull"/>: null for empty or
    /// non-numeric text, parsed with the invariant culture.
    /// </summary>
    private static double? ParseDoubleOrNull(string? text)
    {
        // The Float style permits a decimal point and exponent but no thousands separator, so
        // "1.5" gives 1.5 and "1,5" gives null.
        if (string.IsNullOrEmpty(text)) return null;
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return null;
        return val;
    }

    /// <summary>
    /// Accepts only what bool.TryParse accepts, "true" or "false" in any case. Text such as "1" or
    /// "yes" returns the fallback.
    /// </summary>
    private static bool ParseBoolOrDefault(string? text, bool defaultValue)
    {
        if (string.IsNullOrEmpty(text)) return defaultValue;
        if (!bool.TryParse(text, out var val)) return defaultValue;
        return val;
    }

    /// <summary>
    /// Blank or missing text yields an empty array rather than null.
    /// </summary>
    private static byte[] ParseHexByteArray(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<byte>();

        // Splits on whitespace. An unparsable token becomes 0 instead of being dropped, so
        // positions stay aligned; for example "0x10 FF zz" gives [16, 255, 0].
        return text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Select(s => ParseByte(s) ?? (byte)0)
            .ToArray();
    }

    /// <summary>
    /// Returns null for missing or non-hex text; callers substitute 0.
    /// </summary>
    private static byte? ParseByte(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        // Strips every leading '0', 'x' and 'X'. For example "0x0F" becomes "F", which parses to
        // 15.
        text = text.TrimStart('0', 'x', 'X');
        if (!byte.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out var value))
            return null;

        return value;
    }

    /// <summary>
    /// Returns 0 for missing or non-integer text. Text such as "3,4" fails the integer parse and
    /// also yields 0.
    /// </summary>
    private static int ParseStartIndex(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var parts = text.Split(',');
        // Any start whose first comma-separated part begins with "index:" returns the fixed value
        // 5, whatever follows.
        if (parts.Length > 0 && parts[0].StartsWith("index:"))
            return 5;

        // Plain integers pass through unchanged; for example "7" gives 7.
        if (!int.TryParse(text, out var value))
            return 0;

        return value;
    }
}
