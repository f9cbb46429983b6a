using System.Text.Json;
using LORVOLIA.Contracts.RuntimeConfig;

/// <summary>
/// The client's runtime configuration (update-check endpoint, country list) from
/// <c>lorvolia.runtime.json</c> beside the program, read once; defaults when the file is missing.
/// </summary>
public static partial class ViewLog
{
    private static readonly Lazy<RuntimeConfiguration> Runtime = new(() =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "lorvolia.runtime.json");
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<RuntimeConfiguration>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Runtime configuration {0} could not be read", path);
            return new();
        }
    });

    public static RuntimeConfiguration GetInstance() => Runtime.Value;

    public static RuntimeConfiguration Instance() => Runtime.Value;

    public static RuntimeConfiguration GetEndpointConfiguration() => Runtime.Value;
}
