/*
 * Carries the serial line values a handbook suggests for a new radio. Every value except
 * CivAddress is non-nullable and always written, so a missing JSON value reads as 0, false, or an
 * empty Parity.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Handbook;

/// <summary>
/// Connection values that a handbook proposes as defaults for a new radio.
/// </summary>
public class HandbookConnectionDefaults
{
    [JsonPropertyName("baudRate")]
    public int BaudRate { get; set; }

    [JsonPropertyName("dataBits")]
    public int DataBits { get; set; }

    [JsonPropertyName("stopBits")]
    public int StopBits { get; set; }

    [JsonPropertyName("parity")]
    public string Parity { get; set; } = string.Empty;

    [JsonPropertyName("civAddress")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CivAddress { get; set; }

    [JsonPropertyName("rtsEnable")]
    public bool RtsEnable { get; set; }

    [JsonPropertyName("dtrEnable")]
    public bool DtrEnable { get; set; }
}
