using System.Globalization;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;

/// <summary>Members of <see cref="RadioViewModel"/> that its other part uses and no part held.</summary>
public sealed partial class RadioViewModel
{
    /// <summary>The state carries no next-tune offsets, so a radio starts with none.</summary>
    private static Dictionary<string, VfoFrequencyOffsetConfiguration> CloneFrequencyOffsets(RadioState state) =>
        new(StringComparer.OrdinalIgnoreCase);

    private static VfoFrequencyOffsetConfiguration? CloneFrequencyOffset(Dictionary<string, VfoFrequencyOffsetConfiguration> offsets) =>
        offsets.Values.FirstOrDefault(o => o.Enabled);

    /// <summary>A VFO shows the receive meter when it is the one the reading belongs to, else when it is active.</summary>
    private bool ShouldShowSignal(string vfo, bool isActive) =>
        string.IsNullOrEmpty(SignalVfo) ? isActive : string.Equals(SignalVfo, vfo, StringComparison.OrdinalIgnoreCase);

    private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);

    /// <summary>MHz with a dot every three digits below it: 14074000 becomes "14.074.000".</summary>
    private static string FormatFrequency(long hz) =>
        (hz / 1_000_000).ToString(CultureInfo.InvariantCulture) + "." + (hz / 1_000 % 1_000).ToString("000", CultureInfo.InvariantCulture)
        + "." + (hz % 1_000).ToString("000", CultureInfo.InvariantCulture);

    /// <summary>The radio offers the named command (case-insensitive).</summary>
    public bool SupportsCapability(string name) => AvailableCommands.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Some command of the radio is limited to the named VFO scope (case-insensitive).</summary>
    public bool HasRestriction(string scope) => CommandVfoScopes.Values.Contains(scope, StringComparer.OrdinalIgnoreCase);

    /// <summary>The highest frequency the VFO tunes: 2 GHz widened by that VFO's enabled offset, else the radio's limit.</summary>
    public long GetMaxFrequency(string vfo) =>
        FrequencyOffsetsByVfo.TryGetValue(vfo, out var offset) && offset.Enabled && offset.OffsetHz > 0
            ? 2_000_000_000L + Math.Min(offset.OffsetHz, long.MaxValue - 2_000_000_000L)
            : MaxTuneFrequencyHz;
}
