/*
 * Shared System.Text.Json options: camelCase names, indented output, case-insensitive reading,
 * reflection-based type resolution.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

public static partial class JsonConfig
{
    private static readonly JsonSerializerOptions _serializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };
}
