/*
 * Streams captured audio into a radio session held by a connection client. Starting a session
 * stops any earlier one and opens the capture device. It then asks the connection for an open
 * contract in the capture's format and sets up a bounded packet channel, a background send task
 * and an AudioWritten subscription. Stopping snapshots and clears the session fields, tears down
 * capture and the send loop, then closes the remote stream. A failed close is remembered and
 * retried later. A single semaphore serializes start and stop, which also protects the non-atomic
 * session fields.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

public sealed partial class AudioInputService : IDisposable
{
    private readonly RadioSessionClient _connection;
    private readonly AudioCapture _capture;
    private readonly ILogger<AudioInputService>? _logger;
    /// <summary>
    /// Count 1 lets only one start or stop run at a time; StopSessionCoreAsync and the release
    /// helpers rely on being called under it.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    private CancellationTokenSource? _cts;
    private Channel<byte[]>? _sendChannel;
    private Task? _sendLoopTask;

    private uint _sessionGuid;
    /// <summary>
    /// GUID of a stream whose close failed, or 0 when none is pending; it has only one slot, so a
    /// newer failure overwrites an older one.
    /// </summary>
    private uint _pendingCloseGuid;
    private string? _sessionTitle;
    private int _sampleRate;
    private int _channels;
    private DateTime _startedAtUtc;

    /// <summary>
    /// These counters are reset at session start and read for the stop log; Interlocked is used
    /// because the send loop updates them on another thread.
    /// </summary>
    private long _totalBytes;
    private long _totalPackets;
    private long _sentPackets;
    private long _sentBytes;

    public AudioInputService(RadioSessionClient connection, AudioCapture capture, ILogger<AudioInputService>? logger = null)
    {
        _connection = connection;
        _capture = capture;
        _logger = logger;

        connection.ConnectionChanged += OnConnectionChanged;
    }

    public void Dispose()
    {
        _connection.ConnectionChanged -= OnConnectionChanged;

        try
        {
            // Blocks synchronously on the async stop; the gate is disposed only afterwards,
            // because the stop still has to acquire it.
            StopSessionAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "RadioRuntime stop during dispose failed.");
        }

        _sessionGate.Dispose();
    }

    public async Task<OpenResult> EnsureSessionStartedAsync(
        string deviceId,
        string requestedTitle)
    {
        await _sessionGate.WaitAsync();
        try
        {
            // Any earlier session is torn down and a pending close retried before validating
            // input, so a failed open leaves nothing running.
            await StopSessionCoreAsync();

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                _logger?.LogWarning("Audio input open requested without device.");
                return OpenResult.Failed;
            }

            var captureResult = _capture.Open(deviceId);
            // OpenedOnDefault is accepted here, but a successful start still returns Opened at the
            // end.
            if (captureResult != OpenResult.Opened && captureResult != OpenResult.OpenedOnDefault)
            {
                return captureResult;
            }

            var format = _capture.Format;
            var createOpen = await _connection.TryCreateOpenContractAsync(requestedTitle, "pcm", format.Item1, format.Item2);
            // Null means the connection refused the stream; capture is already open and must be
            // stopped.
            if (createOpen is null)
            {
                _capture.Stop();
                return OpenResult.StreamRefused;
            }

            // For example, capture at 48000 Hz/2 ch against a contract reporting 44100 Hz closes
            // the just-opened stream and fails.
            if (createOpen.Value.SampleRate() != format.Item1 || createOpen.Value.Channels() != format.Item2)
            {
                _logger?.LogWarning(
                    "Radio session {0} format {1} Hz/{2} ch does not match capture format {3} Hz/{4} ch.",
                    requestedTitle,
                    createOpen.Value.SampleRate(),
                    createOpen.Value.Channels(),
                    format.Item1,
                    format.Item2);

                await _connection.TryCreateCloseAsync(createOpen.Value.Guid());
                _capture.Stop();
                return OpenResult.Failed;
            }

            // Fields are set only after every check passes; a non-null _sessionTitle is what
            // StopSessionCoreAsync treats as an active session.
            _sessionGuid = createOpen.Value.Guid();
            _sessionTitle = requestedTitle;
            _sampleRate = format.Item1;
            _channels = format.Item2;
            _startedAtUtc = DateTime.UtcNow;

            Interlocked.Exchange(ref _totalBytes, 0);
            Interlocked.Exchange(ref _totalPackets, 0);
            Interlocked.Exchange(ref _sentPackets, 0);
            Interlocked.Exchange(ref _sentBytes, 0);

            _cts = new CancellationTokenSource();
            // Holds 12 packets; when the sender lags, a 13th write discards the oldest packet
            // rather than blocking, so queued latency stays bounded.
            _sendChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(12)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
            });

            _capture.AudioWritten += OnAudioWritten;
            _sendLoopTask = Task.Run(SendLoopAsync);

            _logger?.LogInformation(
                "Radio session {0} started (GUID {1}, {2} Hz, {3} channels).",
                requestedTitle,
                _sessionGuid,
                _sampleRate,
                _channels);
            return OpenResult.Opened;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "EnsureSessionStarted failed for {0}.", requestedTitle);
            // Cleans up a partially started session; capture may already be running or fields may
            // already be set.
            await StopSessionCoreAsync();
            return OpenResult.Failed;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    public async Task StopSessionAsync()
    {
        await _sessionGate.WaitAsync();
        try
        {
            await StopSessionCoreAsync();
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    private async Task StopSessionCoreAsync()
    {
        // With no session and no capture there is nothing to stop, but an earlier failed close is
        // still retried.
        if (_sessionTitle is null && !_capture.IsCapturing())
        {
            await ReleasePendingCloseAsync();
            return;
        }

        var guid = _sessionGuid;
        var title = _sessionTitle;
        var startedAt = _startedAtUtc;
        var cts = _cts;
        var sendLoopTask = _sendLoopTask;
        var sendChannel = _sendChannel;

        // Fields are cleared before any await, so the service reports no session even if a later
        // step throws.
        _sessionTitle = null;
        _sessionGuid = 0;
        _sampleRate = 0;
        _channels = 0;
        _startedAtUtc = default;
        _cts = null;
        _sendLoopTask = null;
        _sendChannel = null;

        // Unsubscribing before the channel is completed stops new audio from reaching a channel
        // that is being shut down.
        _capture.AudioWritten -= OnAudioWritten;
        _capture.Stop();

        try
        {
            // Either cancellation or completion ends the read loop; the cancellation case is
            // caught inside PumpChunksAsync.
            cts?.Cancel();
            sendChannel?.Writer.TryComplete();

            if (sendLoopTask is not null)
            {
                await sendLoopTask;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Radio send loop did not exit cleanly.");
        }
        finally
        {
            cts?.Dispose();
        }

        // A GUID of 0 means no remote stream was opened.
        if (guid != 0)
        {
            await ReleaseStreamAsync(guid);
        }

        // If the close above failed, this retries it once immediately; if it fails again, the GUID
        // stays pending for the next start or stop.
        await ReleasePendingCloseAsync();

        if (title is not null)
        {
            // An unset start time yields 0 seconds instead of the time elapsed since
            // DateTime.MinValue.
            var elapsed = startedAt == default ? TimeSpan.Zero : DateTime.UtcNow - startedAt;
            _logger?.LogInformation(
                "Radio session {0} stopped ({1:F2}s, {2} total, {3} packets, {4} sent, {5} bytes sent)",
                title,
                elapsed.TotalSeconds,
                Interlocked.Read(ref _totalBytes),
                Interlocked.Read(ref _totalPackets),
                Interlocked.Read(ref _sentPackets),
                Interlocked.Read(ref _sentBytes));
        }
    }

    /// <summary>
    /// Success clears the pending slot only if it holds this GUID; an error result or an exception
    /// records the GUID as pending.
    /// </summary>
    private async Task ReleaseStreamAsync(uint guid)
    {
        try
        {
            var result = await _connection.TryCreateCloseAsync(guid);
            if (result.Succeeded())
            {
                if (_pendingCloseGuid == guid)
                {
                    _pendingCloseGuid = 0;
                }

                return;
            }

            _pendingCloseGuid = guid;
            _logger?.LogWarning("Release of radio stream GUID {0} failed: {1}.", guid, result.Error() ?? "unknown");
        }
        catch (Exception ex)
        {
            _pendingCloseGuid = guid;
            _logger?.LogWarning(ex, "Release of radio stream GUID {0} threw.", guid);
        }
    }

    private async Task ReleasePendingCloseAsync()
    {
        var guid = _pendingCloseGuid;
        if (guid == 0)
        {
            return;
        }

        // The slot is cleared before retrying because ReleaseStreamAsync sets it again on failure.
        _pendingCloseGuid = 0;
        _logger?.LogInformation("Retrying release of stale radio stream GUID {0}.", guid);
        await ReleaseStreamAsync(guid);
    }

    /// <summary>
    /// Sends each queued packet with a per-call sequence number that starts at 0 and increases by
    /// one per packet, then updates the sent counters.
    /// </summary>
    private async Task PumpChunksAsync(
        ChannelReader<byte[]> reader,
        CancellationToken token,
        uint guid,
        int sampleRate,
        int channels)
    {
        uint sequence = 0;

        try
        {
            // Ends when the channel is completed or the token is canceled; cancellation is
            // swallowed, and other exceptions are logged and end the loop.
            await foreach (var packet in reader.ReadAllAsync(token))
            {
                await _connection.TryCreateAudioAsync(guid, sampleRate, channels, sequence++, packet);
                Interlocked.Increment(ref _sentPackets);
                Interlocked.Add(ref _sentBytes, packet.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Radio send loop terminated.");
        }
    }
}
