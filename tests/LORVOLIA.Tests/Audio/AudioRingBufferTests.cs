/*
 * Checks that the ring buffer keeps its newest bytes when a write overflows its capacity.
 */
using LORVOLIA.Audio;

namespace LORVOLIA.Tests.Audio;

public sealed class AudioRingBufferTests
{
    [Fact]
    public void Overflow_DropsTheOldestBytes()
    {
        var ring = new AudioRingBuffer(4);
        var destination = new byte[8];

        Assert.False(ring.Write(new byte[] { 1, 2, 3 }));
        // Six bytes go into four, so 1 and 2 are dropped and Write returns true.
        Assert.True(ring.Write(new byte[] { 4, 5, 6 }));
        Assert.Equal(4, ring.Read(destination));
        Assert.Equal(new byte[] { 3, 4, 5, 6 }, destination[..4]);

        // Seven bytes go into an emptied four-byte ring, and only the last four stay.
        Assert.True(ring.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7 }));
        Assert.Equal(4, ring.Read(destination));
        Assert.Equal(new byte[] { 4, 5, 6, 7 }, destination[..4]);
    }
}
