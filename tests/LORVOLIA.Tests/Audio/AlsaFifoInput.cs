using System.Runtime.InteropServices;
using LORVOLIA.Audio.Alsa;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Tests.Audio;

/// <summary>
/// The real libasound with ALSA_CONFIG_PATH pointing at a configuration whose only PCM,
/// <c>plughw</c> (the name the sources open), is the <c>file</c> plugin over the <c>null</c>
/// plugin, reading its samples from a FIFO. The null plugin has no clock and the file plugin keeps
/// returning the last period once its input ends, so a test holds the FIFO open (see
/// <see cref="OpenWriter"/>) until it has looked at what the capture delivered.
/// setenv must run while no other test does, since glibc's environment is not safe to change
/// under concurrent readers: use it only from the <see cref="AlsaCaptureTests"/> collection.
/// </summary>
internal sealed class AlsaFifoInput : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvolia-alsa-").FullName;

    public AlsaFifoInput()
    {
        FifoPath = Path.Combine(_root, "in.fifo");
        Assert.Equal(0, mkfifo(FifoPath, 0x180));
        var config = Path.Combine(_root, "asound.conf");
        File.WriteAllText(config, $$"""
            pcm.plughw {
                @args [ CARD DEV ]
                @args.CARD { type string }
                @args.DEV { type integer }
                type file
                slave.pcm { type null }
                file "/dev/null"
                infile "{{FifoPath}}"
                format "raw"
            }
            """);
        Assert.Equal(0, setenv("ALSA_CONFIG_PATH", config, 1));
        Assert.True(AlsaLibrary.TryLoad(NullLogger.Instance), "libasound.so.2 must be installed");
    }

    public string FifoPath { get; }

    /// <summary>
    /// Opens the FIFO read-write, which keeps the open from waiting for a reader and the FIFO from
    /// reaching its end; open it before the PCM, and close it before stopping the capture.
    /// </summary>
    public FileStream OpenWriter() => new(FifoPath, FileMode.Open, FileAccess.ReadWrite);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int mkfifo(string path, uint mode);
}
