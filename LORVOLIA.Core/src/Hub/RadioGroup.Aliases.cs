/*
 * Gives RadioGroup's partial files extra names that each lead to one real member, and stores
 * nothing of its own. Field aliases are expression-bodied properties, some with setters, over one
 * backing field, so a write through any name changes what every other name reads. Method aliases
 * call the single implementation with the same arguments. Where an alias takes fewer parameters,
 * it fills in a null CommandCaller or CancellationToken.None. If a real member's signature
 * changes, every alias here that calls it has to change with it.
 */
using System.Collections.Concurrent;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// The other names the parts of <see cref="RadioGroup"/> use for its fields and members. Each one
/// forwards to the single member that <c>RadioGroup.cs</c> (or the fullest part) declares.
/// </summary>
public partial class RadioGroup
{
    // Logger and console writer.
    private ILogger<RadioGroup> logger => _logger;

    // Group configuration.
    private GroupConfiguration _config => _configuration;
    /// <summary>
    /// Both configuration names read _configuration at call time, so if it is replaced, they return
    /// the new one.
    /// </summary>
    private GroupConfiguration _groupConfig => _configuration;

    // Radio handlers by radio id.
    private ConcurrentDictionary<string, IRadioHandler> _handlers => _radios;
    /// <summary>
    /// All four names return the same dictionary instance, so adding or removing through one is
    /// seen through every other name.
    /// </summary>
    private ConcurrentDictionary<string, IRadioHandler> _radioHandlers => _radios;
    private ConcurrentDictionary<string, IRadioHandler> handlers => _radios;
    private ConcurrentDictionary<string, IRadioHandler> RadioHandlers => _radios;

    // Control clients (may become master) and observer clients (never master).
    private ConcurrentDictionary<string, ConnectedClient> _connectedClients => _clients;
    /// <summary>
    /// Maps to _observerClients, a dictionary separate from _clients, not a filtered view of it.
    /// </summary>
    private ConcurrentDictionary<string, ConnectedClient> _serviceClients => _observerClients;

    // Exclusive claims, follow links, monitors, audio streams, bridge and host.
    private RadioClaimRegistry _claims => _radioClaims;
    /// <summary>
    /// The setter writes _followReconcilers, so a dictionary assigned through _reconcilers replaces
    /// the one every other reader sees.
    /// </summary>
    private Dictionary<string, FollowerReconciler> _reconcilers { get => _followReconcilers; set => _followReconcilers = value; }
    private ConnectionMonitor _healthMonitor => _connectionMonitor;
    private ControlAudioStreams _controlAudioStreams => _audioStreams;
    /// <summary>
    /// _wsHost and _wsServer both read and write _webSocketHost; setting either one to null clears
    /// the host for every name.
    /// </summary>
    private KestrelWebSocketHost? _wsHost { get => _webSocketHost; set => _webSocketHost = value; }
    private KestrelWebSocketHost? _wsServer { get => _webSocketHost; set => _webSocketHost = value; }

    // Run state, master and locks.
    private bool _isRunning { get => _running; set => _running = value; }
    /// <summary>
    /// _runCts, disposeCts and _linkedCts are one field; only _linkedCts can replace it, and the
    /// other two then return the new source.
    /// </summary>
    private CancellationTokenSource? _runCts => _cts;
    private CancellationTokenSource? disposeCts => _cts;
    private CancellationTokenSource? _linkedCts { get => _cts; set => _cts = value; }
    /// <summary>
    /// Writing _currentMasterId sets _masterClientId, and MasterId reads the same field without a
    /// setter.
    /// </summary>
    private string? _currentMasterId { get => _masterClientId; set => _masterClientId = value; }
    private string? MasterId => _masterClientId;
    /// <summary>
    /// _masterLock is the same object as _stateLock, so locking either one excludes holders of the
    /// other, and nesting both on one thread re-enters one monitor.
    /// </summary>
    private object _masterLock => _stateLock;
    /// <summary>
    /// Reads the group-password flag and adds no logic of its own.
    /// </summary>
    private bool RequiresAuthentication => IsGroupPasswordRequired;

