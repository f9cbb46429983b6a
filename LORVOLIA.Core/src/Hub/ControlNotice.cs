using System.Text.Json.Serialization;
using LORVOLIA.Contracts.Protocol;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// A short notice a group pushes to its control clients, such as "control_arbitration" when the
/// master changes.
/// </summary>
public sealed class ControlNotice : Message
{
    public override string Type => "ptt.v1.notice";

    [JsonPropertyName("notice")]
    public string Notice { get; init; } = string.Empty;

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    public static ControlNotice Create(string notice) => new() { Notice = notice };
}
