/*
 * The welcome message, whose defaults come from ProtocolConstants: endpoint, protocol version,
 * client role, and copies of the supported auth schemes and control features. The sender fills in
 * group, client, session and radio state before serializing. Only ManagementPort is omitted from
 * the JSON when null; the other nullable members are written even when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Contracts.Protocol.Control;

public class WelcomeMessage : Message
{
    private string endpoint = ProtocolConstants.ModernEndpoint;
    private string protocolVersion = ProtocolConstants.CurrentVersion;
    private string groupId = string.Empty;
    private string clientId = string.Empty;
    private string role = ProtocolConstants.RoleClient;
    /// <summary>
    /// Null until assigned, and then written as null because it lacks the WhenWritingNull
    /// attribute.
    /// </summary>
    private string? sessionToken;
    private List<RadioState> radios = new List<RadioState>();
    private long seq;
    private bool authRequired;
    /// <summary>
    /// Copied into a new list, so adding or removing schemes on one message leaves
    /// ProtocolConstants and other messages unchanged.
    /// </summary>
    private List<string> authSchemes = new List<string>(ProtocolConstants.SupportedAuthSchemes);
    /// <summary>
    /// Also a copy of the constant feature set, edited per message without side effects.
    /// </summary>
    private List<string> features = new List<string>(ProtocolConstants.ControlFeatures);
    /// <summary>
    /// Stays 0 unless the sender sets it; this class does not validate its range.
    /// </summary>
    private int keepaliveIntervalMs;
    /// <summary>
    /// Nullable but starts as an empty string, so a new message writes "" here rather than null.
    /// </summary>
    private string? instanceId = string.Empty;
    private string? serviceName = string.Empty;
    /// <summary>
    /// Null by default, which leaves the "managementPort" key out of the serialized output
    /// entirely.
    /// </summary>
    private int? managementPort;

    public override string Type => ProtocolConstants.TypeMasterWelcome;

    [JsonPropertyName("endpoint")]
    public string Endpoint
    {
        get => endpoint;
        set => endpoint = value;
    }

    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion
    {
        get => protocolVersion;
        set => protocolVersion = value;
    }

    [JsonPropertyName("groupId")]
    public string GroupId
    {
        get => groupId;
        set => groupId = value;
    }

    [JsonPropertyName("clientId")]
    public string ClientId
    {
        get => clientId;
        set => clientId = value;
    }

    [JsonPropertyName("role")]
    public string Role
    {
        get => role;
        set => role = value;
    }

    [JsonPropertyName("sessionToken")]
    public string? SessionToken
    {
        get => sessionToken;
        set => sessionToken = value;
    }

    [JsonPropertyName("radios")]
    public List<RadioState> Radios
    {
        get => radios;
        set => radios = value;
    }

    [JsonPropertyName("seq")]
    public long Seq
    {
        get => seq;
        set => seq = value;
    }

    [JsonPropertyName("authRequired")]
    public bool AuthRequired
    {
        get => authRequired;
        set => authRequired = value;
    }

    [JsonPropertyName("authSchemes")]
    public List<string> AuthSchemes
    {
        get => authSchemes;
        set => authSchemes = value;
    }

    [JsonPropertyName("features")]
    public List<string> Features
    {
        get => features;
        set => features = value;
    }

    [JsonPropertyName("keepaliveIntervalMs")]
    public int KeepaliveIntervalMs
    {
        get => keepaliveIntervalMs;
        set => keepaliveIntervalMs = value;
    }

    [JsonPropertyName("instanceId")]
    public string? InstanceId
    {
        get => instanceId;
        set => instanceId = value;
    }

    [JsonPropertyName("serviceName")]
    public string? ServiceName
    {
        get => serviceName;
        set => serviceName = value;
    }

    [JsonPropertyName("managementPort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ManagementPort
    {
        get => managementPort;
        set => managementPort = value;
    }
}