    // Radio lookups and responses.
    private bool TryGetRadio(string? radioId, out IRadioHandler radio) => TryGetHandler(radioId!, out radio!);
    private bool _TryGetRadio(string? radioId, out IRadioHandler radio) => TryGetHandler(radioId!, out radio!);
    private bool TryGetRadioHandler(string? radioId, out IRadioHandler radio) => TryGetHandler(radioId!, out radio!);
    private bool TryGetRadioById(string? radioId, out IRadioHandler radio) => TryGetHandler(radioId!, out radio!);
    /// <summary>
    /// All three names build the same response through RadioNotFoundResponse.
    /// </summary>
    private static ResponseMessage CreateRadioNotFoundResponse(RequestMessage request) => RadioNotFoundResponse(request);
    private static ResponseMessage _CreateRadioNotFoundResponse(RequestMessage request) => RadioNotFoundResponse(request);
    private static ResponseMessage RadioNotFound(RequestMessage request) => RadioNotFoundResponse(request);
    /// <summary>
    /// Four names for FromCommandResult that pass the id, radioId and result through unchanged.
    /// </summary>
    private static ResponseMessage CreateCommandResponse(string id, string? radioId, CommandResult result) => FromCommandResult(id, radioId!, result);
    private static ResponseMessage _CreateCommandResponse(string id, string? radioId, CommandResult result) => FromCommandResult(id, radioId!, result);
    private static ResponseMessage ToResponse(string id, string? radioId, CommandResult result) => FromCommandResult(id, radioId!, result);
    private static ResponseMessage ToRadioCommandResponse(string id, string? radioId, CommandResult result) => FromCommandResult(id, radioId!, result);
    /// <summary>
    /// A null code becomes ErrorCodes.InternalError, and a null message becomes an empty string.
    /// Example: ErrorResponse(r, null, null) yields an InternalError response with empty message
    /// text.
    /// </summary>
    private static ResponseMessage ErrorResponse(RequestMessage request, string? code, string? message) => MakeErrorResponse(request, code ?? ErrorCodes.InternalError, message ?? string.Empty);

    // Request parameters.
    private static ParamResult TryGetParam<T>(Dictionary<string, object>? parameters, string name, out T value) => GetParam(parameters, name, out value);
    private static ParamResult _TryGetParam<T>(Dictionary<string, object>? parameters, string name, out T value) => GetParam(parameters, name, out value);
    private static ParamResult TryReadParameter<T>(Dictionary<string, object>? parameters, string name, out T value) => GetParam(parameters, name, out value);
    private static ParamResult TryGetRequiredParam<T>(Dictionary<string, object>? parameters, string name, out T value) => GetParam(parameters, name, out value);
    /// <summary>
    /// Four names for ValidationError, each taking the parameter name and a description of the
    /// expected value.
    /// </summary>
    private static ResponseMessage InvalidParam(RequestMessage request, string name, string expected) => ValidationError(request, name, expected);
    private static ResponseMessage InvalidParams(RequestMessage request, string name, string expected) => ValidationError(request, name, expected);
    private static ResponseMessage CreateInvalidParameterResponse(RequestMessage request, string name, string expected) => ValidationError(request, name, expected);
    private static ResponseMessage _CreateInvalidParamResponse(RequestMessage request, string name, string expected) => ValidationError(request, name, expected);

    // Serialising and sending.
    private byte[]? SerializeMessage(ConnectedClient client, Message message) => TrySerializeForClient(client, message);
    private byte[]? SerializeCached(ConnectedClient client, Message message) => TrySerializeForClient(client, message);
    private byte[]? SerializeForClient(ConnectedClient client, Message message) => TrySerializeForClient(client, message);
    private byte[]? Serialize(ConnectedClient client, Message message) => TrySerializeForClient(client, message);
    private byte[] Serialize(Message message) => SerializeMessage(message);
    /// <summary>
    /// The two SendAsync overloads are chosen by argument type: a Message goes to SendMessageAsync
    /// and raw bytes to SendToClientAsync. SendLockedAsync takes a separate path through
    /// SendBytesAsync.
    /// </summary>
    private Task SendAsync(ConnectedClient client, Message message, CancellationToken ct) => SendMessageAsync(client, message, ct);
    private Task SendAsync(ConnectedClient client, byte[] bytes, CancellationToken ct) => SendToClientAsync(client, bytes, ct);
    private Task SendLockedAsync(ConnectedClient client, byte[] bytes, CancellationToken ct) => SendBytesAsync(client, bytes, ct);
    /// <summary>
    /// Sends one message to a given set of clients; _BroadcastMessageAsync instead hands the
    /// message to BroadcastAsync, which picks its own recipients.
    /// </summary>
    private Task SendToClientsAsync(IEnumerable<ConnectedClient> clients, Message message, CancellationToken ct) => BroadcastToClientsAsync(clients, message, ct);
    private Task _BroadcastMessageAsync(Message message, CancellationToken ct) => BroadcastAsync(message, ct);
    /// <summary>
    /// Passes no token, so the flush cannot be cancelled through this name.
    /// </summary>
    private Task DrainSignalQueueAsync(ConnectedClient client) => FlushPendingSignalsAsync(client);

