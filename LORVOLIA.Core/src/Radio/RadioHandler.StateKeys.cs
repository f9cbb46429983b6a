namespace LORVOLIA.Core.Radio;

public partial class RadioHandler
{
    /// <summary>
    /// Lower-case state keys that a handbook response field may write into the radio state.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownStateKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "frequency", "mode", "vfo", "txvfo", "split", "ptt", "filterwidth",
        "smeter", "smetersub", "smetermeter", "smetermetersub", "signaldbm", "signaldbmsub",
        "swr", "swrmeter", "power", "powerwatts", "powermeter", "alc",
        "rit", "ritoffset", "xit", "xitoffset", "cwwpm", "tuner",
    };

    /// <summary>
    /// Prefixes of VFO-qualified keys such as <c>frequency_a</c> or <c>mode_b</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownVfoQualifiedPrefixes = ["frequency_", "mode_", "filterwidth_"];
}
