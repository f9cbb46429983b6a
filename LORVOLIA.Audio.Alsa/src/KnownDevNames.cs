namespace LORVOLIA.Audio.Alsa;

/// <summary>Name prefixes of device nodes under /dev.</summary>
internal static class KnownDevNames
{
    /// <summary>USB CDC-ACM serial ports, as many radios' built-in USB interfaces present them.</summary>
    public const string TtyAcmPrefix = "ttyACM";
}
