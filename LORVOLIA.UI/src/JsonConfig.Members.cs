using System.Text.Json;
using LORVOLIA.Contracts.Configuration;

/// <summary>Where and how the client keeps its own settings.</summary>
public static partial class JsonConfig
{
    /// <summary>The client settings file in the user's application data folder.</summary>
    public static string ClientPath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORVOLIA", "LORVOLIA.UI.json");

    public static void SaveClient(LorvoLiaClientConfiguration configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClientPath)!);
        File.WriteAllText(ClientPath, JsonSerializer.Serialize(configuration, _serializerOptions));
    }
}