    // State broadcasts.
    private void QueueStateBroadcast(BroadcastScope scope, IReadOnlyCollection<ConnectedClient>? clients) => _ = BroadcastStateAsync(scope, clients);
    /// <summary>
    /// Unlike QueueStateBroadcast, these two return the task, so callers can await the broadcast.
    /// </summary>
    private Task BroadcastRadioStateAsync(BroadcastScope scope, IReadOnlyCollection<ConnectedClient>? clients) => BroadcastStateAsync(scope, clients);
    private Task BroadcastRadioStatusAsync(BroadcastScope scope, IReadOnlyCollection<ConnectedClient>? clients) => BroadcastStateAsync(scope, clients);
    /// <summary>
    /// Passes scope, token and clients in the same order to _BroadcastStateAsync.
    /// </summary>
    private Task BroadcastStateCoreAsync(BroadcastScope scope, CancellationToken ct, IReadOnlyCollection<ConnectedClient>? clients) => _BroadcastStateAsync(scope, ct, clients);
    /// <summary>
    /// Sends the state for one client and scope through FlushStateToClientAsync.
    /// </summary>
    private Task _SendStateAsync(ConnectedClient client, BroadcastScope scope, CancellationToken ct) => FlushStateToClientAsync(client, scope, ct);
    /// <summary>
    /// Static, so it depends only on the scope and the state list it is given.
    /// </summary>
    private static Dictionary<string, List<string>> BuildProtocolChanges(BroadcastScope scope, IReadOnlyList<LORVOLIA.Contracts.Radio.RadioState> states) => MapChangedPropertiesByRadio(scope, states);

    // Requests and messages from clients.
    private Task ProcessClientMessageAsync(ConnectedClient client, string json, CancellationToken ct) => HandleMessageAsync(client, json, ct);
    /// <summary>
    /// Every request alias ends here; the ! only changes the declared nullability of RouteRequest's
    /// result, which is passed on as is.
    /// </summary>
    private async Task<ResponseMessage> ProcessRequestAsync(RequestMessage request, CommandCaller caller, CancellationToken ct) => (await RouteRequest(request, caller, ct))!;
    private Task<ResponseMessage> HandleCommandAsync(RequestMessage request, CommandCaller caller, CancellationToken ct) => ProcessRequestAsync(request, caller, ct);
    private Task<ResponseMessage> ProcessCommandAsync(RequestMessage request, CommandCaller caller, CancellationToken ct) => ProcessRequestAsync(request, caller, ct);
    /// <summary>
    /// Matches the host's client callback shape (socket, context, token) and swaps the first two
    /// arguments for HandleClientAsync.
    /// </summary>
    private Task HandleWebSocketAsync(WebSocket webSocket, HttpContext context, CancellationToken ct) => HandleClientAsync(context, webSocket, ct);
    /// <summary>
    /// Matches the host's plain-request callback shape (context, token).
    /// </summary>
    private Task HandleHttpRequestAsync(HttpContext context, CancellationToken ct) => HandleStatusRequestAsync(context, ct);
    /// <summary>
    /// Matches the host's allow-check shape, IPAddress to bool.
    /// </summary>
    private bool IsOpenFloorConnectionAllowed(System.Net.IPAddress address) => IsRemoteClientAllowed(address);

    // RouteRequest's checks before it picks a handler.

