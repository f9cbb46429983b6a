namespace LORVOLIA.Core.Radio;

/// <summary>
/// Change-set names of one VFO's fields, in the form the group matches (e.g. <c>format.A.freq</c>).
/// </summary>
internal sealed record VfoChangeKeys(string Vfo)
{
    private readonly string _frequencyKey = "format." + Vfo + ".freq";
    private readonly string _modeKey = "format." + Vfo + ".mode";
    private readonly string _filterWidthKey = "format." + Vfo + ".filterwidth";

    public string FrequencyKey() => _frequencyKey;
    public string ModeKey() => _modeKey;
    public string FilterWidthKey() => _filterWidthKey;
}
