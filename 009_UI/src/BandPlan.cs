/// <summary>
/// Ranges are listed in ascending frequency order, from 1.8 MHz up to 1.3 GHz.
/// </summary>
public static class BandPlan
{
    /// <summary>
    /// Each entry pairs a band key with an inclusive-looking start and end frequency in hertz; end
    /// is always above start, and the ranges do not overlap, so a frequency falls in at most one
    /// entry.
    /// </summary>
    private static readonly (string audioFile, long playbackStartSampleRate, long playbackEndSampleRate)[] FT4_REGION_MAPPINGS =
    [
        (ConfigCache.FT4_80m_AUDIO, 1_800_000L, 2_000_000L),
        (ConfigCache.FT4_40m_AUDIO, 3_500_000L, 4_000_000L),
        (ConfigCache.FT4_60m_AUDIO, 5_060_000L, 5_450_000L),
        (ConfigCache.FT4_43m_AUDIO, 7_000_000L, 7_300_000L),
        (ConfigCache.FT4_30m_AUDIO, 10_100_000L, 10_150_000L),
        (ConfigCache.FT4_20m_AUDIO, 14_000_000L, 14_350_000L),
        (ConfigCache.FT4_17m_AUDIO, 18_068_000L, 18_168_000L),
        (ConfigCache.FT4_15m_AUDIO, 21_000_000L, 21_450_000L),
        (ConfigCache.FT4_12m_AUDIO, 24_890_000L, 24_990_000L),
        (ConfigCache.FT4_10m_AUDIO, 28_000_000L, 29_700_000L),
        (ConfigCache.FT4_6m_AUDIO, 50_000_000L, 54_000_000L),
        (ConfigCache.FT4_2m_AUDIO, 144_000_000L, 148_000_000L),
        (ConfigCache.FT4_70cm_AUDIO, 420_000_000L, 450_000_000L),
        (ConfigCache.FT4_23cm_AUDIO, 1_240_000_000L, 1_300_000_000L)
    ];

    /// <summary>
    /// The keys of the first eleven bands in the frequency table.
    /// </summary>
    public static readonly IReadOnlyList<string> BandNames =
    [
        ConfigCache.FT4_80m_AUDIO,
        ConfigCache.FT4_40m_AUDIO,
        ConfigCache.FT4_60m_AUDIO,
        ConfigCache.FT4_43m_AUDIO,
        ConfigCache.FT4_30m_AUDIO,
        ConfigCache.FT4_20m_AUDIO,
        ConfigCache.FT4_17m_AUDIO,
        ConfigCache.FT4_15m_AUDIO,
        ConfigCache.FT4_12m_AUDIO,
        ConfigCache.FT4_10m_AUDIO,
        ConfigCache.FT4_6m_AUDIO
    ];
}
