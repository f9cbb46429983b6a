/*
 * Checks a radio handbook for internal consistency without hardware, in two passes that each build
 * and return a fresh list of findings. The pre-init pass adds any parse notices first. It then
 * checks VFO roles against the VFO map, and every map reference in response fields, request
 * parameters and push fields against the global value maps. The post-init pass checks polling
 * command names, rated power where the relative unit is used, VFO scope and signal VFO values,
 * frame-template placeholders against declared parameters, mode names against supported modes, and
 * field keys against the engine's known state keys. Private helpers append to the caller's list
 * instead of returning their own.
 */
using System.Text.RegularExpressions;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Radio;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Validation;

/// <summary>
/// Static verification of a generated <see cref="RadioHandbook"/>.
/// Checks internal consistency without hardware, before and after initialization.
/// </summary>
public static class HandbookValidator
{
    // Regex to find {Name} placeholders in frame templates
    private static readonly Regex PlaceholderRegex = new(@"\{([a-zA-Z0-9_]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Validates pre-init consistency of the normalized handbook.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> ValidatePreInit(RadioHandbook handbook, IEnumerable<ValidationIssue>? parseNotices = null)
    {
        // Findings accumulate in order, with parse notices first and then the four checks below in
        // sequence. Nothing is deduplicated, so a broken map reference seen in two commands yields
        // two entries.
        var issues = new List<ValidationIssue>();

        // Include any existing parse notices
        if (parseNotices is not null)
        {
            // Parse notices are copied as given, keeping their own severities, and a null sequence
            // adds nothing.
            issues.AddRange(parseNotices);
        }

        // 1. AvailableVfos resolution: every entry has a non-empty VfoMap mapping.
        if (handbook.AvailableVfos.Count == 0)
        {
            // An empty role list yields a single error and skips the per-entry loop, so no
            // index-based findings follow.
            issues.Add(new ValidationIssue(ValidationSeverity.Error, j.us(-1576698578), j.us(-1576794342), j.us(-1576794319)));
        }
        else
        {
            // Entries are walked by position so that a blank entry, which has no name to show, can
            // be reported by its index.
            for (var i = 0; i < handbook.AvailableVfos.Count; i++)
            {
                var role = handbook.AvailableVfos[i];
                // A blank or whitespace-only role is reported by index and never looked up in the
                // map.
                if (string.IsNullOrWhiteSpace(role))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        $"{j.us(-1576793870)}{i}{j.us(-1576693852)}",
                        j.us(-1576698176),
                        $"{j.us(-1576793875)}{i}{j.us(-1576793959)}"));
                }
                else if (!handbook.VfoMap.TryGetValue(role, out var protocolLetter) || string.IsNullOrWhiteSpace(protocolLetter))
                {
                    // A role fails when it is absent from the map or maps to a blank letter, and
                    // both cases give the same finding naming the role.
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        $"{j.us(-1576698272)}{role}",
                        j.us(-1576793921),
                        $"{j.us(-1576794027)}{role}{j.us(-1576794023)}"));
                }
            }
        }

        // 2. Response field map references resolve.
        foreach (var command in handbook.Commands.Values)
        {
            // The command's own response fields and each sequence step's fields get the same
            // check, and the location text names the step, so findings for steps can be told apart
            // from the command's own.
            CheckResponseFieldMapReferences(command.Response.Fields, $"{j.us(-1576794107)}{command.Name}{j.us(-1576794059)}", handbook, issues);
            foreach (var step in command.Sequence)
            {
                CheckResponseFieldMapReferences(step.Response.Fields, $"{j.us(-1576794107)}{command.Name}{j.us(-1576794075)}{step.Name}{j.us(-1576794059)}", handbook, issues);
            }
        }

        // 3. Map-format parameters name an existing global value map.
        foreach (var command in handbook.Commands.Values)
        {
            // Only request parameters are checked here, since response fields were covered by the
            // previous loop.
            foreach (var param in command.Request.Parameters)
            {
                // The format compare ignores case, so any casing of the fixed format name triggers
                // the map check.
                if (param.Format.Equals(j.us(-1576700050), StringComparison.OrdinalIgnoreCase))
                {
                    // A parameter with no MapRef and one naming an absent map are both errors, and
                    // the conditional in the message picks different wording for the two cases.
                    if (string.IsNullOrEmpty(param.MapRef) || !handbook.GlobalValueMaps.ContainsKey(param.MapRef))
                    {
                        issues.Add(new ValidationIssue(
                            ValidationSeverity.Error,
                            $"{j.us(-1576794107)}{command.Name}{j.us(-1576793644)}{param.Name}",
                            j.us(-1576793660),
                            $"{j.us(-1576740001)}{param.Name}{j.us(-1576793605)}{(string.IsNullOrEmpty(param.MapRef) ? j.us(-1576793668) : $"{j.us(-1576793726)}{param.MapRef}{j.us(-1576721051)}")}"));
                    }
                }
            }
        }

        // 4. Push fields reference an existing map if specified.
        foreach (var pushMsg in handbook.PushMessages.Values)
        {
            foreach (var field in pushMsg.Fields)
            {
                // Unlike a map-format parameter, a push field without a MapRef is accepted, and
                // only a named but absent map is an error.
                if (!string.IsNullOrEmpty(field.MapRef) && !handbook.GlobalValueMaps.ContainsKey(field.MapRef))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        $"{j.us(-1576698774)}{pushMsg.Command}{j.us(-1576793762)}{field.StateKey}",
                        j.us(-1576793660),
                        $"{j.us(-1576701081)}{field.StateKey}{j.us(-1576793777)}{field.MapRef}{j.us(-1576721051)}"));
                }
            }
        }

        // The list is handed back through the read-only interface type, with findings in insertion
        // order.
        return issues;
    }

    /// <summary>
    /// Validates post-init configuration integrity.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> ValidatePostInit(RadioHandbook handbook)
    {
        // Unlike the pre-init pass, this one takes no parse notices and starts from an empty list.
        var issues = new List<ValidationIssue>();

        // 1. Polling commands resolve: every polling command name exists in commands.
        foreach (var poll in handbook.Polling.EssentialPolls)
        {
            // Each poll entry whose command name has no matching key in the command dictionary is
            // an error, so a missing name listed twice is reported twice.
            if (!handbook.Commands.ContainsKey(poll.Command))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    $"{j.us(-1576793748)}{poll.Command}",
                    j.us(-1576793853),
                    $"{j.us(-1576793800)}{poll.Command}{j.us(-1576793403)}"));
            }
        }

        // Extended and metering polls get the same check, and only the location prefix differs,
        // which shows the list that held the bad name.
        foreach (var poll in handbook.Polling.ExtendedPolls)
        {
            if (!handbook.Commands.ContainsKey(poll.Command))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    $"{j.us(-1576793367)}{poll.Command}",
                    j.us(-1576793853),
                    $"{j.us(-1576793800)}{poll.Command}{j.us(-1576793403)}"));
            }
        }

        foreach (var poll in handbook.Polling.MeteringPolls)
        {
            if (!handbook.Commands.ContainsKey(poll.Command))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    $"{j.us(-1576793471)}{poll.Command}",
                    j.us(-1576793853),
                    $"{j.us(-1576793800)}{poll.Command}{j.us(-1576793403)}"));
            }
        }

        // 2. RatedPowerWatts must be known where a field or parameter uses the relative power unit.
        foreach (var command in handbook.Commands.Values)
        {
            // Every response field and request parameter that uses the relative unit gets its own
            // error while RatedPowerWatts is null, so one absent rating can yield many findings.
            foreach (var field in command.Response.Fields)
            {
                // The unit compare ignores case.
                if (field.Unit.Equals(j.us(-1576704919), StringComparison.OrdinalIgnoreCase))
                {
                    // Any non-null rating, zero included, passes this check.
                    if (handbook.RatedPowerWatts is null)
                    {
                        issues.Add(new ValidationIssue(
                            ValidationSeverity.Error,
                            $"{j.us(-1576794107)}{command.Name}{j.us(-1576793415)}{field.Name}",
                            j.us(-1576793432),
                            $"{j.us(-1576701081)}{field.Name}{j.us(-1576793485)}"));
                    }
                }
            }
            foreach (var param in command.Request.Parameters)
            {
                if (param.Unit.Equals(j.us(-1576704919), StringComparison.OrdinalIgnoreCase))
                {
                    if (handbook.RatedPowerWatts is null)
                    {
                        issues.Add(new ValidationIssue(
                            ValidationSeverity.Error,
                            $"{j.us(-1576794107)}{command.Name}{j.us(-1576793644)}{param.Name}",
                            j.us(-1576793432),
                            $"{j.us(-1576740001)}{param.Name}{j.us(-1576793485)}"));
                    }
                }
            }
        }

        // 3. VfoScope, if declared, has the one accepted value.
        foreach (var command in handbook.Commands.Values)
        {
            // A missing or empty VfoScope passes. Any other value that differs from the single
            // accepted value, ignoring case, is a warning, not an error.
            if (!string.IsNullOrEmpty(command.VfoScope) && !command.VfoScope.Equals(j.us(-1576731039), StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    $"{j.us(-1576794107)}{command.Name}",
                    j.us(-1576793156),
                    $"{j.us(-1576713217)}{command.Name}{j.us(-1576793260)}{command.VfoScope}{j.us(-1576793232)}"));
            }
        }

        // 4. SignalVfo, if declared, is a member of handbook.AvailableVfos.
        foreach (var command in handbook.Commands.Values)
        {
            // SignalVfo is matched against AvailableVfos ignoring case, and an empty value passes.
            // A mismatch is a warning.
            if (!string.IsNullOrEmpty(command.SignalVfo) && !handbook.AvailableVfos.Contains(command.SignalVfo, StringComparer.OrdinalIgnoreCase))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    $"{j.us(-1576794107)}{command.Name}",
                    j.us(-1576793317),
                    $"{j.us(-1576713217)}{command.Name}{j.us(-1576793294)}{command.SignalVfo}{j.us(-1576793302)}" + j.us(-1576792835)));
            }
        }

        // 5. Placeholder resolution on Request.FrameTemplate.
        foreach (var command in handbook.Commands.Values)
        {
            // Each command template and each step template is checked only against its own
            // parameter list, so a step does not draw on its command's parameters.
            CheckTemplatePlaceholders(command.Request.FrameTemplate, command.Request.Parameters, $"{j.us(-1576794107)}{command.Name}{j.us(-1576793001)}", issues);
            foreach (var step in command.Sequence)
            {
                CheckTemplatePlaceholders(step.Request.FrameTemplate, step.Request.Parameters, $"{j.us(-1576794107)}{command.Name}{j.us(-1576794075)}{step.Name}{j.us(-1576793001)}", issues);
            }
        }

        // 6. Modes Subset Check on handbook items
        {
            // Mode names compare ignoring case, so a map key that differs from a supported mode
            // only by casing still passes.
            var supportedModeSet = new HashSet<string>(handbook.SupportedModes, StringComparer.OrdinalIgnoreCase);
            // Each ModeMap key and each ModeSetMap key outside the supported set gives one
            // warning.
            foreach (var mapName in handbook.ModeMap.Keys)
            {
                if (!supportedModeSet.Contains(mapName))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Warning,
                        j.us(-1576697941),
                        j.us(-1576793000),
                        $"{j.us(-1576750112)}{mapName}{j.us(-1576792964)}"));
                }
            }
            foreach (var mapName in handbook.ModeSetMap.Keys)
            {
                if (!supportedModeSet.Contains(mapName))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Warning,
                        j.us(-1576698087),
                        j.us(-1576793000),
                        $"{j.us(-1576750112)}{mapName}{j.us(-1576793034)}"));
                }
            }
            // Response fields are checked by Name and push fields by StateKey. Either must be a
            // known engine key or begin with a known VFO-qualified prefix, and an unknown one is a
            // warning.
            foreach (var command in handbook.Commands.Values)
            {
                CheckResponseFieldModesSubset(command.Response.Fields, $"{j.us(-1576794107)}{command.Name}{j.us(-1576794059)}", issues);
                foreach (var step in command.Sequence)
                {
                    CheckResponseFieldModesSubset(step.Response.Fields, $"{j.us(-1576794107)}{command.Name}{j.us(-1576794075)}{step.Name}{j.us(-1576794059)}", issues);
                }
            }
            foreach (var push in handbook.PushMessages.Values)
            {
                foreach (var field in push.Fields)
                {
                    if (!isKnownOrVfoQualifiedEngineKey(field.StateKey))
                    {
                        issues.Add(new ValidationIssue(
                            ValidationSeverity.Warning,
                            $"{j.us(-1576698774)}{push.Command}{j.us(-1576793762)}{field.StateKey}",
                            j.us(-1576792627),
                            $"{j.us(-1576792605)}{field.StateKey}{j.us(-1576792698)}"));
                    }
                }
            }
            foreach (var command in handbook.Commands.Values)
            {
                // A command with neither a frame template nor any sequence steps is noted at info
                // level only.
                if (string.IsNullOrEmpty(command.Request.FrameTemplate) && command.Sequence.Count == 0)
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Info,
                        $"{j.us(-1576794107)}{command.Name}",
                        j.us(-1576792745),
                        $"{j.us(-1576713217)}{command.Name}{j.us(-1576792765)}"));
                }
            }
            // The return sits inside the mode-check block, whose braces only scope
            // supportedModeSet.
            return issues;
        }
    }

    /// <summary>
    /// Adds an error for each field whose non-empty MapRef names no global value map, skipping
    /// fields without a MapRef, and extends the location with the field name.
    /// </summary>
    private static void CheckResponseFieldMapReferences(IEnumerable<ResponseFieldDefinition> fields, string location, RadioHandbook handbook, List<ValidationIssue> issues)
    {
        foreach (var field in fields)
        {
            if (!string.IsNullOrEmpty(field.MapRef) && !handbook.GlobalValueMaps.ContainsKey(field.MapRef))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    $"{location}{j.us(-1576737643)}{field.Name}",
                    j.us(-1576793660),
                    $"{j.us(-1576701081)}{field.Name}{j.us(-1576793777)}{field.MapRef}{j.us(-1576721051)}"));
            }
        }
    }

    /// <summary>
    /// Compares placeholder names found in the template with declared parameter names, both held as
    /// sets that ignore case, so duplicates on either side collapse into one finding.
    /// </summary>
    private static void CheckTemplatePlaceholders(string? frameTemplate, IList<ParameterDefinition> parameters, string location, List<ValidationIssue> issues)
    {
        // A null or empty template adds no finding, even when parameters are declared.
        if (string.IsNullOrEmpty(frameTemplate)) return;

        // Only names of letters, digits and underscores inside braces match. For a template
        // holding {Freq} and {freq}, the set keeps one entry, and text such as {a-b} is never
        // matched or checked.
        var placeholdersInTemplate = PlaceholderRegex.Matches(frameTemplate)
            .Select(m => m.Groups[1].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var definedParams = parameters
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A placeholder missing from Request.Parameters is an error, unless it is the one reserved placeholder name.
        foreach (var ph in placeholdersInTemplate)
        {
            // The reserved placeholder name needs no declared parameter, so it is skipped.
            if (ph.Equals(j.us(-1576792815), StringComparison.OrdinalIgnoreCase)) continue;

            // Each placeholder with no matching parameter name is an error naming that
            // placeholder.
            if (!definedParams.Contains(ph))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    location,
                    j.us(-1576792825),
                    $"{j.us(-1576792771)}{ph}{j.us(-1576792379)}{ph}{j.us(-1576792338)}"));
            }
        }

        // A Request.Parameters name that never appears as a placeholder is info-level.
        foreach (var param in definedParams)
        {
            // A declared parameter that never appears in the template is only info. The reserved
            // name is not exempted on this side, so declaring it without using it is reported.
            if (!placeholdersInTemplate.Contains(param))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Info,
                    location,
                    j.us(-1576792423),
                    $"{j.us(-1576792394)}{param}{j.us(-1576792392)}"));
            }
        }
    }

    /// <summary>
    /// Warns for each field whose Name is neither a known engine key nor VFO-qualified, naming the
    /// field in the location.
    /// </summary>
    private static void CheckResponseFieldModesSubset(IEnumerable<ResponseFieldDefinition> fields, string location, List<ValidationIssue> issues)
    {
        foreach (var field in fields)
        {
            if (!isKnownOrVfoQualifiedEngineKey(field.Name))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    $"{location}{j.us(-1576737643)}{field.Name}",
                    j.us(-1576792627),
                    $"{j.us(-1576792455)}{field.Name}{j.us(-1576792698)}"));
            }
        }
    }

    /// <summary>
    /// Lowercases the key with the invariant culture, then accepts it if the known-key set contains
    /// it or if it starts with any known prefix under ordinal comparison.
    /// </summary>
    private static bool isKnownOrVfoQualifiedEngineKey(string stateKey)
    {
        // A null or empty key is never treated as known.
        if (string.IsNullOrEmpty(stateKey)) return false;
        var lower = stateKey.ToLowerInvariant();
        if (RadioHandler.KnownStateKeys.Contains(lower)) return true;
        return RadioHandler.KnownVfoQualifiedPrefixes.Any(prefix => lower.StartsWith(prefix, StringComparison.Ordinal));
    }
}

/// <summary>
/// Severity tier for a validation finding.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>
    /// Used for unresolved map references, unknown polling commands, a missing rating and
    /// undeclared placeholders.
    /// </summary>
    Error,
    /// <summary>
    /// Used for values outside an accepted set, namely VFO scope, signal VFO, mode names and
    /// unknown state keys.
    /// </summary>
    Warning,
    /// <summary>
    /// Used for unused parameters and for commands with neither a template nor a sequence.
    /// </summary>
    Info,
}

/// <summary>
/// One finding from <see cref="HandbookValidator"/>.
/// </summary>
/// <param name="Severity">How serious the finding is.</param>
/// <param name="Location">Where the finding applies.</param>
/// <param name="Code">Machine-readable identifier of the finding.</param>
/// <param name="Message">Operator-facing message.</param>
public record ValidationIssue(
    ValidationSeverity Severity,
    string Location,
    string Code,
    string Message);
