/*
 * Client settings kept as JSON: management and control endpoints with default hosts and ports,
 * per-endpoint control passwords, auto-connect flags, and display, station and audio preferences.
 * Control passwords live in ControlCredentials and are read and changed through GetControlPassword
 * and SetControlPassword. Both methods normalize the host the same way, match hosts ignoring case
 * and require an exact port match, so each pair finds the same entry. Null passwords are left out
 * when the JSON is written.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

public class LorvoLiaClientConfiguration
{
    private string _serverHost = LorvoLiaProtocol.DefaultHost;
    private int _serverPort = LorvoLiaPorts.DefaultManagementPort;
    private string? _managementPassword;

    private string _controlHost = LorvoLiaProtocol.DefaultHost;
    private int _controlPort = LorvoLiaPorts.DefaultControlPort;
    private string? _controlPassword;
    /// <summary>
    /// Starts empty; the credential methods enumerate this list, so a caller that sets
    /// ControlCredentials must not set it to null.
    /// </summary>
    private List<ClientEndpointCredential> _controlCredentials = [];

    [JsonPropertyName("serverHost")]
    public string ServerHost
    {
        get => _serverHost;
        set => _serverHost = value;
    }

    [JsonPropertyName("serverPort")]
    public int ServerPort
    {
        get => _serverPort;
        set => _serverPort = value;
    }

    [JsonPropertyName("managementPassword")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManagementPassword
    {
        get => _managementPassword;
        set => _managementPassword = value;
    }

    [JsonPropertyName("controlHost")]
    public string ControlHost
    {
        get => _controlHost;
        set => _controlHost = value;
    }

    [JsonPropertyName("controlPort")]
    public int ControlPort
    {
        get => _controlPort;
        set => _controlPort = value;
    }

    [JsonPropertyName("controlPassword")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ControlPassword
    {
        get => _controlPassword;
        set => _controlPassword = value;
    }

    [JsonPropertyName("controlCredentials")]
    public List<ClientEndpointCredential> ControlCredentials
    {
        get => _controlCredentials;
        set => _controlCredentials = value;
    }

    /// <summary>
    /// Returns the password of the first entry whose port equals port and whose host equals the
    /// normalized host ignoring case, or null when none matches; for example a blank host and port
    /// 17301 looks up the default host on 17301.
    /// </summary>
    public string? GetControlPassword(string host, int port)
    {
        var normalizedHost = NormalizeHost(host);
        return ControlCredentials
            .FirstOrDefault(credential => credential.Port == port &&
                string.Equals(credential.Host, normalizedHost, StringComparison.OrdinalIgnoreCase))
            ?.Password;
    }

    /// <summary>
    /// Adds, updates or removes the password stored for host and port, and returns true only when
    /// the list actually changed.
    /// </summary>
    public bool SetControlPassword(string host, int port, string? password)
    {
        var normalizedHost = NormalizeHost(host);
        var credential = ControlCredentials.FirstOrDefault(candidate =>
            candidate.Port == port &&
            string.Equals(candidate.Host, normalizedHost, StringComparison.OrdinalIgnoreCase));

        // A null, empty or whitespace password removes the matching entry, and returns false when
        // there was none to remove.
        if (string.IsNullOrWhiteSpace(password))
        {
            return credential is not null && ControlCredentials.Remove(credential);
        }

        if (credential is null)
        {
            // The normalized host is stored, so later lookups with an untrimmed or blank host
            // still find this entry.
            ControlCredentials.Add(new ClientEndpointCredential
            {
                Host = normalizedHost,
                Port = port,
                Password = password,
            });
            return true;
        }

        // Passwords are compared ordinally, so one that differs only in letter case counts as a
        // change and is saved.
        if (string.Equals(credential.Password, password, StringComparison.Ordinal))
        {
            return false;
        }

        credential.Password = password;
        return true;
    }

    /// <summary>
    /// A null or blank host maps to the default host; otherwise surrounding whitespace is trimmed,
    /// so " radio " and "radio" share one entry.
    /// </summary>
    private static string NormalizeHost(string? host) =>
        string.IsNullOrWhiteSpace(host) ? LorvoLiaProtocol.DefaultHost : host.Trim();

    [JsonPropertyName("autoConnectLastServer")]
    public bool AutoConnectLastServer { get; set; }

    [JsonPropertyName("autoConnectLastRadioGroup")]
    public bool AutoConnectLastRadioGroup { get; set; }

    [JsonPropertyName("logLevel")]
    public string LogLevel { get; set; } = "Information";

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "Blue";

    [JsonPropertyName("receiveSignal")]
    public bool ReceiveSignal { get; set; } = true;

    [JsonPropertyName("checkForUpdates")]
    public bool CheckForUpdates { get; set; } = true;

    [JsonPropertyName("sendStatistics")]
    public bool SendStatistics { get; set; }

    [JsonPropertyName("stationCallsign")]
    public string StationCallsign { get; set; } = string.Empty;

    [JsonPropertyName("stationCountry")]
    public string StationCountry { get; set; } = string.Empty;

    [JsonPropertyName("stationInfoInitialized")]
    public bool StationInfoInitialized { get; set; }

    [JsonPropertyName("audioOutputDeviceId")]
    public string? AudioOutputDeviceId { get; set; }

    [JsonPropertyName("audioOutputDeviceName")]
    public string? AudioOutputDeviceName { get; set; }

    [JsonPropertyName("audioInputDeviceId")]
    public string? AudioInputDeviceId { get; set; }

    [JsonPropertyName("audioInputDeviceName")]
    public string? AudioInputDeviceName { get; set; }

    /// <summary>
    /// Null means the user has not chosen, and ShouldTransmitMicrophoneOnPtt treats it the same as
    /// true.
    /// </summary>
    [JsonPropertyName("transmitMicrophoneOnPtt")]
    public bool? TransmitMicrophoneOnPtt { get; set; }

    [JsonPropertyName("audioJitterBufferMs")]
    public int AudioJitterBufferMs { get; set; } = 200;

    [JsonPropertyName("showUnavailableAudioDevices")]
    public bool ShowUnavailableAudioDevices { get; set; } = true;

    /// <summary>
    /// True only when an input device id is set and the flag is not explicitly false; for example a
    /// device with a null flag gives true, and no device gives false whatever the flag.
    /// </summary>
    public bool ShouldTransmitMicrophoneOnPtt() =>
        !string.IsNullOrWhiteSpace(AudioInputDeviceId) && TransmitMicrophoneOnPtt != false;
}
