/*
 * Finds radio handbook YAML files under a configurable root folder and turns them into summaries,
 * detail views or fully validated RadioHandbook objects. A handbook ID is the file's path relative
 * to HandbooksPath, without the .yaml extension and with forward slashes. FileIdFromPath builds
 * that ID when listing, and FindHandbookFile resolves it back to a file when loading. Every load
 * goes through HandbookParser, and the detail and load paths then run HandbookValidator's pre-init
 * and post-init checks in that order. Parse and validation failures are logged and become empty
 * lists or null instead of being thrown.
 */
using LORVOLIA.Contracts.Handbook;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Validation;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Services;

public partial class HandbookRepository
{
    private readonly ILogger<HandbookRepository> _logger;
    private readonly HandbookParser _parser;
    /// <summary>
    /// The root folder that is searched. Every lookup reads this field again, so after
    /// HandbooksPath is set, the next call already uses the new folder.
    /// </summary>
    private string _handbooksPath = @"C:\Source\VSCode\OpenMuteHandbooksU\Live";

    public HandbookRepository(ILogger<HandbookRepository> logger, HandbookParser parser)
    {
        _logger = logger;
        _parser = parser;
    }

    public string HandbooksPath
    {
        get => _handbooksPath;
        set
        {
            // No check is made here; a folder that does not exist only shows up later, as an empty
            // list from GetAvailableHandbooks or null from the lookups.
            _handbooksPath = value;
            _logger.LogDebug("Handbooks path changed to: {Path}", value);
        }
    }

