using System.Collections.Concurrent;
using LORVOLIA.Audio.Alsa;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Tests.Audio;

/// <summary>
/// Capture through the real libasound, its <c>plughw</c> PCM fed from a FIFO (<see cref="AlsaFifoInput"/>).
/// The tests of this collection run while no other test does, since they set ALSA_CONFIG_PATH.
/// </summary>
[Collection(nameof(AlsaCaptureTests))]
[CollectionDefinition(nameof(AlsaCaptureTests), DisableParallelization = true)]
public sealed class AlsaCaptureTests
{
    [Fact]
    public async Task Capture_DeliversTheInputSamplesToASubscriber()
    {
        // 100 ms of mono 48 kHz 16-bit ramp, little-endian as S16_LE.
        var pattern = Enumerable.Range(0, 4800).SelectMany(i => BitConverter.GetBytes((short)(i * 7 - 16000))).ToArray();
        using var alsa = new AlsaFifoInput();
        var enumerator = new AlsaDeviceEnumerator(NullLogger<AlsaDeviceEnumerator>.Instance, NullLoggerFactory.Instance,
            FakeLinuxFileSystem.OneCard(0, "Test", "Test Card"));
        var id = Assert.Single(await enumerator.EnumerateCaptureDevicesAsync(default)).Id;
        await using var source = enumerator.OpenSource(id);
        var received = new ConcurrentQueue<AudioBuffer>();
        source.AudioCaptured += received.Enqueue;
        byte[] captured;
        using (var fifo = alsa.OpenWriter())
        {
            fifo.Write(pattern);
            await source.StartAsync(default);
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (received.Sum(b => b.Data.Length) < pattern.Length && DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }

            captured = received.SelectMany(b => b.Data.ToArray()).ToArray();
        }

        await source.StopAsync();
        Assert.Equal(new AudioFormat(48_000, 1), source.Format);
        Assert.All(received, b => Assert.Equal(source.Format, b.Format));
        Assert.Equal(pattern, captured);
    }
}
