namespace LORVOLIA.Audio;

/// <summary>
/// Bounded, lock-protected FIFO byte ring buffer bridging the runtime layer's dedicated real-time
/// callback thread and the plugin's worker-thread pump consumer.
/// </summary>
/// <remarks>
/// Thread-safety contract: the runtime adapter's dedicated thread serializes
/// all writes, and the plugin's worker thread serializes all reads. The monitor lock below makes
/// the structure safe even under a (mis-)concurrent caller, but the intended deployment is one
/// writer thread and one reader thread. This deliberately avoids a lock-free true SPSC ring:
/// the real-time constraint applies to audio-CALLBACK-path code (the runtime adapter), whereas
/// under backpressure this writer path always drops the OLDEST buffered data rather than
/// blocking the OS callback, and the consumer drains bounded chunks quickly -- so memory and
/// correctness stay deterministic without the complexity of a hand-rolled SPSC implementation.
/// Overflow handling: when a write does not fit, the OLDEST buffered bytes are
/// discarded so the newest data always wins.
/// </remarks>
public sealed class AudioRingBuffer
{
    private readonly byte[] _buffer;
    private readonly object _sync = new();
    private int _head; // Next byte offset to read.
    private int _tail; // Next byte offset to write.
    private int _count;

    /// <summary>Initializes the ring buffer with a fixed byte capacity.</summary>
    public AudioRingBuffer(int capacityBytes)
    {
        // A zero capacity would make every modulo in Write and Read divide by zero.
        if (capacityBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacityBytes), "Ring buffer capacity must be positive.");
        }

        _buffer = new byte[capacityBytes];
    }

    /// <summary>Gets the fixed byte capacity.</summary>
    public int CapacityBytes => _buffer.Length;

    /// <summary>Gets the number of currently buffered bytes.</summary>
    public int Count
    {
        get { lock (_sync) { return _count; } }
    }

    /// <summary>
    /// Writes bytes into the buffer, discarding the oldest buffered bytes if capacity is
    /// exceeded.
    /// </summary>
    /// <returns>True when an overflow occurred and older data was discarded.</returns>
    /// <remarks>
    /// Designed for a single-producer caller: it never blocks or waits, matching
    /// the forbidden-behavior rules of the audio callback path. Under a concurrent producer
    /// misuse this documented overflow-discard policy may publish out of order; single-producer
    /// usage -- the intended deployment -- sees put-time FIFO order on <see cref="Read"/>.
    /// </remarks>
    public bool Write(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
        {
            return false;
        }

        var overflowed = false;

        // A single write larger than the whole buffer keeps only its newest bytes.
        if (data.Length > _buffer.Length)
        {
            var dropped = _buffer.Length;
            // Keep the last Length bytes. Example: capacity 4 with a 10-byte write keeps bytes
            // 6..9, and the buffer becomes full.
            data = data[(data.Length - dropped)..];
            overflowed = true;
        }

        lock (_sync)
        {
            var free = _buffer.Length - _count;
            if (data.Length > free)
            {
                var toDrop = data.Length - free;
                // Drop from the head only, so the oldest bytes go and the newest fit. Example:
                // capacity 8, count 6, a 5-byte write drops 3 and leaves 8 after the copy.
                _head = (_head + toDrop) % _buffer.Length;
                _count -= toDrop;
                overflowed = true;
            }

            // The write may wrap: fill up to the end of the array, then continue at index 0 for
            // the rest.
            var firstChunk = Math.Min(data.Length, _buffer.Length - _tail);
            data[..firstChunk].CopyTo(_buffer.AsSpan(_tail));
            if (firstChunk < data.Length)
            {
                data[firstChunk..].CopyTo(_buffer.AsSpan(0));
            }

            // Tail and head stay in [0, capacity) through modulo, and count stays in [0,
            // capacity], so a full buffer has head == tail.
            _tail = (_tail + data.Length) % _buffer.Length;
            _count += data.Length;

            return overflowed;
        }
    }

    /// <summary>Reads up to the size of <paramref name="destination"/> bytes, in FIFO order.</summary>
    /// <returns>The number of bytes actually copied into <paramref name="destination"/>.</returns>
    public int Read(Span<byte> destination)
    {
        lock (_sync)
        {
            var toCopy = Math.Min(destination.Length, _count);
            // An empty buffer or an empty destination returns 0 without moving head.
            if (toCopy == 0)
            {
                return 0;
            }

            // The read mirrors the write: take up to the array end, then the wrapped remainder
            // from index 0.
            var firstChunk = Math.Min(toCopy, _buffer.Length - _head);
            _buffer.AsSpan(_head, firstChunk).CopyTo(destination);
            if (firstChunk < toCopy)
            {
                _buffer.AsSpan(0, toCopy - firstChunk).CopyTo(destination[firstChunk..]);
            }

            _head = (_head + toCopy) % _buffer.Length;
            _count -= toCopy;

            return toCopy;
        }
    }
}
