using LORVOLIA.Contracts.UpdateCheck;

/// <summary>Members of <see cref="UpdateChecker"/> that its other part uses and no part held.</summary>
internal sealed partial class UpdateChecker
{
    /// <summary>The newest client version the endpoint named.</summary>
    public string? ReleaseUrl { get => _releaseUrl; private set => _releaseUrl = value; }

    public bool HasUpdates() => _updateAvailable;

    public List<SystemMessage> GetSystemMessages() => _systemMessages;

    private void UpdateAvailable(bool value) => _updateAvailable = value;

    private void SystemMessages(List<SystemMessage> messages) => _systemMessages = messages;

    /// <summary>The check URL with this client's version, and the station country when statistics are on.</summary>
    private string BuildCheckUrl(string url)
    {
        var query = "version=" + Uri.EscapeDataString(_currentVersionString);
        if (_configuration.SendStatistics && !string.IsNullOrWhiteSpace(_configuration.StationCountry))
            query += "&country=" + Uri.EscapeDataString(_configuration.StationCountry);
        return url + (url.Contains('?') ? "&" : "?") + query;
    }

    /// <summary>The messages whose dates and version range cover this client now, highest priority first.</summary>
    private List<SystemMessage> GetNewMessages(List<SystemMessage>? messages)
    {
        var now = DateTime.UtcNow;
        return (messages ?? [])
            .Where(m => (m.DateFrom == DateTime.MinValue || m.DateFrom <= now)
                && (m.DateTo == DateTime.MinValue || now <= m.DateTo)
                && (!System.Version.TryParse(NormalizeVersionString(m.MinVersion), out var min) || _currentVersion >= min)
                && (!System.Version.TryParse(NormalizeVersionString(m.MaxVersion), out var max) || _currentVersion <= max))
            .OrderByDescending(m => m.Priority)
            .ToList();
    }

    /// <summary>"v1.2.3-beta+abc" becomes "1.2.3" and "2" becomes "2.0", so <see cref="System.Version.TryParse(string?, out System.Version?)"/> accepts it.</summary>
    private static string NormalizeVersionString(string? version)
    {
        var text = (version ?? string.Empty).Trim().TrimStart('v', 'V');
        var cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0) text = text[..cut];
        return text.Contains('.') ? text : text + ".0";
    }
}
