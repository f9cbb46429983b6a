using System.Net.WebSockets;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Handbook;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// Members of <see cref="CatClient"/> that its other part and its callers use and no part held:
/// the welcome, the receive dispatch, and one method per management action
/// (<see cref="ManagementProtocol.Actions"/>).
/// </summary>
public sealed partial class CatClient
{
    /// <summary>The management password; a null one on a later connect keeps this one.</summary>
    private string? fdm;
    private ManagementWelcomeMessage? _welcome;
    private LorvoLiaConfiguration? _cachedConfig;

    public event EventHandler<AudioLevelMessage>? AudioLevel
    {
        add => AudioLevelReceived += value;
        remove => AudioLevelReceived -= value;
    }

    /// <summary>The client's error texts (connect and receive failures) as log lines.</summary>
    public event EventHandler<string>? LogAvailable
    {
        add => ErrorOccurred += value;
        remove => ErrorOccurred -= value;
    }

    public bool IsConnected() => _isReady && _webSocket?.State == WebSocketState.Open;

    private static string? ReadString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Takes the checked welcome; from here on requests may be sent.</summary>
    private void AcceptWelcome(JsonElement welcome)
    {
        _welcome = welcome.Deserialize<ManagementWelcomeMessage>(JsonOptions);
        _isReady = true;
    }

