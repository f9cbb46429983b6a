/*
 * Root configuration serialized to JSON, holding a version string, a list of groups, hub settings,
 * update and statistics flags, and station call sign and country. Each property reads and writes a
 * backing field that is initialized here, so any property missing from the loaded JSON keeps that
 * initial value.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

public class LorvoLiaConfiguration
{
    /// <summary>
    /// "2.0" is kept when the JSON carries no version property.
    /// </summary>
    private string _version = "2.0";
    private List<GroupConfiguration> _groups = [];
    private HubSettings _hub = new();
    private bool _checkForUpdates = true;
    private bool _sendStatistics;
    private string _stationCallsign = string.Empty;
    private string _stationCountry = string.Empty;

    [JsonPropertyName("version")]
    public string Version
    {
        get => _version;
        set => _version = value;
    }

    [JsonPropertyName("groups")]
    public List<GroupConfiguration> Groups
    {
        get => _groups;
        set => _groups = value;
    }

    [JsonPropertyName("hub")]
    public HubSettings Hub
    {
        get => _hub;
        set => _hub = value;
    }

    [JsonPropertyName("checkForUpdates")]
    public bool CheckForUpdates
    {
        get => _checkForUpdates;
        set => _checkForUpdates = value;
    }

    [JsonPropertyName("sendStatistics")]
    public bool SendStatistics
    {
        get => _sendStatistics;
        set => _sendStatistics = value;
    }

    [JsonPropertyName("stationCallsign")]
    public string StationCallsign
    {
        get => _stationCallsign;
        set => _stationCallsign = value;
    }

    [JsonPropertyName("stationCountry")]
    public string StationCountry
    {
        get => _stationCountry;
        set => _stationCountry = value;
    }
}
