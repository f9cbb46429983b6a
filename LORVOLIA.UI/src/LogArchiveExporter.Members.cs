using System.Text.Json;
using System.Text.Json.Nodes;
using LORVOLIA.Contracts.Security;

/// <summary>Members of <see cref="LogArchiveExporter"/> that its other part uses and no part held.</summary>
public sealed partial class LogArchiveExporter
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Stages this client's own files: its settings with the secrets blanked, and with
    /// <paramref name="kind"/> the sender's contact details.
    /// </summary>
    private void AddLocalFiles(string directory, LogKind? kind = null)
    {
        if (kind is not null)
        {
            File.WriteAllText(Path.Combine(directory, "contact.json"), JsonSerializer.Serialize(kind, Indented));
            return;
        }

        var settings = JsonSerializer.SerializeToNode(_configuration)!;
        SupportBundleRedaction.RedactSecrets(settings);
        File.WriteAllText(Path.Combine(directory, "client-settings.json"), settings.ToJsonString(Indented));
    }
}
