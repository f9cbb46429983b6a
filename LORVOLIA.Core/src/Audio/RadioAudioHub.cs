/*
 * Shares one radio's audio among many clients: receive audio is fanned out from one capture source
 * per requested sample rate to any number of subscriptions, and transmit audio goes to a single
 * lease holder at a time. Each leg comes either from a session-provided source or sink, or from a
 * configured device endpoint. That endpoint is resolved lazily through a recovery step that can
 * swap in a replacement device and persist it. Capture work is serialised by one semaphore and
 * transmit work by another, while the capture map also takes a short lock for reads. Fault
 * callbacks complete subscribers and release resources on background tasks, and DisposeAsync
 * cancels queued waits, tears everything down, then disposes both gates.
 */
using System.Collections.Concurrent;
using LORVOLIA.Contracts;
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Audio;

public sealed class RadioAudioHub : IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// When this is null, no native endpoint counts as configured: HasNativeEndpoint and
    /// RenderConfigured both require it.
    /// </summary>
    private readonly IAudioDeviceEnumerator? _devices;
    /// <summary>
    /// When set, capture comes from the session instead of a device, and PrepareEndpoints skips
    /// resolving the capture endpoint.
    /// </summary>
    private readonly IAudioSessionSourceProvider? _sessionSource;
    private readonly IAudioSessionSinkProvider? _sessionSink;
    private readonly string _radioId;
    private readonly bool _audioEnabled;
    private readonly string? _radioConfigId;
    private readonly string? _groupId;
    /// <summary>
    /// Mutable: AdoptEndpointAsync replaces it when recovery picks a different device.
    /// </summary>
    private AudioEndpointReference _captureEndpoint;
    private AudioEndpointReference _renderEndpoint;
    /// <summary>
    /// Without a host, resolution returns the saved id unchanged and recovered endpoints are never
    /// persisted.
    /// </summary>
    private readonly IAudioEndpointRecoveryHost? _recoveryHost;
    /// <summary>
    /// Serialises opening, releasing, fault cleanup and background resolution of capture. It is a
    /// semaphore rather than a lock because it is held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    private readonly SemaphoreSlim _renderGate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync so that waits queued in EnterGateAsync give up instead of blocking
    /// teardown.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Keyed by the requested sample rate, with one shared source per rate. Every read or write
    /// takes lock(_captures), and adding or removing entries together with starting or stopping
    /// their sources also happens under _captureGate.
    /// </summary>
    private readonly Dictionary<int, CaptureSource> _captures = [];
    /// <summary>
    /// Volatile because background resolution tasks write it while PrepareEndpoints reads it
    /// without a gate. Once true, ResolveEndpointAsync reuses the saved endpoint without
    /// enumerating devices.
    /// </summary>
    private volatile bool _captureEndpointResolved;
    private volatile bool _renderEndpointResolved;
    /// <summary>
    /// At most one lease exists. It is set and cleared under _renderGate, except during disposal.
    /// </summary>
    private AudioTransmitLease? _transmitLease;
    private volatile bool _disposed;
    /// <summary>
    /// A deadline on the Environment.TickCount64 clock in milliseconds, where 0 means no
    /// expectation. Interlocked access keeps the 64-bit value from tearing.
    /// </summary>
    private long _transmitAssertionExpiryTicks;

    public RadioAudioHub(
        ILogger logger,
        IAudioDeviceEnumerator devices,
        RadioConfiguration config,
        string radioId,
        IAudioEndpointRecoveryHost? recoveryHost = null,
        IAudioSessionSourceProvider? sessionSource = null,
        IAudioSessionSinkProvider? sessionSink = null)
    {
        _sessionSource = sessionSource;
        _sessionSink = sessionSink;
        _logger = logger;
        _devices = devices;
        _radioId = radioId;
        _audioEnabled = config.AudioEnabled;
        // Both resolution flags start false, so the first open of each leg walks the recovery
        // ladder against these saved references.
        _captureEndpoint = new AudioEndpointReference(
            config.AudioCaptureDeviceId,
            config.AudioCaptureDeviceName,
            config.AudioCaptureDeviceHardwareId,
            config.AudioCaptureDeviceLocation);
        _renderEndpoint = new AudioEndpointReference(
            config.AudioRenderDeviceId,
            config.AudioRenderDeviceName,
            config.AudioRenderDeviceHardwareId,
            config.AudioRenderDeviceLocation);
        _radioConfigId = config.Id;
        _groupId = config.GroupId;
        _recoveryHost = recoveryHost;
    }

    private string? CaptureDeviceId => _captureEndpoint.DeviceId;
    private string? RenderDeviceId => _renderEndpoint.DeviceId;
    private string? CaptureDeviceName => _captureEndpoint.DeviceName;
    private string? RenderDeviceName => _renderEndpoint.DeviceName;

    /// <summary>
    /// Builds a device label for logs and error text: the name and the id when a non-blank name
    /// exists, otherwise the id alone, each wrapped in fixed text pieces.
    /// </summary>
    private static string Describe(string? deviceId, string? deviceName) =>
        !string.IsNullOrWhiteSpace(deviceName)
            ? j.us(-1576677938) + deviceName + j.us(-1576694374) + deviceId + j.us(-1576693852)
            : j.us(-1576677938) + deviceId + j.us(-1576677938);

    /// <summary>
    /// A session-provided leg has no device id, so a fixed phrase labels it instead.
    /// </summary>
    private string CaptureDescriptor() =>
        _sessionSource is null
            ? Describe(CaptureDeviceId, CaptureDeviceName)
            : "rigctld session native";

    private string RenderDescriptor() =>
        _sessionSink is null
            ? Describe(RenderDeviceId, RenderDeviceName)
            : "rigctld session native";

    /// <summary>
    /// Adopt a freshly recovered endpoint as current and persist it against this radio's config.
    /// </summary>
    private async Task AdoptEndpointAsync(AudioDeviceDirection direction, AudioDeviceDescriptor adopted, CancellationToken ct)
    {
        var fresh = new AudioEndpointReference(adopted.Id, adopted.FriendlyName, adopted.HardwareId, adopted.LocationId);
        // The in-memory swap comes before persisting, so later opens in this process use the new
        // device even when there is no host or the save fails.
        if (direction == AudioDeviceDirection.Capture) _captureEndpoint = fresh; else _renderEndpoint = fresh;

        if (_recoveryHost is null)
            return;

        try
        {
            await _recoveryHost.PersistRecoveredEndpointAsync(_groupId, _radioConfigId, direction, adopted, ct);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the adopted endpoint then lives in memory only.
            _logger.LogWarning(ex, "[audio] radio={Radio} persist recovered endpoint failed, device={Device}", _radioId, adopted.FriendlyName);
        }
    }

    // Find the endpoint to open right now. A leg that is already resolved keeps its saved
    // endpoint; otherwise walk the recovery ladder.
    private async Task<AudioEndpointRecoveryResult> ResolveEndpointAsync(AudioDeviceDirection direction, CancellationToken ct)
    {
        var current = direction == AudioDeviceDirection.Capture ? _captureEndpoint : _renderEndpoint;
        // Fast path: a resolved leg with a non-blank id skips enumeration entirely.
        if (EndpointResolved(direction) && !string.IsNullOrWhiteSpace(current.DeviceId))
            return new AudioEndpointRecoveryResult(current.DeviceId, AudioEndpointRecoveryOutcome.SavedEndpointUsable, string.Empty, null);

        // With nothing to enumerate against, the saved id is reported as usable and the open
        // itself decides.
        if (_devices is null || _recoveryHost is null)
            return new AudioEndpointRecoveryResult(current.DeviceId, AudioEndpointRecoveryOutcome.SavedEndpointUsable, string.Empty, null);

        IReadOnlyList<AudioDeviceDescriptor> candidates;
        try
        {
            candidates = await (direction == AudioDeviceDirection.Capture
                ? _devices.EnumerateCaptureDevicesAsync(ct)
                : _devices.EnumerateRenderDevicesAsync(ct));
        }
        catch (Exception ex)
        {
            // An enumeration failure falls back to the saved id instead of failing the open.
            _logger.LogWarning(ex, "[audio] radio={Radio} enumerate failed, device={Device}", _radioId, Describe(current.DeviceId, current.DeviceName));
            return new AudioEndpointRecoveryResult(current.DeviceId, AudioEndpointRecoveryOutcome.SavedEndpointUsable, string.Empty, null);
        }

        bool portSearch;
        try
        {
            // The host setting is read defensively; any exception turns port search off rather
            // than aborting resolution.
            portSearch = _recoveryHost.RecoveryAcrossUsbPortsEnabled;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, j.us(-1576689083), _radioId);
            portSearch = false;
        }

        ISet<string>? claimedByOthers;
        try
        {
            // On failure null is passed, and AudioEndpointRecovery.Resolve decides what a missing
            // claim set means.
            claimedByOthers = _recoveryHost.EndpointsClaimedByOtherRadios(_radioConfigId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, j.us(-1576688684), _radioId);
            claimedByOthers = null;
        }

        var result = AudioEndpointRecovery.Resolve(current, candidates, portSearch, claimedByOthers);
        switch (result.Outcome)
        {
            case AudioEndpointRecoveryOutcome.SavedEndpointUsable:
            case AudioEndpointRecoveryOutcome.NotConfigured:
                break;
            // Only these two outcomes adopt a new device, and Adopted is taken as non-null for
            // them.
            case AudioEndpointRecoveryOutcome.ReplacedByLocationMatch:
            case AudioEndpointRecoveryOutcome.ReplacedByExplicitHardwareIdPreferOnly:
                _logger.LogWarning("[audio] radio={Radio} {Detail}", _radioId, result.Detail);
                await AdoptEndpointAsync(direction, result.Adopted!, ct);
                break;
            // Any other outcome is logged with its detail but changes no endpoint.
            default:
                _logger.LogWarning("[audio] radio={Radio} {Detail}", _radioId, result.Detail);
                break;
        }

        // The flag follows result.Resolved, so an unresolved leg walks the ladder again on its
        // next open.
        SetEndpointResolved(direction, result.Resolved);
        return result;
    }

    // Resolve each configured native leg that has not been resolved yet, off the calling thread.
    public void PrepareEndpoints()
    {
        try
        {
            if (_disposed || _devices is null) return;

            // Each resolution task is fire-and-forget; ReopenEndpointAsync logs its own errors.
            // The condition is read without a gate, so it may start a task whose work turns out to
            // be done; the task re-checks.
            if (_audioEnabled && _sessionSource is null && HasNativeEndpoint(_captureEndpoint) && !_captureEndpointResolved)
                _ = Task.Run(() => ResolveCaptureEndpointOnceAsync());
            if (_audioEnabled && _sessionSink is null && RenderConfigured && !_renderEndpointResolved)
                _ = Task.Run(() => ResolveRenderEndpointOnceAsync());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[audio] radio={Radio} prepare endpoints failed", _radioId);
        }
    }

    private async Task ResolveCaptureEndpointOnceAsync() =>
        await ReopenEndpointAsync(AudioDeviceDirection.Capture);

    private async Task ResolveRenderEndpointOnceAsync() =>
        await ReopenEndpointAsync(AudioDeviceDirection.Render);

    private async Task ReopenEndpointAsync(AudioDeviceDirection direction)
    {
        var gate = direction == AudioDeviceDirection.Capture ? _captureGate : _renderGate;
        // The gate serialises this with opens and releases on the same leg; at shutdown this
        // returns quietly.
        if (!await EnterGateAsync(gate)) return;

        try
        {
            try
            {
                // Re-checked under the gate because an open may have resolved the leg, or disposal
                // may have started, while this task waited.
                if (_disposed || EndpointResolved(direction)) return;
                // Background resolution belongs to no caller, so it is not cancellable.
                var result = await ResolveEndpointAsync(direction, CancellationToken.None);
                _logger.LogDebug("[audio] radio={Radio} {Direction} resolve after prepare -> {Outcome}",
                    _radioId, direction, result.Outcome);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[audio] radio={Radio} {Direction} reopen failed", _radioId, direction);
            }
        }
        finally
        {
            // DisposeAsync may have disposed the gate meanwhile; that exception is swallowed.
            try { gate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Takes <paramref name="gate"/> for a release or background step; false once the hub is being
    /// disposed, as a queued wait is cancelled then and a later one meets the disposed gate.
    /// </summary>
    private async Task<bool> EnterGateAsync(SemaphoreSlim gate)
    {
        try
        {
            await gate.WaitAsync(_disposeCts.Token);
            return true;
        }
        catch (Exception e) when (e is ObjectDisposedException or OperationCanceledException)
        {
            return false;
        }
    }

    private bool EndpointResolved(AudioDeviceDirection direction) =>
        direction == AudioDeviceDirection.Capture ? _captureEndpointResolved : _renderEndpointResolved;

    private void SetEndpointResolved(AudioDeviceDirection direction, bool value)
    {
        if (direction == AudioDeviceDirection.Capture) _captureEndpointResolved = value;
        else _renderEndpointResolved = value;
    }

    // Open the leg on the resolved endpoint. If an already resolved endpoint turns out to be
    // absent, resolve once more and retry.
    private async Task<(T Opened, AudioEndpointRecoveryResult Result)> OpenWithRecoveryAsync<T>(
        AudioDeviceDirection direction, Func<string, T> open, CancellationToken ct) where T : class
    {
        // Records whether the leg was already resolved before this call. Only then can the saved
        // id be stale, so only then is one retry allowed.
        var sharedSession = EndpointResolved(direction);
        var resolution = await ResolveEndpointAsync(direction, ct);
        if (!resolution.Resolved)
            return (null!, resolution);

        try
        {
            return (open(resolution.DeviceId!), resolution);
        }
        catch (AudioDeviceNotPresentException) when (sharedSession)
        {
            _logger.LogInformation("[audio] radio={Radio} {Direction} retrying endpoint after physically absent device", _radioId, direction);
            // Clearing the flag makes the next ResolveEndpointAsync enumerate again instead of
            // returning the same saved id. Example: a device that vanished and reappeared
            // elsewhere makes the first open throw; recovery then adopts the relocated device and
            // the second open uses it.
            SetEndpointResolved(direction, false);
            resolution = await ResolveEndpointAsync(direction, ct);
            return resolution.Resolved
                ? (open(resolution.DeviceId!), resolution)
                : (null!, resolution);
        }
    }

    /// <summary>
    /// True only with audio enabled, and then either a session source or a non-blank device id
    /// together with an enumerator.
    /// </summary>
    public bool CaptureConfigured => _audioEnabled && (_sessionSource is not null || HasNativeEndpoint(_captureEndpoint));

    private bool HasNativeEndpoint(AudioEndpointReference endpoint) => !string.IsNullOrWhiteSpace(endpoint.DeviceId) && _devices is not null;

    /// <summary>
    /// Same rule as CaptureConfigured, with the native check written inline.
    /// </summary>
    public bool RenderConfigured => _audioEnabled &&
        (_sessionSink is not null ||
         (!string.IsNullOrWhiteSpace(_renderEndpoint.DeviceId) && _devices is not null));

    public int OpenCaptureStreamCount { get { lock (_captures) return _captures.Count; } }

    /// <summary>
    /// Sums subscriptions across every rate. The lock fixes which captures are counted, but each
    /// Subscriptions dictionary can still change while it is read.
    /// </summary>
    public int CaptureSubscriberCount
    {
        get
        {
            lock (_captures)
            {
                var total = 0;
                foreach (var cs in _captures.Values) total += cs.Subscriptions.Count;
                return total;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling here makes every wait already queued in EnterGateAsync return false.
        _disposeCts.Cancel();
        CaptureSource[] captures;
        // The capture gate is held for the whole teardown, so a release or fault cleanup that
        // already holds it finishes first. Waiters still queued are cancelled above, and any later
        // waiter gets an exception once the gates are disposed below and returns.
        await _captureGate.WaitAsync();
        try
        {
            try
            {
                // The lease is stopped directly, because ReleaseTransmitAsync returns early once
                // _disposed is set.
                if (_transmitLease is { } lease)
                {
                    _transmitLease = null;
                    await StopSinkAsync(lease.Sink);
                }

                lock (_captures)
                {
                    // The map is snapshotted and cleared under the lock, so the awaits that stop
                    // sources run outside it.
                    captures = [.. _captures.Values];
                    _captures.Clear();
                }

                foreach (var cs in captures)
                {
                    // Subscribers are completed before their handlers are unhooked, so consumers
                    // see the end of the stream.
                    foreach (var sub in cs.Subscriptions.Values)
                        sub.Complete();
                    cs.Subscriptions.Clear();
                    cs.Source.AudioCaptured -= cs.SessionHandler;
                    cs.Source.Faulted -= cs.SessionFault;
                    await StopSourceAsync(cs.Source);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[audio] radio={Radio} audio hub dispose error", _radioId);
            }
        }
        finally
        {
            // Disposed in finally so that any later gate wait fails and returns instead of
            // hanging.
            _captureGate.Dispose();
            _renderGate.Dispose();
        }
    }

    // Completes every subscriber of a faulted capture and releases the capture off the
    // fault callback.
    private void FaultCapture(CaptureSource cs, Exception ex)
    {
        try
        {
            // Session faults log only the message; device faults also log the exception, the
            // device and the requested rate.
            if (_sessionSource is not null)
                _logger.LogWarning("[audio] radio={Radio} session audio fault: {Error}, clients={Clients}", _radioId, ex.Message, cs.Subscriptions.Count);
            else
                _logger.LogWarning(ex, "[audio] radio={Radio} capture fault {Device}, requested={Rate}, clients={Clients}", _radioId, CaptureDeviceId, cs.RequestedRate, cs.Subscriptions.Count);

            foreach (var sub in cs.Subscriptions.Values)
                sub.Complete();
            // Fire-and-forget, so the fault callback returns without waiting on the gate or on the
            // source's stop.
            _ = ReleaseFaultedCaptureAsync(cs);
        }
        catch (Exception innerEx)
        {
            _logger.LogError(innerEx, "[audio] radio={Radio} capture fault handling failed, device={Device}", _radioId, CaptureDeviceId);
        }
    }

    private async Task ReleaseFaultedCaptureAsync(CaptureSource cs)
    {
        try
        {
            // While disposing, DisposeAsync owns teardown, so this returns without touching
            // anything.
            if (_disposed || !await EnterGateAsync(_captureGate)) return;

            try
            {
                lock (_captures)
                {
                    // Removes the entry only if it is still this instance, because a new capture
                    // at the same rate may have replaced it after the fault.
                    if (_captures.TryGetValue(cs.RequestedRate, out var current) && ReferenceEquals(current, cs))
                        _captures.Remove(cs.RequestedRate);
                }

                // With the set cleared, a later ReleaseCaptureAsync from one of these subscribers
                // finds nothing to remove and returns early.
                cs.Subscriptions.Clear();
                cs.Source.AudioCaptured -= cs.SessionHandler;
                cs.Source.Faulted -= cs.SessionFault;
                await StopSourceAsync(cs.Source);
            }
            finally
            {
                _captureGate.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, j.us(-1576682223), _radioId, CaptureDeviceId);
        }
    }

    /// <summary>
    /// Logs the fault and disposes the lease off the callback thread; what lease disposal does is
    /// left to the lease type.
    /// </summary>
    private void FaultTransmit(AudioTransmitLease lease, Exception ex)
    {
        try
        {
            if (_sessionSink is not null)
                _logger.LogWarning(j.us(-1576710004), _radioId, ex.Message, lease.HolderId);
            else
                _logger.LogWarning(ex, j.us(-1576709736), _radioId, RenderDeviceId, lease.HolderId);

            _ = DisposeFaultedLeaseAsync(lease);
        }
        catch (Exception innerEx)
        {
            _logger.LogError(innerEx, j.us(-1576709602), _radioId, RenderDeviceId);
        }
    }

    private async Task DisposeFaultedLeaseAsync(AudioTransmitLease lease)
    {
        try
        {
            await lease.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, j.us(-1576688557), _radioId, RenderDeviceId);
        }
    }

    /// <summary>
    /// Runs on the source's AudioCaptured event and offers the buffer to each current subscriber.
    /// Exceptions are logged at debug level and kept out of the source's event raiser.
    /// </summary>
    private void DispatchCapture(CaptureSource cs, AudioBuffer buffer)
    {
        try
        {
            foreach (var sub in cs.Subscriptions.Values)
                sub.Offer(buffer);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, j.us(-1576709183), _radioId);
        }
    }

    // Stop, then dispose; a failure of either step is only logged.
    private async Task StopSourceAsync(IAudioSource source)
    {
        try
        {
            await source.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, j.us(-1576688424), _radioId);
        }

        try
        {
            await source.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, j.us(-1576688482), _radioId);
        }
    }

    /// <summary>
    /// Same stop-then-dispose pattern as StopSourceAsync, for sinks.
    /// </summary>
    private async Task StopSinkAsync(IAudioSink sink)
    {
        try
        {
            await sink.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, j.us(-1576688821), _radioId);
        }

        try
        {
            await sink.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, j.us(-1576688894), _radioId);
        }
    }

    internal async ValueTask ReleaseCaptureAsync(AudioCaptureSubscription subscription)
    {
        if (_disposed) return;

        CaptureSource? cs;
        lock (_captures)
        {
            // The capture is found by the subscription's requested rate, which is the map key, not
            // the source's actual rate.
            _captures.TryGetValue(subscription.RequestedSampleRateHz, out cs);
        }

        // A repeated release, or one after a fault or disposal, returns here, so Complete runs at
        // most once per successful removal.
        if (cs is null || !cs.Subscriptions.TryRemove(subscription.Key, out _))
            return;

        subscription.Complete();
        var dropped = subscription.DroppedBuffers;
        if (dropped > 0)
            _logger.LogWarning(j.us(-1576681618), _radioId, subscription.SubscriberId, dropped);

        // The gate is taken only to tear down the shared source; removing the subscription did not
        // need it.
        if (!await EnterGateAsync(_captureGate)) return;
        try
        {
            // Re-checked under the gate because SubscribeCaptureAsync may have added a subscriber
            // at this rate since the removal above.
            if (!cs.Subscriptions.IsEmpty) return;

            lock (_captures)
            {
                // The identity check guards against a replacement capture at the same rate, as in
                // ReleaseFaultedCaptureAsync.
                if (!_captures.TryGetValue(cs.RequestedRate, out var current) || !ReferenceEquals(current, cs))
                    return;
                _captures.Remove(cs.RequestedRate);
            }

            // The source is stopped after it leaves the map, so a new subscribe at this rate opens
            // a fresh source.
            cs.Source.AudioCaptured -= cs.SessionHandler;
            cs.Source.Faulted -= cs.SessionFault;
            await StopSourceAsync(cs.Source);
            _logger.LogInformation("[audio] radio={Radio} released capture {Device} at {Rate}Hz, streams={Streams}",
                _radioId, CaptureDeviceId, cs.RequestedRate, OpenCaptureStreamCount);
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>
    /// Only sinks that implement IAudioDrainable are drained; otherwise this returns at once. It
    /// reads the lease without taking the render gate.
    /// </summary>
    public async Task DrainTransmitAsync(TimeSpan maxWait, CancellationToken ct)
    {
        try
        {
            if (_transmitLease?.Sink is IAudioDrainable drain)
            {
                await drain.DrainAsync(maxWait, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[audio] radio={Radio} audio drain error", _radioId);
        }
    }

    /// <summary>
    /// Subscribes to the radio's receive audio at the requested rate: subscribers at one rate share
    /// one capture source (the session's own, else the configured device). A capture whose rate
    /// differs from the request is handed out as <see cref="AudioStreamStatus.FormatMismatch"/>.
    /// </summary>
    public async Task<AudioCaptureResult> SubscribeCaptureAsync(string subscriberId, int sampleRateHz, CancellationToken ct)
    {
        // Both checks run before the gate. The gate wait uses the caller's token, so a
        // cancellation there surfaces to the caller as an exception.
        if (_disposed) return new(null, AudioStreamStatus.ShuttingDown, "audio is shutting down");
        if (!CaptureConfigured) return new(null, AudioStreamStatus.NotConfigured, "no capture device configured");
        await _captureGate.WaitAsync(ct);
        try
        {
            CaptureSource? cs;
            lock (_captures) _captures.TryGetValue(sampleRateHz, out cs);
            if (cs is null)
            {
                IAudioSource? source;
                try
                {
                    // The session source is tried first; otherwise the configured device is opened
                    // through recovery at the requested rate.
                    source = _sessionSource?.OpenSessionCaptureSource()
                        ?? (await OpenWithRecoveryAsync(AudioDeviceDirection.Capture, id => _devices!.OpenSource(id, sampleRateHz), ct)).Opened;
                }
                catch (Exception ex)
                {
                    return new(null, ex is AudioDeviceNotPresentException ? AudioStreamStatus.DeviceNotPresent : AudioStreamStatus.DeviceOpenFailed, ex.Message);
                }
                if (source is null) return new(null, AudioStreamStatus.DeviceNotPresent, "capture device " + CaptureDescriptor() + " not found");
                // Assigned null first so the two lambdas can capture the variable. They only read
                // it when events fire, which is after the assignment.
                CaptureSource created = null!;
                created = new CaptureSource(source, buffer => DispatchCapture(created, buffer), ex => FaultCapture(created, ex), sampleRateHz, new());
                // Handlers are hooked before StartAsync so no early buffer or fault is missed.
                source.AudioCaptured += created.SessionHandler;
                source.Faulted += created.SessionFault;
                try
                {
                    await source.StartAsync(ct);
                }
                catch (Exception ex)
                {
                    // On a failed start the source is unhooked and disposed, and nothing enters
                    // the map.
                    source.AudioCaptured -= created.SessionHandler;
                    source.Faulted -= created.SessionFault;
                    await StopSourceAsync(source);
                    return new(null, AudioStreamStatus.DeviceOpenFailed, ex.Message);
                }
                // Published only after a successful start, so the map never holds a source that
                // failed to start.
                lock (_captures) _captures[sampleRateHz] = created;
                cs = created;
                _logger.LogInformation("[audio] radio={Radio} opened capture {Device} at {Rate}Hz", _radioId, CaptureDescriptor(), source.Format.SampleRateHz);
            }

            // Each subscription gets a fresh Guid key, so one subscriberId may hold several
            // subscriptions at once.
            var subscription = new AudioCaptureSubscription(this, Guid.NewGuid(), subscriberId, cs.Source.Format, sampleRateHz, 64);
            cs.Subscriptions[subscription.Key] = subscription;
            var format = cs.Source.Format;
            // Example: a request for 8000 Hz on a device that opened at 48000 Hz returns
            // FormatMismatch with the text "48000 Hz, 1 ch (requested 8000 Hz)". Later 8000 Hz
            // requests share that source and get the same status.
            return new(subscription, format.SampleRateHz == sampleRateHz ? AudioStreamStatus.Available : AudioStreamStatus.FormatMismatch,
                $"{format.SampleRateHz} Hz, {format.Channels} ch (requested {sampleRateHz} Hz)");
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>
    /// Grants the one transmit lease: a sink on the session, else on the configured device. A sink
    /// whose rate differs from the request is handed out as <see cref="AudioStreamStatus.FormatMismatch"/>.
    /// </summary>
    public async Task<AudioTransmitResult> AcquireTransmitAsync(string holderId, int sampleRateHz, CancellationToken ct)
    {
        if (_disposed) return new(null, AudioStreamStatus.ShuttingDown, "audio is shutting down");
        if (!RenderConfigured) return new(null, AudioStreamStatus.NotConfigured, "no render device configured");
        await _renderGate.WaitAsync(ct);
        try
        {
            // A second holder is refused with AlreadyInUse and the current holder's id; nothing is
            // queued.
            if (_transmitLease is { } held) return new(null, AudioStreamStatus.AlreadyInUse, "transmit audio is held by " + held.HolderId);
            IAudioSink? sink;
            try
            {
                sink = _sessionSink?.OpenSessionTransmitSink()
                    ?? (await OpenWithRecoveryAsync(AudioDeviceDirection.Render, id => _devices!.OpenSink(id, sampleRateHz), ct)).Opened;
                if (sink is null) return new(null, AudioStreamStatus.DeviceNotPresent, "render device " + RenderDescriptor() + " not found");
                await sink.StartAsync(ct);
            }
            catch (Exception ex)
            {
                return new(null, ex is AudioDeviceNotPresentException ? AudioStreamStatus.DeviceNotPresent : AudioStreamStatus.DeviceOpenFailed, ex.Message);
            }
            var lease = new AudioTransmitLease(this, holderId, sink);
            // The fault handler captures this lease, so a fault always disposes the lease it
            // belongs to.
            sink.Faulted += ex => FaultTransmit(lease, ex);
            // Published before the gate is released, so a concurrent acquire sees it and is
            // refused.
            _transmitLease = lease;
            return new(lease, sink.Format.SampleRateHz == sampleRateHz ? AudioStreamStatus.Available : AudioStreamStatus.FormatMismatch,
                $"{sink.Format.SampleRateHz} Hz, {sink.Format.Channels} ch (requested {sampleRateHz} Hz)");
        }
        finally
        {
            _renderGate.Release();
        }
    }

    public bool TransmitLeaseHeld => _transmitLease != null;

    // Marks transmit audio as expected for the next five seconds, even before a lease is held.
    public void ExpectTransmitAudio()
    {
        // Example: with TickCount64 at 1_000_000 the deadline becomes 1_005_000. Calling again
        // moves the deadline forward instead of stacking.
        Interlocked.Exchange(ref _transmitAssertionExpiryTicks, Environment.TickCount64 + 5_000);
    }

    public void ClearTransmitExpectation()
    {
        // Zero is below any tick count, so after this only a held lease keeps
        // TransmitAudioExpected true.
        Interlocked.Exchange(ref _transmitAssertionExpiryTicks, 0);
    }

    /// <summary>
    /// True while a lease is held or before the deadline; both parts are read without a gate.
    /// </summary>
    public bool TransmitAudioExpected =>
        _transmitLease != null || Environment.TickCount64 < Interlocked.Read(ref _transmitAssertionExpiryTicks);

    internal async ValueTask ReleaseTransmitAsync(AudioTransmitLease lease)
    {
        // While disposing, DisposeAsync stops the lease's sink itself.
        if (_disposed || !await EnterGateAsync(_renderGate)) return;
        try
        {
            // A lease that is no longer current, whether already released or replaced, changes
            // nothing, so a repeated release does no harm.
            if (!ReferenceEquals(_transmitLease, lease)) return;
            _transmitLease = null;
        }
        finally
        {
            _renderGate.Release();
        }

        // The sink is stopped after the gate is released, so a new AcquireTransmitAsync can
        // proceed while this stop is still running.
        await StopSinkAsync(lease.Sink);
        _logger.LogInformation("[audio] radio={Radio} {Client} closed transmit sink",
            _radioId, lease.HolderId);
    }

    /// <summary>
    /// The handler delegates are kept so the exact instances can be unhooked later. RequestedRate
    /// is the map key, which may differ from Source.Format.
    /// </summary>
    private sealed record CaptureSource(
        IAudioSource Source,
        Action<AudioBuffer> SessionHandler,
        Action<Exception> SessionFault,
        int RequestedRate,
        ConcurrentDictionary<Guid, AudioCaptureSubscription> Subscriptions);
}