    /// <summary>Subscribes to status pushes; the reply's snapshot is raised like a push.</summary>
    private async Task SubscribeEventsAsync()
    {
        var reply = await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.SubscribeEvents, null);
        if (reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("snapshot", out var snapshot))
            ServiceStatusReceived?.Invoke(this, snapshot.Deserialize<ServiceStatus>(JsonOptions)!);
    }

    private Task UnsubscribeEventsAsync() => SendRequestAsync<JsonElement>(ManagementProtocol.Actions.UnsubscribeEvents, null);

    /// <summary>One frame from the receive loop: a response to a waiting request, or a push.</summary>
    private void HandleFrame(string json)
    {
        var root = JsonSerializer.Deserialize<JsonElement>(json, JsonOptions);
        var type = ReadString(root, ProtocolNames.Of<Message>(nameof(Message.Type)));
        if (type == new ResponseMessage().Type)
        {
            if (ReadString(root, ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Id))) is { } id && _pendingRequests.TryGetValue(id, out var waiter))
                waiter.TrySetResult(root);
        }
        else if (type == new ServiceStatusMessage().Type)
            ServiceStatusReceived?.Invoke(this, root.Deserialize<ServiceStatusMessage>(JsonOptions)!.Status);
        else if (type == new AudioLevelMessage().Type)
            AudioLevelReceived?.Invoke(this, root.Deserialize<AudioLevelMessage>(JsonOptions)!);
    }

    /// <summary>The receive loop ended: waiting requests fail, and a drop nobody asked for is reported.</summary>
    private void OnReceiveLoopEnded(CancellationToken cancellationToken)
    {
        _isReady = false;
        foreach (var waiter in _pendingRequests.Values)
            waiter.TrySetException(new WebSocketException("The management connection closed."));
        if (!IsReceiving && !cancellationToken.IsCancellationRequested)
            ConnectionStateChanged?.Invoke(this, false);
    }

    public Task<ServiceStatus> GetStatusAsync() => SendRequestAsync<ServiceStatus>(ManagementProtocol.Actions.GetStatus, null);

    public Task<ServiceStatus> RequestStatusAsync() => GetStatusAsync();

    public async Task<LorvoLiaConfiguration> GetAsync() =>
        _cachedConfig = await SendRequestAsync<LorvoLiaConfiguration>(ManagementProtocol.Actions.GetConfiguration, null);

    public async Task UpdateAsync(LorvoLiaConfiguration configuration)
    {
        await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.UpdateConfiguration, new() { ["configuration"] = configuration });
        _cachedConfig = configuration;
    }

    public bool HasCachedLocalConfig() => _cachedConfig is not null;

    public async Task<LorvoLiaConfiguration> GetLocalCfgSafeAsync() => _cachedConfig ?? await GetAsync();

    public Task PutLocalCfgWithClientAsync(LorvoLiaConfiguration configuration) => UpdateAsync(configuration);

    /// <summary>Saves the hub's log level and returns the level the service then holds.</summary>
    public async Task<string> SetServerLogLevelAsync(string level)
    {
        var configuration = await GetAsync();
        configuration.Hub.LogLevel = level;
        await UpdateAsync(configuration);
        return (await GetAsync()).Hub.LogLevel;
    }

    public Task StartGroupAsync(string groupId) => GroupRequestAsync(ManagementProtocol.Actions.StartGroup, groupId);

    public Task StopGroupAsync(string groupId) => GroupRequestAsync(ManagementProtocol.Actions.StopGroup, groupId);

    public async Task RestartGroupAsync(string groupId)
    {
        await StopGroupAsync(groupId);
        await StartGroupAsync(groupId);
    }

    /// <summary>Connects (again) a configured radio of a running group.</summary>
    public Task StartRadioAsync(string groupId, string radioId) => GroupRequestAsync(ManagementProtocol.Actions.RestartRadio, groupId, radioId);

    public Task StopRadioAsync(string groupId, string radioId) => GroupRequestAsync(ManagementProtocol.Actions.StopRadio, groupId, radioId);

    /// <summary>Powers a radio of a running group on: the group wakes and connects it.</summary>
    public Task PowerOnRadioAsync(string groupId, string radioId) => GroupRequestAsync(ManagementProtocol.Actions.PowerOnRadio, groupId, radioId);

    /// <summary>Powers a radio of a running group off with the radio's power command.</summary>
    public Task PowerOffRadioAsync(string groupId, string radioId) => GroupRequestAsync(ManagementProtocol.Actions.PowerOffRadio, groupId, radioId);

    private Task<JsonElement> GroupRequestAsync(string action, string groupId, string? radioId = null)
    {
        var parameters = new Dictionary<string, object> { ["groupId"] = groupId };
        if (radioId is not null)
            parameters["radioId"] = radioId;
        return SendRequestAsync<JsonElement>(action, parameters);
    }

    public async Task<HandbookSummary[]> RequestHandbooksAsync() =>
        (await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.GetHandbooks, null)).GetProperty("handbooks").Deserialize<HandbookSummary[]>(JsonOptions)!;

    public async Task<ServiceOption[]> GetAvailablePortsAsync() =>
        (await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.GetAvailableSerialPorts, null)).GetProperty("ports").Deserialize<ServiceOption[]>(JsonOptions)!;

    /// <summary>The audio devices; naming a group and radio lets the service mark the ones that belong to that radio.</summary>
    public async Task<AudioDeviceInfo[]> GetAudioDevicesAsync(string? groupId = null, string? radioId = null)
    {
        var parameters = new Dictionary<string, object>();
        if (groupId is not null)
            parameters["groupId"] = groupId;
        if (radioId is not null)
            parameters["radioId"] = radioId;
        return (await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.GetAudioDevices, parameters)).GetProperty("devices").Deserialize<AudioDeviceInfo[]>(JsonOptions)!;
    }

    /// <summary>Levels of the device then arrive through <see cref="AudioLevelReceived"/>.</summary>
    public Task StartAudioLevelMonitorAsync(string deviceId) =>
        SendRequestAsync<JsonElement>(ManagementProtocol.Actions.AudioCaptureStart, new() { ["deviceId"] = deviceId });

    public Task StopAudioLevelMonitorAsync() => SendRequestAsync<JsonElement>(ManagementProtocol.Actions.AudioCaptureStop, null);

    /// <summary>The bridge profiles the service named in its welcome.</summary>
    public IReadOnlyList<string> GetBridgeProfiles() => _welcome?.SupportedBridgeProfiles ?? [];

    /// <summary>
    /// Has the service pack a support bundle (its logs and settings), fetches it chunk by chunk,
    /// checks its length and SHA-256, writes it to <paramref name="path"/> and lets the service
    /// delete its copy.
    /// </summary>
    public async Task DownloadLogArchiveAsync(string path)
    {
        var manifest = await SendRequestAsync<FileManifest>(ManagementProtocol.Actions.StartSupportBundle, null);
        using var file = new MemoryStream();
        while (file.Length < manifest.Length)
        {
            var chunk = await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.GetSupportBundleChunk, new() { ["offset"] = file.Length });
            var bytes = chunk.GetProperty("data").GetBytesFromBase64();
            if (bytes.Length == 0)
                break;
            file.Write(bytes);
        }

        await SendRequestAsync<JsonElement>(ManagementProtocol.Actions.ClearSupportBundle, null);
        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file.ToArray()));
        if (file.Length != manifest.Length || !string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The support bundle arrived incomplete.");
        await File.WriteAllBytesAsync(path, file.ToArray());
    }
}
