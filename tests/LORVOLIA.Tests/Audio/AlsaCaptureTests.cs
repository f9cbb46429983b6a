using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LORVOLIA.Audio.Alsa;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Tests.Audio;

/// <summary>
/// Capture through the real libasound: ALSA_CONFIG_PATH points at a configuration whose only PCM,
/// <c>plughw</c> (the name the source opens), is the <c>file</c> plugin over the <c>null</c>
/// plugin, reading its samples from a FIFO. The null plugin has no clock and the file plugin keeps
/// returning the last period once its input ends, so the test holds the FIFO open until it has
/// looked at what the subscriber got.
/// setenv runs while no other test does, since glibc's environment is not safe to change
/// under concurrent readers.
/// </summary>
[Collection(nameof(AlsaCaptureTests))]
[CollectionDefinition(nameof(AlsaCaptureTests), DisableParallelization = true)]
public sealed class AlsaCaptureTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvolia-alsa-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Capture_DeliversTheInputSamplesToASubscriber()
    {
        // 100 ms of mono 48 kHz 16-bit ramp, little-endian as S16_LE.
        var pattern = Enumerable.Range(0, 4800).SelectMany(i => BitConverter.GetBytes((short)(i * 7 - 16000))).ToArray();
        var input = Path.Combine(_root, "in.fifo");
        Assert.Equal(0, mkfifo(input, 0x180));
        var config = Path.Combine(_root, "asound.conf");
        File.WriteAllText(config, $$"""
            pcm.plughw {
                @args [ CARD DEV ]
                @args.CARD { type string }
                @args.DEV { type integer }
                type file
                slave.pcm { type null }
                file "/dev/null"
                infile "{{input}}"
                format "raw"
            }
            """);
        Assert.Equal(0, setenv("ALSA_CONFIG_PATH", config, 1));
        Assert.True(AlsaLibrary.TryLoad(NullLogger.Instance), "libasound.so.2 must be installed");

        var enumerator = new AlsaDeviceEnumerator(NullLogger<AlsaDeviceEnumerator>.Instance, NullLoggerFactory.Instance,
            FakeLinuxFileSystem.OneCard(0, "Test", "Test Card"));
        var id = Assert.Single(await enumerator.EnumerateCaptureDevicesAsync(default)).Id;
        await using var source = enumerator.OpenSource(id);
        var received = new ConcurrentQueue<AudioBuffer>();
        source.AudioCaptured += received.Enqueue;
        byte[] captured;
        // Read-write keeps the open from waiting for a reader, and the FIFO from reaching its end.
        using (var fifo = new FileStream(input, FileMode.Open, FileAccess.ReadWrite))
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

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int mkfifo(string path, uint mode);
}
