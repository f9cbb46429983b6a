using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;

/// <summary>
/// Members of <see cref="RadioSessionClient"/> that its other part and its callers use and no part
/// held: the session state from the welcome and the pushes, and one method per control action
/// (<see cref="ControlActions"/>).
/// </summary>
public sealed partial class RadioSessionClient
{
    private string? _fleetPasswordPlaintext;
    private string? _serverKey;
    /// <summary>This connection's client id, from the welcome.</summary>
    private string? _connId;
    /// <summary>The client id of the group's master: set from the welcome and from each master change.</summary>
    private string? _clientId;
    private bool _receiveSignal;
    private List<string> _features = new();
    private uint _rxStreamId;

    public Uri? ServerUrl { get; private set; }

    public bool IsConnected => _ws?.State == System.Net.WebSockets.WebSocketState.Open && _connId != null;

    public bool IsMaster => _connId != null && _clientId == _connId;

    /// <summary>The group offers audio streams on this connection.</summary>
    public bool HasAudioChannel => _features.Contains(ProtocolConstants.Features.AudioStreaming);

    /// <summary>The radios as the last welcome or state update gave them.</summary>
    public IReadOnlyList<RadioState> Radios { get { lock (_radios) return _radios.ToList(); } }

    private static string? GetStr(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private void ParseWelcome(JsonElement root)
    {
        _features = root.Deserialize<WelcomeMessage>(_jsonOpts)?.Features ?? new();
        SessionStateChanged?.Invoke(this, new SessionStateEventArgs(_connId, IsMaster));
    }

    /// <summary>Leaves the state of a connection that is gone; a newer open socket keeps its own.</summary>
    private void ClearConnection()
    {
        if (_ws?.State == System.Net.WebSockets.WebSocketState.Open)
            return;
        _connId = null;
        _clientId = null;
        _rxStreamId = 0;
    }

    /// <summary>Microseconds on the local monotonic clock, stamped on each sent audio frame.</summary>
    private static ulong GetCaptureTimestamp() => (ulong)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1_000_000);

    /// <summary>Raised on the receive loop with each frame of an RX stream (16-bit PCM).</summary>
    public event EventHandler<RxAudioFrame>? AudioReceived;

    /// <summary>Received audio: an RX frame goes to <see cref="AudioReceived"/>; anything else is dropped.</summary>
    private void HandleBinaryMessage(byte[] buffer, int length)
    {
        if (AudioFrameHeader.TryParse(buffer.AsSpan(0, length), out var header, out var payload) && header.StreamKind == AudioStreamKind.RxAudio)
            AudioReceived?.Invoke(this, new RxAudioFrame(header, payload.ToArray()));
        else
            _logger?.LogTrace("Audio frame of {Length} bytes dropped", length);
    }

