namespace LORVOLIA.Audio.Alsa;

/// <summary>The subset of the Linux file system functionality required by the USB device topology
/// resolution code. Abstracted so that the sysfs tree can be mocked in unit tests.</summary>
public interface ILinuxFileSystem
{
    /// <summary>Reads a text file, returns null when it does not exist.</summary>
    string? TryReadText(string path);

    /// <summary>Indicates whether a regular file or directory exists at the given path.</summary>
    bool FileExists(string path);

    /// <summary>Lists the names of the entries of a directory.</summary>
    IReadOnlyList<string> ListDirectoryNames(string path);

    /// <summary>Reads the target of a symbolic link, returns null when the path does not exist or is
    /// not a symbolic link.</summary>
    string? TryReadLink(string path);
}