    // Radio events, followers and console.
    private void OnRadioConnectionStateChanged(object? sender, Adapters.ConnectionStateChangedEventArgs e) => OnHandlerStateChanged(sender, e);
    /// <summary>
    /// Both names call DisposeFollowerAsync with the same reconciler.
    /// </summary>
    private Task StopFollowerAsync(FollowerReconciler follower) => DisposeFollowerAsync(follower);
    private Task StopReconcilerAsync(FollowerReconciler follower) => DisposeFollowerAsync(follower);
    /// <summary>
    /// GetDependentRadioIds and GetSiblingFollowers return the same sequence from GetFollowersOf
    /// for a leading radio id.
    /// </summary>
    private IEnumerable<string> GetDependentRadioIds(string leadingId) => GetFollowersOf(leadingId);
    private IEnumerable<string> GetSiblingFollowers(string leadingId) => GetFollowersOf(leadingId);
    private bool IsFollowerRadio(string radioId) => IsFollower(radioId);
    /// <summary>
    /// ProjectState and CopyState both return whatever ApplyOutputBoundary returns for the state.
    /// </summary>
    private LORVOLIA.Contracts.Radio.RadioState ProjectState(LORVOLIA.Contracts.Radio.RadioState state) => ApplyOutputBoundary(state);
    private LORVOLIA.Contracts.Radio.RadioState CopyState(LORVOLIA.Contracts.Radio.RadioState state) => ApplyOutputBoundary(state);
    private string? GetBridgeController(string radioId) => GetBridgeControlledBy(radioId);
    /// <summary>
    /// Both names return the same bool from IsSignalReadForRadio.
    /// </summary>
    private bool IsSignalEnabled(string radioId) => IsSignalReadForRadio(radioId);
    private bool GetSignalReading(string radioId) => IsSignalReadForRadio(radioId);
    /// <summary>
    /// Returns null when GetVfoFrequencyOffsetConfig finds no offset configuration for that radio
    /// and VFO.
    /// </summary>
    private VfoFrequencyOffsetConfiguration? GetVfoFrequencyOffset(string radioId, string vfo) => GetVfoFrequencyOffsetConfig(radioId, vfo);
    /// <summary>
    /// Forwards to IsListedPropertiesOnly with the same list of changed property names.
    /// </summary>
    private bool IsSignalOnlyChange(IReadOnlyList<string> changedProperties) => IsListedPropertiesOnly(changedProperties);
    /// <summary>
    /// Forwards the message and both colours unchanged to LogToConsole.
    /// </summary>
    private void _WriteConsoleBanner(string message, ConsoleColor levelColor, ConsoleColor messageColor) => LogToConsole(message, levelColor, messageColor);

    // RouteRequest's names for the per-action handlers. ControlActions are answered before its
    // chain is reached, so whatever action a name stood for, it hands the request back to the
    // dispatcher, which reads request.Action itself.
    private ResponseMessage cvk(RequestMessage r) => DispatchNow(r, null) ?? UnknownAction(r);
    private ResponseMessage cvl(RequestMessage r) => DispatchNow(r, null) ?? UnknownAction(r);
    private ResponseMessage cvi(RequestMessage r) => DispatchNow(r, null) ?? UnknownAction(r);
    private ResponseMessage cvj(RequestMessage r) => DispatchNow(r, null) ?? UnknownAction(r);
    private ResponseMessage fyv(RequestMessage r, CommandCaller c) => DispatchNow(r, c) ?? UnknownAction(r);
    /// <summary>
    /// The asynchronous forms all go to DispatchOrUnknownAsync, passing null where no caller is
    /// taken and CancellationToken.None where no token is taken.
    /// </summary>
    private Task<ResponseMessage> cvi(RequestMessage r, CommandCaller c, CancellationToken ct) => DispatchOrUnknownAsync(r, c, ct);
    private Task<ResponseMessage> cvi(RequestMessage r, CommandCaller c) => DispatchOrUnknownAsync(r, c, CancellationToken.None);
    /// <summary>
    /// cvi, cvj, cvk and cvl each exist as both synchronous and asynchronous overloads, told apart
    /// by their parameter lists.
    /// </summary>
    private Task<ResponseMessage> cvi(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvj(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvk(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvl(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvm(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvn(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvo(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvp(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvq(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvr(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvs(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvt(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvu(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvv(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvw(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvx(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvy(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cvz(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cwa(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cwb(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    private Task<ResponseMessage> cwc(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
    /// <summary>
    /// Like each overload above it, this one differs only in name and reaches the same dispatcher.
    /// </summary>
    private Task<ResponseMessage> cwd(RequestMessage r, CancellationToken ct) => DispatchOrUnknownAsync(r, null, ct);
}
