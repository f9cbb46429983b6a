using System.Reflection;
using System.Text.Json.Serialization;

/// <summary>
/// The wire name of a property of a Contracts message type, read from its [JsonPropertyName], so
/// the clients read the same names that the service writes.
/// </summary>
internal static class ProtocolNames
{
    public static string Of<T>(string property) =>
        ((JsonPropertyNameAttribute)Attribute.GetCustomAttribute(typeof(T).GetProperty(property)!, typeof(JsonPropertyNameAttribute), true)!).Name;
}
