using System.Threading.Channels;

namespace LORVOLIA.Core.Audio;

/// <summary>
/// A bounded, per-subscriber stream out of the hub. Each subscriber has its own channel so one slow
/// consumer drops only its own buffers and never back-pressures the pump (spec §10.3 drop-oldest).
/// </summary>
public sealed class AudioCaptureSubscription : IAsyncDisposable
{
    private readonly RadioAudioHub hub;
    private readonly Channel<AudioBuffer> channel;
    /// <summary>
    /// Counts buffers discarded by DropOldest; the channel's item-dropped callback increments it,
    /// and DroppedBuffers reads it with Interlocked so a reader on another thread sees a whole
    /// 64-bit value.
    /// </summary>
    private long dropped;
    /// <summary>
    /// Set to 1 by the first DisposeAsync; Interlocked.Exchange makes a second or concurrent
    /// dispose a no-op instead of releasing twice from the hub.
    /// </summary>
    private int released;

    internal AudioCaptureSubscription(
        RadioAudioHub hub, Guid key, string subscriberId, AudioFormat format, int requestedSampleRateHz, int capacity)
    {
        this.hub = hub;
        this.Key = key;
        this.SubscriberId = subscriberId;
        this.Format = format;
        this.RequestedSampleRateHz = requestedSampleRateHz;
        // SingleReader and SingleWriter let the channel skip locking, so only one consumer may
        // drain Buffers and only the hub's pump may call Offer.
        this.channel = Channel.CreateBounded<AudioBuffer>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
        }, buffer => Interlocked.Increment(ref dropped));
    }

    internal Guid Key { get; }

    internal int RequestedSampleRateHz { get; }

    /// <summary>The exact id this subscription was acquired with — the <b>install-owner</b> lease identity (see
    /// <see cref="AudioCaptureOptions"/> owner/install rule).</summary>
    public string SubscriberId { get; }

    public AudioFormat Format { get; }

    /// <summary>The consumer drains this. Completes when the subscription is disposed or the pump faults.</summary>
    public ChannelReader<AudioBuffer> Buffers => this.channel.Reader;

    /// <summary>Buffers this consumer missed to backpressure (oldest dropped first).</summary>
    public long DroppedBuffers => Interlocked.Read(ref this.dropped);

    internal void Offer(AudioBuffer buffer)
    {
        // TryWrite on a DropOldest channel never blocks: the oldest buffer is discarded to make room.
        this.channel.Writer.TryWrite(buffer);
    }

    internal void Complete() => this.channel.Writer.TryComplete();

    public async ValueTask DisposeAsync()
    {
        // Only the caller that flips released from 0 to 1 goes on to release; every later call
        // returns at once.
        if (Interlocked.Exchange(ref this.released, 1) == 1)
        {
            return;
        }

        // Completing the channel is left to the hub, which calls Complete; disposing here does not
        // touch the writer directly.
        await this.hub.ReleaseCaptureAsync(this).ConfigureAwait(false);
    }
}
