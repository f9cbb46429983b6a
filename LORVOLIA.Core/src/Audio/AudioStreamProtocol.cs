namespace LORVOLIA.Core.Audio;

/// <summary>One administered audio client owned by a Core-resident hub-audio host.</summary>
public sealed class AudioTransmitLease : IAsyncDisposable
{
    private int _released;

    internal AudioTransmitLease(RadioAudioHub hub, string holderId, IAudioSink sink)
    {
        _hub = hub;
        HolderId = holderId;
        Sink = sink;
    }

    private readonly RadioAudioHub _hub;

    /// <summary>The non-secret caller/session identity supplied at admission.</summary>
    public string HolderId { get; }
    internal IAudioSink Sink { get; }

    public AudioFormat Format => Sink.Format;

    public async Task WriteAsync(AudioBuffer buffer, CancellationToken ct)
    {
        // Writes after release are dropped silently rather than reaching a sink the hub may have
        // reassigned.
        if (Volatile.Read(ref _released) == 1) return;
        await Sink.RenderAsync(buffer, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first dispose call release the lease at the hub, even under
        // concurrent calls.
        if (Interlocked.Exchange(ref _released, 1) == 1) return;
        await _hub.ReleaseTransmitAsync(this);
    }
}

/// <summary>Outcome of an administered audio transmit request.</summary>
public readonly record struct AudioTransmitResult(AudioTransmitLease? Lease, AudioStreamStatus Status, string Detail);

/// <summary>Outcome of a receive-audio subscription request.</summary>
public readonly record struct AudioCaptureResult(AudioCaptureSubscription? Subscription, AudioStreamStatus Status, string Detail);
