/*
 * Hosts one radio group at runtime: it keeps the group's radio handlers, its controlling and
 * observer clients, and the JSON options used to encode every outgoing message. Radio state-change
 * events enter through OnRadioStateChanged, which sends signal-only changes to each interested
 * client's signal queue and turns any other change into a state broadcast scoped to that radio.
 * Every event then goes on to follower sync, activity tracking and the bridge. Configuration
 * updates and the reduce-bandwidth switch both end by recomputing which radios read signal. TX
 * audio claims are gated by radio ownership, the master client and the radio's own readiness, and
 * diagnostics run as background tasks that return to the caller at once.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LORVOLIA.Core.Services;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// A Radio Group — singleton runtime host for one group.
/// Directly manages radios, immediately distributes state events to connected clients.
/// </summary>
public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    private readonly ILogger<RadioGroup> _logger;
    private GroupConfiguration _configuration;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IRadioHandler> _radios = new();
    private readonly Action<string, string, ConsoleColor?, ConsoleColor?>? _writeConsoleLogLine;
    private readonly ConcurrentDictionary<string, ConnectedClient> _clients = new();
    private readonly ConcurrentDictionary<string, ConnectedClient> _observerClients = new();
    private readonly ConnectionMonitor _connectionMonitor;
    private readonly JsonSerializerOptions _jsonOptions;
    private KestrelWebSocketHost? _webSocketHost;

    /// <summary>
    /// Any recorded owner for a radio makes TryClaimTxAudio refuse TX audio on that radio,
    /// whichever client asks.
    /// </summary>
    private readonly RadioClaimRegistry _radioClaims = new();
    private readonly ControlAudioStreams _audioStreams;

    /// <summary>
    /// These are not readonly, so the follow maps can be replaced as whole objects; _followLock is
    /// the lock object that sits beside them.
    /// </summary>
    private Dictionary<string, FollowLink> _followLinks = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, FollowerReconciler> _followReconcilers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _followLock = new();

    private readonly Dictionary<string, DateTime> _lockTimestamps = new();
    /// <summary>
    /// Starts at 2000 ms, and SetOwnershipCooldown never lowers it below that value.
    /// </summary>
    private int _lockDurationMs = 2000;
    private readonly ConcurrentDictionary<string, DateTime> _assignmentDecisionTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _assignmentMarkerLock = new();
    private Func<RadioConfiguration, CancellationToken, Task<IRadioHandler>>? _radioHandlerFactory;
    private CancellationTokenSource? _cts;
    private string? _masterClientId;
    /// <summary>
    /// Volatile so IsRunning can read it from any thread without taking a lock.
    /// </summary>
    private volatile bool _running;
    private readonly GroupBridgeFactory? _bridgeFactory;
    private IGroupBridge? _groupBridge;
    /// <summary>
    /// Volatile because event-handler threads read it through IsSignalReadForRadio while
    /// SetReduceBandwidth or UpdateConfiguration may be writing it.
    /// </summary>
    private volatile bool _reduceBandwidth;

    /// <summary>
    /// Zero means no management port; ManagementPort turns zero into null.
    /// </summary>
    private volatile int _managementPort;
    private readonly System.Net.IPAddress _bindAddress;
    private readonly string _bindAddressPolicy;
    private long _observedPort;

    private bool IsGroupPasswordRequired
    {
        get
        {
            return AuthenticationRules.IsGroupPasswordRequired(_configuration.Authentication);
        }
    }

    private string? GroupPassword
    {
        get
        {
            // Returns a password only when the rules say one is required, and at that point
            // Authentication is assumed non-null.
            return IsGroupPasswordRequired ? _configuration.Authentication!.Password : null;
        }
    }

    private int? ManagementPort => _managementPort > 0 ? _managementPort : null;

    public string GroupId => _configuration.Id;
    public string GroupName => _configuration.Name;
    public int Port => _configuration.ControlPort;
    public bool IsRunning => _running;
    public string? MasterClientId => _masterClientId;

    /// <summary>
    /// The TCP port this group's management bridge binds for this process
    /// lifetime — <c>null</c> when no bridge is wired.
    /// </summary>
    public int? BridgeTcpPort => _groupBridge?.Port;

    public Func<RadioConfiguration, CancellationToken, Task<IRadioHandler>>? RadioHandlerFactory
    {
        get
        {
            return _radioHandlerFactory;
        }
        set
        {
            _radioHandlerFactory = value;
        }
    }

    /// <summary>
    /// A missing bind address falls back to loopback and a blank policy falls back to the
    /// loopback-enforced policy. The connection monitor gets a no-op logger when no factory is
    /// given. Log levels are applied before the audio streams are built, and followers are rebuilt
    /// last so they match the initial configuration.
    /// </summary>
    public RadioGroup(
        ILogger<RadioGroup> logger,
        GroupConfiguration config,
        bool authRequired = false,
        Action<string, string, ConsoleColor?, ConsoleColor?>? writeConsoleLogLine = null,
        GroupBridgeFactory? bridgeFactory = null,
        ILoggerFactory? loggerFactory = null,
        System.Net.IPAddress? bindAddress = null,
        string? bindAddressPolicy = null)
    {
        _logger = logger;
        _configuration = config;
        _writeConsoleLogLine = writeConsoleLogLine;
        _bridgeFactory = bridgeFactory;
        _bindAddress = bindAddress ?? System.Net.IPAddress.Loopback;
        _bindAddressPolicy = string.IsNullOrWhiteSpace(bindAddressPolicy) ? LORVOLIA.Core.Configuration.HostConfiguration.BindAddressPolicyLoopbackEnforced : bindAddressPolicy!;
        _connectionMonitor = new ConnectionMonitor(loggerFactory?.CreateLogger<ConnectionMonitor>() ?? NullLoggerFactory.Instance.CreateLogger<ConnectionMonitor>());
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        };
        ApplyLogLevelConfiguration();
        // The lookup delegate returns null for an unknown radio id, and each TX claim goes through
        // TryClaimTxAudio.
        _audioStreams = new ControlAudioStreams(
            _logger,
            GroupId,
            radioId => _radios.TryGetValue(radioId, out var r) ? r : null,
            TryClaimTxAudio,
            SendTxAudioAsync,
            CaptureSignalAudioAsync);
        RebuildFollowers();
    }

    /// <summary>
    /// Membership is ordinal, so "metering.get" with different casing is not in the set.
    /// </summary>
    private static readonly HashSet<string> s_meteringCommandTypes = new(StringComparer.Ordinal)
    {
        "Metering.Get", "Metering.Subscribe", "Metering.Unsubscribe",
        "Metering.SubscribeBatch", "Metering.UnsubscribeBatch", "Metering.GetBatch",
    };

    /// <summary>
    /// Echoes the request Id so the client can match the failure to its request.
    /// </summary>
    private static ResponseMessage MakeErrorResponse(RequestMessage request, string code, string message) => new()
    {
        Id = request.Id,
        Success = false,
        Error = new ErrorInfo { Code = code, Message = message },
    };

    /// <summary>
    /// Only TX needs a claim, so any other direction passes at once. TX is refused when the radio
    /// has an owner, when a master client exists and is someone else, when the radio is unknown, or
    /// when its state says it cannot accept TX audio. For example, with master "A", client "B" gets
    /// false.
    /// </summary>
    private bool TryClaimTxAudio(string radioId, ControlAudioDirection direction, string clientId)
    {
        if (direction != ControlAudioDirection.Tx)
        {
            return true;
        }

        try
        {
            if (_radioClaims.GetOwner(radioId) != null)
            {
                return false;
            }

            // Copied once so both the null test and the comparison see the same value if the
            // master changes meanwhile.
            var masterClientId = _masterClientId;
            if (masterClientId != null && !string.Equals(masterClientId, clientId, StringComparison.Ordinal))
            {
                return false;
            }

            if (!TryGetRadio(radioId, out var radio) || radio == null)
            {
                return false;
            }

            // Any exception from these checks is logged and turned into a refusal, so the caller
            // only ever sees true or false.
            return radio.ReadState<bool>(CanAcceptTxAudio);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TX audio claim check failed for group {GroupId}, radio {RadioId}, client {ClientId}", GroupId, radioId, clientId);
            return false;
        }
    }

    private void QueueSignal(ConnectedClient client, string radioId)
    {
        try
        {
            // A drain task starts only when QueueSignal returns true, and it is not awaited; when
            // QueueSignal returns false, no new drain is started.
            if (client.QueueSignal(radioId))
            {
                _ = DrainSignalQueueAsync(client);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to queue signal for radio {RadioId} to client {ClientId}", radioId, client.ClientId);
        }
    }

    /// <summary>
    /// sMeter is always present, while each optional reading is added only when it has a value, so
    /// absent readings are left out of the JSON instead of written as null.
    /// </summary>
    private static Dictionary<string, object> BuildMeteringPayload(MeteringState metering)
    {
        var payload = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["sMeter"] = metering.SMeter,
        };
        if (metering.SignalDbm is float signalDbm)
        {
            payload["signalDbm"] = signalDbm;
        }
        if (metering.SMeterMeter is float sMeterMeter)
        {
            payload["sMeterMeter"] = sMeterMeter;
        }
        if (metering.SMeterSub is int sMeterSub)
        {
            payload["sMeterSub"] = sMeterSub;
        }
        if (metering.SMeterMeterSub is float sMeterMeterSub)
        {
            payload["sMeterMeterSub"] = sMeterMeterSub;
        }
        if (metering.SignalDbmSub is float signalDbmSub)
        {
            payload["signalDbmSub"] = signalDbmSub;
        }
        return payload;
    }

    private byte[] SerializeMessage(Message message)
    {
        // The runtime type is passed so properties of the derived message class are written, not
        // only those declared on Message.
        return JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), _jsonOptions);
    }

    /// <summary>
    /// Returns null on failure so the caller can skip this client; only the exception message is
    /// logged, not the stack.
    /// </summary>
    private byte[]? TrySerializeForClient(ConnectedClient client, Message message)
    {
        try
        {
            return SerializeMessage(message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to serialize message for client {ClientId}: {Error}", client.ClientId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The configuration is swapped first so the log levels, followers and signal flags that follow
    /// are all computed from it. A null reduceBandwidth keeps the current setting, and signal
    /// reading is refreshed either way because per-radio ReceiveSignal values may have changed.
    /// </summary>
    public void UpdateConfiguration(GroupConfiguration config, bool? reduceBandwidth = null)
    {
        _configuration = config;
        ApplyLogLevelConfiguration();
        RebuildFollowers();
        if (reduceBandwidth.HasValue)
        {
            ApplyReduceBandwidth(reduceBandwidth.Value);
        }
        RefreshSignalReading();
    }

    public void SetOwnershipCooldown(int cooldownMs)
    {
        // A request of 500 becomes 2000 and a request of 5000 stays 5000.
        _lockDurationMs = Math.Max(2000, cooldownMs);
    }

    public void SetReduceBandwidth(bool reduce)
    {
        ApplyReduceBandwidth(reduce);
        RefreshSignalReading();
    }

    private void ApplyReduceBandwidth(bool reduce)
    {
        // The change is logged only on a real transition, so repeating the same value stays
        // silent.
        bool changed = _reduceBandwidth != reduce;
        _reduceBandwidth = reduce;
        if (changed)
        {
            _logger.LogInformation("Group {GroupId}: reduce bandwidth {State} ({Effect})",
                GroupId,
                reduce ? "enabled" : "disabled",
                reduce ? "display frames paused" : "display frames resumed");
        }
    }

    /// <summary>
    /// Reduce bandwidth overrides everything: with it on the result is false. With it off, the
    /// radio's ReceiveSignal decides, and a null configuration gives false.
    /// </summary>
    public static bool IsSignalReadFor(bool reduceBandwidth, RadioConfiguration? radio)
    {
        if (!reduceBandwidth)
        {
            return radio?.ReceiveSignal ?? false;
        }
        return false;
    }

    private bool IsSignalReadForRadio(string radioId)
    {
        // Ids are compared with case-sensitive equality, and a radio with no matching
        // configuration counts as not reading signal.
        var radioConfig = _configuration.Radios.FirstOrDefault(r => r.Id == radioId);
        return IsSignalReadFor(_reduceBandwidth, radioConfig);
    }

    /// <summary>
    /// Only handlers whose flag differs are touched. A single broadcast follows the loop when at
    /// least one radio changed, rather than one broadcast per radio. Exceptions are logged, not
    /// thrown, so UpdateConfiguration and SetReduceBandwidth always return normally.
    /// </summary>
    private void RefreshSignalReading()
    {
        try
        {
            bool changed = false;
            foreach (var radio in _radios.Values)
            {
                bool signalReading = IsSignalReadForRadio(radio.RadioId);
                if (radio.SignalReading != signalReading)
                {
                    radio.SetSignalReading(signalReading);
                    changed = true;
                }
            }
            if (changed)
            {
                QueueStateBroadcast(default(BroadcastScope), null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh signal reading for group {GroupId}", GroupId);
        }
    }

    public void SetManagementPort(int managementPort)
    {
        // Zero and negative values are stored as 0, which ManagementPort reports as null.
        _managementPort = managementPort > 0 ? managementPort : 0;
    }

    private ResponseMessage HandleStartDiagnostics(RequestMessage request)
    {
        try
        {
            var radioId = request.RadioId;
            if (string.IsNullOrEmpty(radioId) || !_radios.TryGetValue(radioId, out var radio))
            {
                return new ResponseMessage
                {
                    Id = request.Id,
                    Success = false,
                    Error = new ErrorInfo { Code = "RadioNotFound", Message = "Radio '" + radioId + "' not found" },
                };
            }

            // Before the group has a token source, the run gets CancellationToken.None and cannot
            // be stopped that way.
            var ct = _cts?.Token ?? CancellationToken.None;
            var requestId = request.Id;
            var clientId = request.ClientId;
            // The raised log level is keyed by radio id and its scope is handed to the background
            // run.
            var logLevelScope = TemporaryLogLevel.Shared.RaiseToDebug("Diagnostics." + radioId, _logger);
            // The request values were copied to locals so the lambda does not capture the request
            // object; the response returns before diagnostics finish.
            _ = Task.Run(() => RunDiagnosticsAsync(radio, radioId, requestId, clientId, logLevelScope, ct));
            return new ResponseMessage { Id = request.Id, Success = true, Status = "Diagnostics started" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start diagnostics");
            return new ResponseMessage
            {
                Id = request.Id,
                Success = false,
                Error = new ErrorInfo { Code = "InternalError", Message = ex.Message },
            };
        }
    }

    private ResponseMessage HandleCancelDiagnostics(RequestMessage request)
    {
        try
        {
            var radioId = request.RadioId;
            if (string.IsNullOrEmpty(radioId) || !_radios.TryGetValue(radioId, out var radio))
            {
                return new ResponseMessage
                {
                    Id = request.Id,
                    Success = false,
                    Error = new ErrorInfo { Code = "RadioNotFound", Message = "Radio '" + radioId + "' not found; nothing to cancel" },
                };
            }

            radio.CancelDiagnostics();
            return new ResponseMessage { Id = request.Id, Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cancel diagnostics");
            return new ResponseMessage
            {
                Id = request.Id,
                Success = false,
                Error = new ErrorInfo { Code = "InternalError", Message = ex.Message },
            };
        }
    }

    private void OnRadioStateChanged(object? sender, RadioStateChangedEventArgs e)
    {
        // Metering-only changes log at Trace. The property list is joined only when that level is
        // enabled, which avoids building the string on frequent meter updates.
        var level = e.IsMeteringOnly ? LogLevel.Trace : LogLevel.Debug;
        if (_logger.IsEnabled(level))
        {
            _logger.Log(level, "Radio {RadioId} state changed: {Properties} ({ClientCount} clients)",
                e.RadioId, string.Join(", ", e.ChangedProperties), _clients.Count);
        }

        // Signal-only changes skip the general broadcast and go to the per-client signal queues
        // instead.
        if (IsSignalOnlyChange(e.ChangedProperties))
        {
            if (!IsSignalSuppressed(e.RadioId))
            {
                // Observers are included, and only clients with ReceiveSignal set are queued.
                foreach (var client in _clients.Values.Concat(_observerClients.Values))
                {
                    if (client.ReceiveSignal)
                    {
                        QueueSignal(client, e.RadioId);
                    }
                }
            }
        }
        else
        {
            // The broadcast scope names the radio and the categorized change set, so it covers
            // just what changed.
            QueueStateBroadcast(
                BroadcastScope.ForRadio(e.RadioId, RadioStateChangedEventArgs.CategorizeChangeSet(e.ChangedProperties)),
                null);
        }

        // These three calls run for every event, whether it was sent as signal or as state.
        SyncFollowers(e);
        TrackRadioActivity(e);
        NotifyBridgeOfStateChange(e);
    }
}
