/*
 * A JSON data contract for one handbook entry in full: identity strings, the lists of VFOs, modes
 * and capabilities, connection defaults, two feature flags, a command count and validation
 * messages. Every property is a plain get/set over a backing field, and System.Text.Json maps each
 * one to the name in its attribute. The non-nullable fields start as an empty string, an empty
 * list or a new object, so a fresh instance returns no nulls until a caller or the deserializer
 * assigns one. Status and the two validation arrays are nullable and are left out of the JSON when
 * null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Handbook;

public class HandbookDetails
{
    private string id = string.Empty;
    private string manufacturer = string.Empty;
    private string model = string.Empty;
    private string version = string.Empty;
    private string interfaceType = string.Empty;
    private string protocol = string.Empty;
    /// <summary>
    /// Null means no status; the attribute on Status leaves the key out of the JSON rather than
    /// writing "status": null.
    /// </summary>
    private string? status;
    /// <summary>
    /// Each instance gets its own empty lists, so adding to one object's lists never affects
    /// another object.
    /// </summary>
    private List<string> availableVfos = new List<string>();
    private List<string> supportedModes = new List<string>();
    private List<string> capabilities = new List<string>();
    /// <summary>
    /// A new defaults object is created per instance, so ConnectionDefaults is non-null until
    /// replaced.
    /// </summary>
    private HandbookConnectionDefaults connectionDefaults = new HandbookConnectionDefaults();
    private bool hasConnectionCheck;
    private bool supportsTelemetrySubscription;
    /// <summary>
    /// Stays 0 unless set; nothing in this class ties it to the length of any list.
    /// </summary>
    private int commandCount;
    /// <summary>
    /// Null and empty differ on output: null arrays are omitted from the JSON, while an empty array
    /// is written as [].
    /// </summary>
    private string[]? validationErrors;
    private string[]? validationWarnings;

    [JsonPropertyName("id")]
    public string Id
    {
        get => id;
        set => id = value;
    }

    [JsonPropertyName("manufacturer")]
    public string Manufacturer
    {
        get => manufacturer;
        set => manufacturer = value;
    }

    [JsonPropertyName("model")]
    public string Model
    {
        get => model;
        set => model = value;
    }

    [JsonPropertyName("version")]
    public string Version
    {
        get => version;
        set => version = value;
    }

    [JsonPropertyName("interfaceType")]
    public string InterfaceType
    {
        get => interfaceType;
        set => interfaceType = value;
    }

    [JsonPropertyName("protocol")]
    public string Protocol
    {
        get => protocol;
        set => protocol = value;
    }

    [JsonPropertyName("status")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status
    {
        get => status;
        set => status = value;
    }

    [JsonPropertyName("availableVfos")]
    public List<string> AvailableVfos
    {
        get => availableVfos;
        // Assigning replaces the list reference, so a caller's list is stored as is and later
        // edits to it show through this property.
        set => availableVfos = value;
    }

    [JsonPropertyName("supportedModes")]
    public List<string> SupportedModes
    {
        get => supportedModes;
        set => supportedModes = value;
    }

    [JsonPropertyName("capabilities")]
    public List<string> Capabilities
    {
        get => capabilities;
        set => capabilities = value;
    }

    [JsonPropertyName("connectionDefaults")]
    public HandbookConnectionDefaults ConnectionDefaults
    {
        get => connectionDefaults;
        set => connectionDefaults = value;
    }

    [JsonPropertyName("hasConnectionCheck")]
    public bool HasConnectionCheck
    {
        get => hasConnectionCheck;
        set => hasConnectionCheck = value;
    }

    [JsonPropertyName("supportsTelemetrySubscription")]
    public bool SupportsTelemetrySubscription
    {
        get => supportsTelemetrySubscription;
        set => supportsTelemetrySubscription = value;
    }

    [JsonPropertyName("commandCount")]
    public int CommandCount
    {
        get => commandCount;
        set => commandCount = value;
    }

    [JsonPropertyName("validationErrors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? ValidationErrors
    {
        get => validationErrors;
        set => validationErrors = value;
    }

    [JsonPropertyName("validationWarnings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? ValidationWarnings
    {
        get => validationWarnings;
        set => validationWarnings = value;
    }
}
