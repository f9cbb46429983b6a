using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LORVOLIA.Contracts.Protocol;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Services;

/// <summary>
/// Protokoll-handshake för en klient som just ansluter, gemensam för både banans och managementens
/// WebSocket-endpoint. Klienten måste skicka <see cref="HelloMessage"/> som första text-frame; värden
/// som förkastas förklaras med en Error-frame och connection stängs.
/// </summary>
public static class WebSocketHandshake
{
    /// <summary>Maximal tid klienten får på sig att skicka sin inledande Hello-frame innan vi avbryter.</summary>
    public const int HelloTimeoutSeconds = 10;

    /// <summary>
    /// Maximal storlek på ett INKOMMANDE WS-meddelande som buffras i minne (1 MB). Större meddelanden
    /// avbryts utan att buffras vidare, så att en klient inte kan tvinga servern att allokera godtyckligt
    /// mycket minne.
    /// </summary>
    public const int MaxInboundMessageBytes = 1_048_576;

    /// <summary>
    /// How long a close waits for the peer's close frame, so a peer that never answers cannot hold
    /// a shutdown.
    /// </summary>
    public static CancellationToken CloseGrace() => new CancellationTokenSource(TimeSpan.FromSeconds(2)).Token;

    /// <summary>
    /// Väntar på första text-frame, försöker tolka som Hello och returnerar en
    /// <see cref="HelloMessage"/> om klienten skickade giltigt Hello-meddelande. Returnerar
    /// <c>null</c> om klienten stängde uppkopplingen, skickade fel frame-typ eller misslyckades med
    /// JSON-deserialiseringen. Anroparen ska i de fallen förklara felet (om möjligt) och stänga.
    /// </summary>
    public static async Task<HelloMessage?> ReadHelloAsync(
        WebSocket ws,
        JsonSerializerOptions json,
        ILogger logger,
        CancellationToken ct)
    {
        // Linked to the caller's token so either the 10-second Hello limit or caller cancellation
        // ends the wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(HelloTimeoutSeconds));

        var buffer = new byte[4096];
        string? text;
        try
        {
            text = await ReadTextMessageAsync(ws, buffer, timeoutCts.Token);
            if (text is null)
            {
                logger.LogDebug("WS handshake: klienten stängde innan Hello kom");
                return null;
            }
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            logger.LogDebug("WS handshake: timeout (10s) på Hello");
            return null;
        }

        logger.LogTrace("WS handshake: tar emot first frame, {Len} tecken", text.Length);

        // Snabb diskriminering mot Hello-typen så vi inte försöker deserialisera t.ex. ett råd-svar som Hello.
        try
        {
            // A peek at "type" before the typed deserialize, so a JSON object of another message
            // type is rejected rather than loosely bound to HelloMessage; a non-string "type"
            // makes GetString throw InvalidOperationException, which this catch does not handle.
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("type", out var typeProp) ||
                !string.Equals(typeProp.GetString(), ProtocolMessageTypes.Hello, StringComparison.Ordinal))
            {
                logger.LogDebug("WS handshake: första frame var inte Hello");
                return null;
            }

            // May still return null for the literal JSON "null", which ValidateHello treats as a
            // missing Hello.
            var hello = JsonSerializer.Deserialize<HelloMessage>(text, json);
            return hello;
        }
        catch (JsonException jex)
        {
            logger.LogDebug(jex, "WS handshake: kunde inte parsa Hello");
            return null;
        }
    }

    /// <summary>
    /// Läser nästa meddelande från <paramref name="ws"/> i protokoll-ramen: en full text- ELLER
    /// binary-frame (continuation-frames sammanfogas). Returnerar
    /// <c>null</c> om anslutningen stängs eller meddelandet överskrider <see cref="MaxInboundMessageBytes"/>,
    /// en <see cref="InboundMessage"/> med <c>Text</c> del vid text-frame och med <c>Binary</c> del vid binary-frame.
    /// </summary>
    public static async Task<InboundMessage?> ReadMessageAsync(
        WebSocket ws,
        byte[] buffer,
        CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var isBinary = false;
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                // Answering the peer's close completes the close handshake; a failure here is
                // swallowed because the connection is ending and null is returned either way.
                if (ws.State == WebSocketState.CloseReceived)
                    try { await ws.CloseOutputAsync(r.CloseStatus ?? WebSocketCloseStatus.NormalClosure, r.CloseStatusDescription ?? string.Empty, CancellationToken.None); } catch { }
                return null;
            }
            // The type is taken only from the first frame of a message, since continuation frames
            // carry the same type and the first one decides Text or Binary.
            if (ms.Length == 0)
                isBinary = r.MessageType == WebSocketMessageType.Binary;
            // Checked before writing, so a message is capped at exactly 1_048_576 bytes; one byte
            // over returns null and discards what was read, without draining the rest of the frame
            // from the socket.
            if (ms.Length + r.Count > MaxInboundMessageBytes)
                return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage)
                return isBinary
                    ? new InboundMessage(Text: null, Binary: ms.ToArray())
                    : new InboundMessage(Text: Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length), Binary: null);
        }
    }

    /// <summary>
    /// Läser nästa fullständiga text-meddelande från <paramref name="ws"/> (continuation-frames sammanfogas).
    /// Binary-frames hoppas över. Returnerar <c>null</c> om anslutningen stängs eller meddelandet
    /// överskrider <see cref="MaxInboundMessageBytes"/>.
    /// </summary>
    public static async Task<string?> ReadTextMessageAsync(
        WebSocket ws,
        byte[] buffer,
        CancellationToken ct)
    {
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived)
                    try { await ws.CloseOutputAsync(r.CloseStatus ?? WebSocketCloseStatus.NormalClosure, r.CloseStatusDescription ?? string.Empty, CancellationToken.None); } catch { }
                return null;
            }
            if (r.MessageType == WebSocketMessageType.Text)
            {
                // Same cap as ReadMessageAsync, counted in UTF-8 bytes rather than characters.
                if (ms.Length + r.Count > MaxInboundMessageBytes)
                    return null;
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                    return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                continue;
            }
            // Binary-frame: kastas, och när den är komplett nollställs bufferten.
            if (r.EndOfMessage)
                ms.SetLength(0);
        }
    }

    /// <summary>
    /// Validerar ett <see cref="HelloMessage"/> mot protokollversionen och appID:t.
    /// Returnerar <c>null</c> om allt ser ut OK, annars (felkod, felmeddelande) som ska skickas i Error-frame.
    /// </summary>
    public static (string Code, string Message)? ValidateHello(HelloMessage? hello, ILogger? logger = null, string? peerDescription = null)
    {
        if (hello is null)
            return (ProtocolErrorCodes.ProtocolMismatch, "Hello-meddelande saknas eller kunde inte parsas");

        // Kompatibla klienter som ligger en version efter accepteras under en övergångsperiod, men loggas med en varning.
        if (!ProtocolConstants.IsCompatible(hello.ProtocolVersion, out var incompatibleReason, out var isTransition))
        {
            return (ProtocolErrorCodes.ProtocolMismatch, incompatibleReason ?? "Inkompatibel protokollversion");
        }
        if (isTransition && logger is not null)
        {
            // Logging is wrapped so a failing logger cannot turn an accepted Hello into a
            // handshake failure.
            try
            {
                logger.LogWarning(
                    "WS handshake: pågående transition P1→P2: client {Peer} med appName={App} appVersion={Version} " +
                    "sände ProtocolVersion={Schema} (saknar SchemaMajor/SchemaMinor) men klienten lever på N-1-nivå. " +
                    "Acceptera som inaktiv (Board=null) tills klienten uppdateras — bak med telemetri (count, source-par).",
                    peerDescription ?? "?", string.IsNullOrWhiteSpace(hello.AppName) ? "?" : hello.AppName,
                    string.IsNullOrWhiteSpace(hello.AppVersion) ? "?" : hello.AppVersion,
                    hello.ProtocolVersion, "P1-transition-N-1-acceptans");
            }
            catch { /* LogWarning får aldrig krascha handshake */ }
        }

        if (string.IsNullOrWhiteSpace(hello.AppName) || string.IsNullOrWhiteSpace(hello.AppVersion))
            return (ProtocolErrorCodes.ProtocolMismatch, "AppName och AppVersion krävs i Hello");

        return null;
    }

    /// <summary>
    /// Validerar Hello:s auth-fält mot den förväntade lösenfrasen med HMAC-challenge-response.
    /// Returnerar <c>null</c> om allt ser ut OK, annars (felkod, felmeddelande) för Error-frame.
    /// </summary>
    public static (string Code, string Message)? ValidateAuthentication(
        HelloMessage hello,
        string? configuredPassword,
        bool allowObserverWithoutCredentials)
    {
        // With no password configured every client is accepted, including ones that send a proof.
        if (string.IsNullOrWhiteSpace(configuredPassword))
        {
            // Tillåt alltid — nuvarande standardbeteende för lokal utveckling / osäker nätverk.
            return null;
        }

        var isObserver = hello.NoRegister == true;
        var hasProof = HelloAuthProof.HasProof(hello);

        // Observerare kan anslutas utan inloggning när den konfigurerade policyn så säger; de kan inte skicka kommandon ändå
        // (board-ägarskapskontroll i OmRaceControlServer säkerställer det). Olösenkrypterad observerare avvisas annars.
        if (isObserver && allowObserverWithoutCredentials && !hasProof)
        {
            return null;
        }

        if (!hasProof)
        {
            return (ProtocolErrorCodes.AuthRequired,
                "Lösenfras krävs: Hello saknar peerAuth-blocket. Klienten måste konstruera Auth via HelloAuthProof.ComputeProof.");
        }

        // The current UTC time is handed to Verify so expiry is judged against the server clock.
        var now = DateTime.UtcNow;
        if (!HelloAuthProof.Verify(configuredPassword, hello.Auth, now))
        {
            return (ProtocolErrorCodes.AuthFailed, "Felaktig, utgången, ogiltig eller återupprepad lösenfras-bevis (replay)");
        }

        return null;
    }

    /// <summary>Skickar en kompakt Error-frame och stänger sedan WS-ställningen med felkoden som
    /// stängningsorsak. Innan anropet sker ska <see cref="ProtocolOutboundStringGuard.Clip"/> appliceras
    /// på felmeddelanden från andra system (databaser, externa WS-API:er) eftersom en fientlig katalogpost
    /// eller ett kapad externt svar kunde lagra godtyckligt långa fel i exception-meddelanden som
    /// reflekteras i klienten direkt i handshaket.</summary>
    public static async Task SendErrorAndCloseAsync(
        WebSocket ws,
        JsonSerializerOptions json,
        ILogger logger,
        string code,
        string message,
        CancellationToken ct)
    {
        try
        {
            // Sending is skipped unless the socket is still Open, and a failed send is only logged
            // so the close below is always attempted.
            if (ws.State == WebSocketState.Open)
            {
                var err = new ErrorMessage { Code = code, Message = message };
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(err, json));
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "WS handshake: kunde inte skicka Error-frame med kod {Code}", code);
        }

        try
        {
            // The error code doubles as the close description; PolicyViolation is used for every
            // handshake rejection.
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, code, CloseGrace());
        }
        catch (Exception ex2)
        {
            logger.LogDebug(ex2, "WS handshake: close-anrop misslyckades (förväntat om klienten redan stängt)");
        }
    }

    /// <summary>Ett fullständigt inkommande meddelande: antingen text eller binärt innehåll.</summary>
    public readonly record struct InboundMessage(string? Text, byte[]? Binary)
    {
        /// <summary>
        /// Binary wins over Text: a message counts as binary exactly when Binary is set, which
        /// ReadMessageAsync does even for an empty binary message.
        /// </summary>
        public bool IsBinary => Binary is not null;
    }
}