    /// <summary>
    /// Get all available handbooks
    /// </summary>
    public List<HandbookSummary> GetAvailableHandbooks()
    {
        var handbooks = new List<HandbookSummary>();

        // A missing root gives an empty list with a warning instead of letting GetFiles throw.
        if (!Directory.Exists(_handbooksPath))
        {
            _logger.LogWarning("Handbooks directory not found: {Path}", _handbooksPath);
            return handbooks;
        }

        try
        {
            // Search for .yaml files recursively
            var yamlFiles = Directory.GetFiles(_handbooksPath, "*.yaml", SearchOption.AllDirectories);

            foreach (var file in yamlFiles)
            {
                // Each file has its own try, so one malformed or unreadable handbook is logged and
                // skipped while the rest are still listed.
                try
                {
                    var summary = CreateSummaryFromFile(file);
                    // When the parser returns null for a file, the file is left out without a
                    // warning at this level.
                    if (summary != null)
                    {
                        handbooks.Add(summary);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse handbook file: {File}", file);
                }
            }

            _logger.LogInformation("Found {Count} handbooks in {Path}", handbooks.Count, _handbooksPath);
        }
        catch (Exception ex)
        {
            // Enumeration failures land here; whatever was collected so far is still returned,
            // sorted.
            _logger.LogError(ex, "Error scanning handbooks directory: {Path}", _handbooksPath);
        }

        // The sort runs on every return path after the folder check, ordering by Manufacturer and
        // then by Model.
        return handbooks.OrderBy(h => h.Manufacturer).ThenBy(h => h.Model).ToList();
    }

    /// <summary>
    /// Get full details for a specific handbook
    /// </summary>
    public HandbookDetails? GetHandbookDetails(string handbookId)
    {
        // Yields null both for unknown IDs and for IDs that resolve outside the handbooks root.
        var filePath = FindHandbookFile(handbookId);
        if (filePath == null || !File.Exists(filePath))
        {
            _logger.LogWarning("Handbook not found: {Id}", handbookId);
            return null;
        }

        try
        {
            var handbook = _parser.LoadFromFile(filePath, out var preValidationIssues);
            if (handbook == null)
            {
                _logger.LogWarning("Failed to load handbook: {Id}", handbookId);
                return null;
            }

            // Include both pre-init and post-init validation in details (without throwing)
            var preValidation = HandbookValidator.ValidatePreInit(handbook, preValidationIssues);
            // Unlike LoadHandbook, post-init checks run even when pre-init found errors, and no
            // error blocks the result; all issues are only reported inside the details.
            var postValidation = HandbookValidator.ValidatePostInit(handbook);
            var allIssues = preValidation.Concat(postValidation).ToList();

            // Only Error and Warning severities are copied into the details; any other severity is
            // dropped.
            var validationErrors = allIssues
                .Where(i => i.Severity == ValidationSeverity.Error)
                .Select(i => i.Message)
                .ToArray();

            var validationWarnings = allIssues
                .Where(i => i.Severity == ValidationSeverity.Warning)
                .Select(i => i.Message)
                .ToArray();

            // Id echoes the caller's ID as given, an empty Status becomes null, and each message
            // array is null when it would be empty.
            return new HandbookDetails
            {
                Id = handbookId,
                Manufacturer = handbook.Manufacturer,
                Model = handbook.Model,
                Version = handbook.Version,
                InterfaceType = handbook.InterfaceType,
                Protocol = handbook.Protocol,
                Status = string.IsNullOrEmpty(handbook.Status) ? null : handbook.Status,
                AvailableVfos = handbook.AvailableVfos,
                SupportedModes = handbook.SupportedModes,
                Capabilities = GetHandbookCapabilities(handbook),
                ConnectionDefaults = new HandbookConnectionDefaults
                {
                    BaudRate = handbook.ConnectionDefaults.BaudRate,
                    DataBits = handbook.ConnectionDefaults.DataBits,
                    StopBits = handbook.ConnectionDefaults.StopBits,
                    Parity = handbook.ConnectionDefaults.Parity,
                    CivAddress = handbook.ConnectionDefaults.CivAddress,
                    RtsEnable = handbook.ConnectionDefaults.RtsEnable,
                    DtrEnable = handbook.ConnectionDefaults.DtrEnable
                },
                HasConnectionCheck = handbook.ConnectionCheck != null,
                SupportsTelemetrySubscription = handbook.InitCommands.Any(c => c.IsTelemetrySubscription),
                CommandCount = handbook.Commands.Count,
                ValidationErrors = validationErrors.Length > 0 ? validationErrors : null,
                ValidationWarnings = validationWarnings.Length > 0 ? validationWarnings : null
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading handbook {Id}", handbookId);
            return null;
        }
    }

    /// <summary>
    /// Load a full RadioHandbook for driver initialization
    /// </summary>
    public RadioHandbook? LoadHandbook(string handbookId)
    {
        var filePath = FindHandbookFile(handbookId);
        if (filePath == null || !File.Exists(filePath))
        {
            _logger.LogWarning("Handbook not found: {Id}", handbookId);
            return null;
        }

        try
        {
            // The parser's own issues are passed on so that ValidatePreInit can merge them with
            // its checks.
            var handbook = _parser.LoadFromFile(filePath, out var preInitIssues);
            if (handbook == null)
            {
                _logger.LogError("Failed to load handbook: {Id}", handbookId);
                return null;
            }

            // Set FilePath after loading
            handbook.FilePath = Path.GetFullPath(filePath);

            // Log pre-init validation issues
            var preValidationIssues = HandbookValidator.ValidatePreInit(handbook, preInitIssues);
            LogValidationIssues(preValidationIssues, handbookId);

            // Pre-init errors end the load here, so post-init validation never runs or logs for
            // that handbook.
            if (preValidationIssues.Any(i => i.Severity == ValidationSeverity.Error))
            {
                _logger.LogError("Handbook has validation errors, refusing to load: {Id}", handbookId);
                return null;
            }

            // Validate post-init (command count, response patterns)
            var postValidationIssues = HandbookValidator.ValidatePostInit(handbook);
            LogValidationIssues(postValidationIssues, handbookId);

            // Only Error severity blocks; warnings and other issues are logged, and the handbook
            // is still returned.
            if (postValidationIssues.Any(i => i.Severity == ValidationSeverity.Error))
            {
                _logger.LogError("Handbook has post-validation errors, refusing to load: {Id}", handbookId);
                return null;
            }

            return handbook;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading handbook {Id}", handbookId);
            return null;
        }
    }

    /// <summary>
    /// Log validation issues at appropriate severity
    /// </summary>
    private void LogValidationIssues(
        IReadOnlyList<ValidationIssue> issues,
        string handbookId)
    {
        foreach (var issue in issues)
        {
            switch (issue.Severity)
            {
                case ValidationSeverity.Error:
                    _logger.LogError("Handbook validation [{Handbook}]: [{Code}] {Location}: {Message}",
                        handbookId, issue.Code, issue.Location, issue.Message);
                    break;

                case ValidationSeverity.Warning:
                    _logger.LogWarning("Handbook validation [{Handbook}]: [{Code}] {Location}: {Message}",
                        handbookId, issue.Code, issue.Location, issue.Message);
                    break;

                // Any severity other than Error or Warning is logged at Information level.
                default:
                    _logger.LogInformation("Handbook validation [{Handbook}]: [{Code}] {Location}: {Message}",
                        handbookId, issue.Code, issue.Location, issue.Message);
                    break;
            }
        }
    }

    /// <summary>
    /// Check if a handbook exists
    /// </summary>
    public bool HandbookExists(string handbookId)
    {
        // Gives true only when the ID resolves inside the handbooks root to an existing file.
        var filePath = FindHandbookFile(handbookId);
        return filePath != null && File.Exists(filePath);
    }

    /// <summary>
    /// The reverse of FileIdFromPath: the .yaml file for an ID under HandbooksPath, or null when
    /// there is none or the ID would lead outside the handbooks folder.
    /// </summary>
    private string? FindHandbookFile(string handbookId)
    {
        // The trailing separator is trimmed so that roots written with or without one compare the
        // same way in the prefix check below.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_handbooksPath));
        // Forward slashes in the ID become the platform separator, and GetFullPath collapses ".."
        // segments. With root R, the ID "../x" becomes the file x.yaml in R's parent folder.
        var filePath = Path.GetFullPath(Path.Combine(root, handbookId.Replace('/', Path.DirectorySeparatorChar) + ".yaml"));
        // The prefix must be the root plus one separator, so "../x" fails, and so does a sibling
        // folder whose name only starts with the root's name. The comparison is ordinal, so letter
        // case must match.
        return filePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(filePath) ? filePath : null;
    }

    /// <summary>
    /// Works relative to _handbooksPath as stored, not normalized. ChangeExtension with null strips
    /// only the last extension, so "v1.beta.yaml" gives the ID ending "v1.beta".
    /// </summary>
    private string FileIdFromPath(string filePath)
    {
        // Handbook ID = relative path from handbooks root, without extension, using forward slashes.
        // e.g. "C:\...\Handbooks\Icom\IC-7300\2025_01_11.yaml" → "Icom/IC-7300/2025_01_11"
        return Path.ChangeExtension(
            Path.GetRelativePath(_handbooksPath, filePath),
            null).Replace(Path.DirectorySeparatorChar, '/');
    }

    private HandbookSummary? CreateSummaryFromFile(string filePath)
    {
        // Uses the overload without validation issues, so a listed handbook can still be refused
        // later by LoadHandbook. Exceptions propagate to the per-file catch in
        // GetAvailableHandbooks.
        var handbook = _parser.LoadFromFile(filePath);
        if (handbook == null)
        {
            return null;
        }

        // Unlike the details, the summary carries only the counts of VFOs and modes, not the lists
        // themselves.
        return new HandbookSummary
        {
            Id = FileIdFromPath(filePath),
            Manufacturer = handbook.Manufacturer,
            Model = handbook.Model,
            Version = handbook.Version,
            InterfaceType = handbook.InterfaceType,
            Protocol = handbook.Protocol,
            Status = string.IsNullOrEmpty(handbook.Status) ? null : handbook.Status,
            VfoCount = handbook.AvailableVfos.Count,
            ModeCount = handbook.SupportedModes.Count
        };
    }

    /// <summary>
    /// Labels are added in a fixed order, each one when the Commands dictionary holds the getter
    /// key or the setter key shown. The last four labels depend on keys that are named differently,
    /// one of them on a pair of keys.
    /// </summary>
    private List<string> GetHandbookCapabilities(RadioHandbook handbook)
    {
        var capabilities = new List<string>();

        // Check for frequency support
        if (handbook.Commands.ContainsKey("get_frequency") || handbook.Commands.ContainsKey("set_frequency"))
        {
            capabilities.Add("Frequency Control");
        }

        // Check for mode support
        if (handbook.Commands.ContainsKey("get_mode") || handbook.Commands.ContainsKey("set_mode"))
        {
            capabilities.Add("Mode Control");
        }

        // Check for split support
        if (handbook.Commands.ContainsKey("get_split") || handbook.Commands.ContainsKey("set_split_on"))
        {
            capabilities.Add("Split Operation");
        }

        // Check for PTT support
        if (handbook.Commands.ContainsKey("get_ptt") || handbook.Commands.ContainsKey("set_ptt_on"))
        {
            capabilities.Add("PTT Control");
        }

        // Check for RIT/XIT
        if (handbook.Commands.ContainsKey("get_rit_on") || handbook.Commands.ContainsKey("set_rit_on"))
        {
            capabilities.Add("RIT/XIT");
        }

        if (handbook.Commands.ContainsKey("get_cw_pitch") || handbook.Commands.ContainsKey("set_cw_pitch"))
        {
            capabilities.Add("CW Pitch");
        }

        if (handbook.Commands.ContainsKey("get_power") || handbook.Commands.ContainsKey("set_power"))
        {
            capabilities.Add("Power Control");
        }

        if (handbook.Commands.ContainsKey("command_key_8"))
        {
            capabilities.Add("Capability 8");
        }

        if (handbook.Commands.ContainsKey("command_key_9"))
        {
            capabilities.Add("Capability 9");
        }

        if (handbook.Commands.ContainsKey("command_key_10"))
        {
            capabilities.Add("Capability 10");
        }

        if (handbook.Commands.ContainsKey("get_command_key_11") || handbook.Commands.ContainsKey("set_command_key_11"))
        {
            capabilities.Add("Capability 11");
        }

        // Empty when none of the checked command keys are present.
        return capabilities;
    }
}