    /// <summary>A response completes its waiting command; state updates and events are raised.</summary>
    private void HandleTextMessage(string json)
    {
        var root = JsonSerializer.Deserialize<JsonElement>(json, _jsonOpts);
        var type = GetStr(root, ProtocolNames.Of<Message>(nameof(Message.Type)));
        if (type == new ResponseMessage().Type)
        {
            if (GetStr(root, ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Id))) is { } id && _pending.TryGetValue(id, out var waiter))
                waiter.TrySetResult(root.Clone());
        }
        else if (type == new StateUpdateMessage().Type)
        {
            var update = root.Deserialize<StateUpdateMessage>(_jsonOpts)!;
            lock (_radios)
            {
                if (update.Full)
                    _radios.Clear();
                _radios.RemoveAll(r => update.Radios.Any(u => u.RadioId == r.RadioId));
                _radios.AddRange(update.Radios);
            }
            RadioListReceived?.Invoke(this, new RadioListEventArgs(Radios));
        }
        else if (type == new EventMessage().Type)
        {
            var evt = root.Deserialize<EventMessage>(_jsonOpts)!;
            if (evt.Event == "master.changed" && evt.Details?.GetValueOrDefault("masterClientId") is JsonElement master)
            {
                _clientId = master.GetString();
                SessionStateChanged?.Invoke(this, new SessionStateEventArgs(_connId, IsMaster));
            }
            ChangeReceived?.Invoke(this, new ChangeEventArgs(evt.Event, evt.RadioId));
        }
    }

    /// <summary>Asks the group to make this client its master.</summary>
    public Task<RadioCommandResult> TakeControlAsync() => SendCommandAsync(ControlActions.TransferMaster, null!);

    public Task<RadioCommandResult> SetFrequencyAsync(string radioId, long frequencyHz, string? vfo = null) =>
        SendCommandAsync(ControlActions.SetFrequency, radioId, WithVfo(new() { ["frequency"] = frequencyHz }, vfo));

    public Task<RadioCommandResult> SetModeAsync(string radioId, string mode, string? vfo = null) =>
        SendCommandAsync(ControlActions.SetMode, radioId, WithVfo(new() { ["mode"] = mode }, vfo));

    public Task<RadioCommandResult> SetVfoAsync(string radioId, string vfo) =>
        SendCommandAsync(ControlActions.SetVfo, radioId, new() { ["vfo"] = vfo });

    public Task<RadioCommandResult> SetPttAsync(string radioId, bool enabled) =>
        SendCommandAsync(ControlActions.SetPtt, radioId, new() { ["enabled"] = enabled });

    /// <summary>Starts the radio's tune carrier, or stops it by unkeying.</summary>
    public Task<RadioCommandResult> ToggleTuneToneAsync(string radioId, bool activate) =>
        activate ? SendCommandAsync(ControlActions.Tune, radioId) : SetPttAsync(radioId, false);

    /// <summary>Starts a tuning cycle of the radio's antenna tuner.</summary>
    public Task<RadioCommandResult> EngageTunerAsync(string radioId) => SendCommandAsync(ControlActions.Tune, radioId);

    public Task<RadioCommandResult> ToggleSplitAsync(string radioId, bool enabled, string? txVfo) =>
        SendCommandAsync(ControlActions.SetSplit, radioId, txVfo is null ? new() { ["enabled"] = enabled } : new() { ["enabled"] = enabled, ["txVfo"] = txVfo });

    public Task<RadioCommandResult> VfoAToBAsync(string radioId) => SendCommandAsync(ControlActions.VfoAtoB, radioId);

    public Task<RadioCommandResult> VfoBToAAsync(string radioId) => SendCommandAsync(ControlActions.VfoBtoA, radioId);

    public Task<RadioCommandResult> VfoEqualizeAsync(string radioId) => SendCommandAsync(ControlActions.VfoEqualize, radioId);

    public Task<RadioCommandResult> VfoSwapAsync(string radioId) => SendCommandAsync(ControlActions.VfoSwap, radioId);

    public Task<RadioCommandResult> ToggleRxVfoAsync(string radioId, string vfo, bool enabled) =>
        SendCommandAsync(ControlActions.SetRxVfos, radioId, new() { ["vfo"] = vfo, ["enabled"] = enabled });

    public Task<RadioCommandResult> PowerOffAsync(string radioId) => SendCommandAsync(ControlActions.PowerOff, radioId);

    public Task<RadioCommandResult> RunDiagnosticsAsync(string radioId) => SendCommandAsync(ControlActions.RunDiagnostics, radioId);

    public Task<RadioCommandResult> CancelDiagnosticsAsync(string radioId) => SendCommandAsync(ControlActions.CancelDiagnostics, radioId);

    /// <summary>Opens or closes this client's receive-audio stream.</summary>
    public async Task<RadioCommandResult> SetAudioStreamingAsync(bool enable)
    {
        if (!enable)
        {
            var stopped = await SendCommandAsync(ControlActions.StopAudioStream, null!, new() { ["streamId"] = _rxStreamId });
            _rxStreamId = 0;
            return stopped;
        }

        var result = await SendCommandAsync(ControlActions.StartAudioStream, null!, new() { ["direction"] = "rx" });
        if (result.Success && result.Data is JsonElement data)
            _rxStreamId = data.GetProperty("streamId").GetUInt32();
        return result;
    }

    /// <summary>Opens a receive-audio stream of one radio; null when the group refuses it.</summary>
    public async Task<AudioStreamContract?> OpenRxStreamAsync(string radioId, int sampleRate)
    {
        var result = await SendCommandAsync(ControlActions.StartAudioStream, radioId, new() { ["direction"] = "rx", ["sampleRate"] = sampleRate });
        if (!result.Success || result.Data is not JsonElement data)
        {
            _logger?.LogWarning("Receive audio of radio {RadioId} refused: {Error}", radioId, result.ErrorMessage);
            return null;
        }

        return new AudioStreamContract(data.GetProperty("streamId").GetUInt32(), data.GetProperty("sampleRate").GetInt32(), data.GetProperty("channels").GetInt32());
    }

    /// <summary>Opens a transmit-audio stream on the radio that <paramref name="title"/> names (the caller passes its id); null when the group refuses it.</summary>
    public async Task<AudioStreamContract?> TryCreateOpenContractAsync(string title, string codec, int sampleRate, int channels)
    {
        var result = await SendCommandAsync(ControlActions.StartAudioStream, title, new() { ["direction"] = "tx", ["sampleRate"] = sampleRate });
        if (!result.Success || result.Data is not JsonElement data)
        {
            _logger?.LogWarning("Audio stream {Title} ({Codec}) refused: {Error}", title, codec, result.ErrorMessage);
            return null;
        }

        return new AudioStreamContract(data.GetProperty("streamId").GetUInt32(), data.GetProperty("sampleRate").GetInt32(), data.GetProperty("channels").GetInt32());
    }

    public async Task<StreamReply> TryCreateCloseAsync(uint streamId)
    {
        var result = await SendCommandAsync(ControlActions.StopAudioStream, null!, new() { ["streamId"] = streamId });
        return new StreamReply(result.Success, result.ErrorMessage);
    }

    public Task TryCreateAudioAsync(uint streamId, int sampleRate, int channels, uint sequence, byte[] samples) =>
        SendAudioAsync(channels, samples, streamId, sampleRate, sequence);

    private static Dictionary<string, object> WithVfo(Dictionary<string, object> parameters, string? vfo)
    {
        if (!string.IsNullOrEmpty(vfo))
            parameters["vfo"] = vfo;
        return parameters;
    }
}

/// <summary>One received RX audio frame: its header and a copy of its 16-bit PCM payload.</summary>
public sealed record RxAudioFrame(AudioFrameHeader Header, byte[] Pcm);
