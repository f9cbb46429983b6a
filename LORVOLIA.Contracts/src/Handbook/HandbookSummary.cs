/*
 * A lighter JSON contract for listing handbook entries: the same identity strings and optional
 * status as the full details, but with plain VFO and mode counts in place of the lists. The counts
 * are ordinary integers set by whoever builds the summary, and nothing here derives them. Status
 * is omitted from the JSON when null, and DisplayName is computed on each read and never
 * serialized.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Handbook;

public class HandbookSummary
{
    private string id = string.Empty;
    private string manufacturer = string.Empty;
    private string model = string.Empty;
    private string version = string.Empty;
    private string interfaceType = string.Empty;
    private string protocol = string.Empty;
    /// <summary>
    /// Null leaves the "status" key out of the serialized output.
    /// </summary>
    private string? status;
    /// <summary>
    /// Defaults to 0; the caller must fill it in, since this class does not count anything itself.
    /// </summary>
    private int vfoCount;
    private int modeCount;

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

    [JsonPropertyName("vfoCount")]
    public int VfoCount
    {
        get => vfoCount;
        set => vfoCount = value;
    }

    [JsonPropertyName("modeCount")]
    public int ModeCount
    {
        get => modeCount;
        set => modeCount = value;
    }

    /// <summary>
    /// Excluded from serialization and recomputed from Manufacturer, Model and Id on every read, so
    /// it always follows their current values.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => $"{Manufacturer} {Model} ({Id}";
}
