using LORVOLIA.Audio.Alsa;

namespace LORVOLIA.Tests.Audio;

/// <summary>An in-memory /proc and /sys tree: files, symbolic links, and directories implied by their paths.</summary>
internal sealed class FakeLinuxFileSystem : ILinuxFileSystem
{
    public Dictionary<string, string> Files { get; } = new();
    public Dictionary<string, string> Links { get; } = new();

    public string? TryReadText(string path) => Files.GetValueOrDefault(path);

    public bool FileExists(string path) => Files.ContainsKey(path);

    public IReadOnlyList<string> ListDirectoryNames(string path) =>
        Files.Keys.Where(p => p.StartsWith(path + "/", StringComparison.Ordinal))
            .Select(p => p[(path.Length + 1)..]).Where(rest => rest.Contains('/'))
            .Select(rest => rest[..rest.IndexOf('/')]).Distinct().ToList();

    public string? TryReadLink(string path) => Links.GetValueOrDefault(path);

    /// <summary>One card in /proc/asound with a mono 48 kHz capture PCM and a playback PCM on device 0.</summary>
    public static FakeLinuxFileSystem OneCard(int index, string id, string name)
    {
        var fs = new FakeLinuxFileSystem();
        fs.Files["/proc/asound/cards"] = $" {index} [{id,-15}]: USB-Audio - {name}\n                      {name} at usb-0000:00:14.0-3.2, full speed\n";
        fs.Files[$"/proc/asound/card{index}/pcm0c/info"] = "card: 1\ndevice: 0\nname: USB Audio\n";
        fs.Files[$"/proc/asound/card{index}/pcm0p/info"] = "card: 1\ndevice: 0\nname: USB Audio\n";
        fs.Files[$"/proc/asound/card{index}/stream0"] =
            $"{name}\n\nPlayback:\n  Interface 1\n    Channels: 2\n    Rates: 44100, 48000\n\nCapture:\n  Interface 2\n    Channels: 1\n    Rates: 48000\n";
        return fs;
    }
}
