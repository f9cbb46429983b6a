/// <summary>
/// The band keys of <see cref="BandPlan"/>, each named for the band of the frequency range it
/// stands beside there.
/// </summary>
internal static class ConfigCache
{
    public const string FT4_80m_AUDIO = "160m";
    public const string FT4_40m_AUDIO = "80m";
    public const string FT4_60m_AUDIO = "60m";
    public const string FT4_43m_AUDIO = "40m";
    public const string FT4_30m_AUDIO = "30m";
    public const string FT4_20m_AUDIO = "20m";
    public const string FT4_17m_AUDIO = "17m";
    public const string FT4_15m_AUDIO = "15m";
    public const string FT4_12m_AUDIO = "12m";
    public const string FT4_10m_AUDIO = "10m";
    public const string FT4_6m_AUDIO = "6m";
    public const string FT4_2m_AUDIO = "2m";
    public const string FT4_70cm_AUDIO = "70cm";
    public const string FT4_23cm_AUDIO = "23cm";
}
