using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol;

/// <summary>
/// The first frame a client sends on the management or control WebSocket.
/// </summary>
public class HelloMessage : Message
{
    public override string Type => ProtocolMessageTypes.Hello;

    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; set; } = string.Empty;

    [JsonPropertyName("client")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("clientVersion")]
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>True for an observer that only listens and never becomes master.</summary>
    [JsonPropertyName("noRegister")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NoRegister { get; set; }

    [JsonPropertyName("receiveSignal")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReceiveSignal { get; set; }

    [JsonPropertyName("auth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HelloAuthInfo? Auth { get; set; }
}

/// <summary>
/// Password proof in a hello: an HMAC-SHA256 keyed with the password over "timestamp:nonce".
/// </summary>
public class HelloAuthInfo
{
    [JsonPropertyName("scheme")]
    public string Scheme { get; set; } = ProtocolConstants.AuthSchemes.Password;

    /// <summary>Unix time in milliseconds when the proof was made.</summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    [JsonPropertyName("proof")]
    public string Proof { get; set; } = string.Empty;
}

/// <summary>
/// Makes and checks <see cref="HelloAuthInfo"/> proofs; a proof is good for five minutes either way
/// of the server clock and only once.
/// </summary>
public static class HelloAuthProof
{
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    private static readonly ConcurrentDictionary<string, long> SeenNonces = new(StringComparer.Ordinal);

    public static HelloAuthInfo Create(string password, DateTime utcNow)
    {
        var timestamp = new DateTimeOffset(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        return new HelloAuthInfo { Timestamp = timestamp, Nonce = nonce, Proof = ComputeProof(password, timestamp, nonce) };
    }

    public static string ComputeProof(string password, long timestamp, string nonce) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes($"{timestamp}:{nonce}")));

    public static bool HasProof(HelloMessage hello) => !string.IsNullOrEmpty(hello.Auth?.Proof);

    public static bool Verify(string password, HelloAuthInfo? auth, DateTime utcNow)
    {
        if (auth is null || string.IsNullOrEmpty(auth.Nonce) ||
            !string.Equals(auth.Scheme, ProtocolConstants.AuthSchemes.Password, StringComparison.Ordinal))
            return false;
        var now = new DateTimeOffset(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        if (Math.Abs(now - auth.Timestamp) > (long)MaxClockSkew.TotalMilliseconds)
            return false;
        var expected = Encoding.ASCII.GetBytes(ComputeProof(password, auth.Timestamp, auth.Nonce));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(auth.Proof)))
            return false;
        // Forget nonces older than the skew window, then accept this one only if it is new.
        foreach (var (seen, at) in SeenNonces)
            if (now - at > 2 * (long)MaxClockSkew.TotalMilliseconds)
                SeenNonces.TryRemove(seen, out _);
        return SeenNonces.TryAdd(auth.Nonce, now);
    }
}
