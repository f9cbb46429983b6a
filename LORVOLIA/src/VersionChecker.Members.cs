using System;
using System.Collections.Generic;
using System.Linq;

using LORVOLIA.Contracts.UpdateCheck;
using LORVOLIA.Core.Infrastructure;

internal sealed partial class VersionChecker
{
    /// <summary>The version the update server last reported.</summary>
    public string? ServerVersion { get; private set; }

    /// <summary>What the management server reports as the update check's result.</summary>
    public UpdateCheckState State { get; } = new();

    /// <summary>The system messages of the last check that apply to this version today.</summary>
    public IReadOnlyList<SystemMessage> SystemMessages => systemMessages;

    private void SetUpdateAvailable(bool updateAvailable) =>
        State.SetResult(updateAvailable, ServerVersion ?? string.Empty);

    /// <summary>
    /// Keeps the messages that are in force now and whose version range holds this version; an
    /// unset date or an unparsable version bound leaves that side open. Highest priority first.
    /// </summary>
    private List<SystemMessage> FlagSystemMessages(IEnumerable<SystemMessage>? messages)
    {
        var now = DateTime.UtcNow;
        var flagged = (messages ?? [])
            .Where(m => (m.DateFrom == DateTime.MinValue || m.DateFrom <= now)
                && (m.DateTo == DateTime.MinValue || now <= m.DateTo)
                && (!Version.TryParse(NormalizeVersion(m.MinVersion), out var min) || currentVersion >= min)
                && (!Version.TryParse(NormalizeVersion(m.MaxVersion), out var max) || currentVersion <= max))
            .OrderByDescending(m => m.Priority)
            .ToList();
        foreach (var message in flagged)
            logger.Info("System message {Id}: {Title}", message.Id, message.Title);
        return flagged;
    }

    /// <summary>
    /// The check URL with this service's version, and the station country when statistics are on.
    /// </summary>
    private string BuildRequestUrl(string url)
    {
        var query = "version=" + Uri.EscapeDataString(serviceVersion);
        if (configuration.SendStatistics && !string.IsNullOrWhiteSpace(configuration.StationCountry))
            query += "&country=" + Uri.EscapeDataString(configuration.StationCountry);
        this.requestedUrl = url + (url.Contains('?') ? "&" : "?") + query;
        return this.requestedUrl;
    }

    /// <summary>
    /// "v1.2.3-beta+abc" becomes "1.2.3" and "2" becomes "2.0", so <see cref="Version.TryParse"/> accepts it.
    /// </summary>
    private static string NormalizeVersion(string? version)
    {
        var text = (version ?? string.Empty).Trim().TrimStart('v', 'V');
        var cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0) text = text[..cut];
        return text.Contains('.') ? text : text + ".0";
    }
}
