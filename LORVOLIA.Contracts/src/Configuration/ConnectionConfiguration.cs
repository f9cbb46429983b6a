/*
 * Holds every connection setting for one radio as a flat JSON object. Type picks the kind of link,
 * and the other properties apply only to some kinds: serial line, network host and port,
 * credentials and CI-V ports.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// How a radio is reached: serial CAT, Icom network, FlexRadio or TCI (see <see cref="ConnectionTypes"/>).
/// Unset optional values are left out of the JSON and take the handbook's or the adapter's default.
/// </summary>
public class ConnectionConfiguration
{
    /// <summary>
    /// An object with no "type" deserializes as a serial connection.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "serial";

    [JsonPropertyName("serialPort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SerialPort { get; set; }

    /// <summary>
    /// For BaudRate through DtrEnable, null means the value is absent from the stored
    /// configuration, not zero or false.
    /// </summary>
    [JsonPropertyName("baudRate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BaudRate { get; set; }

    [JsonPropertyName("dataBits")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DataBits { get; set; }

    [JsonPropertyName("stopBits")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StopBits { get; set; }

    [JsonPropertyName("parity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Parity { get; set; }

    [JsonPropertyName("civAddress")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CivAddress { get; set; }

    [JsonPropertyName("rtsEnable")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RtsEnable { get; set; }

    [JsonPropertyName("dtrEnable")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DtrEnable { get; set; }

    /// <summary>
    /// Host and Port are used by the networked kinds. Like the serial values, they stay out of the
    /// JSON while null.
    /// </summary>
    [JsonPropertyName("host")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Host { get; set; }

    [JsonPropertyName("port")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Port { get; set; }

    [JsonPropertyName("trxIndex")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TrxIndex { get; set; }

    [JsonPropertyName("enableTelemetry")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EnableTelemetry { get; set; }

    [JsonPropertyName("slicePair")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SlicePair { get; set; }

    [JsonPropertyName("networkUsername")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NetworkUsername { get; set; }

    /// <summary>
    /// Written in plain text into the configuration JSON whenever it is set. Only null keeps it out
    /// of the output.
    /// </summary>
    [JsonPropertyName("networkPassword")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NetworkPassword { get; set; }

    [JsonPropertyName("civDataPort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CivDataPort { get; set; }
}
