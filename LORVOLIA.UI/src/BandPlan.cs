/// <summary>
/// Maps amateur band keys from BandKeys to frequency ranges in hertz, and separately lists band
/// keys in table order. BandNames stops at 6m, so 2m, 70cm and 23cm have ranges here but no entry
/// in that list.
/// </summary>
public static class BandPlan
{
    /// <summary>
    /// Rows run in ascending start frequency and do not overlap, so a frequency matches at most one
    /// row; for example 14_200_000 Hz lies between the 20m bounds 14_000_000 and 14_350_000.
    /// </summary>
    private static readonly (string band, long startHz, long endHz)[] BandRanges =
    [
        (BandKeys.Band160m, 1_800_000L, 2_000_000L),
        (BandKeys.Band80m, 3_500_000L, 4_000_000L),
        (BandKeys.Band60m, 5_060_000L, 5_450_000L),
        (BandKeys.Band40m, 7_000_000L, 7_300_000L),
        (BandKeys.Band30m, 10_100_000L, 10_150_000L),
        (BandKeys.Band20m, 14_000_000L, 14_350_000L),
        (BandKeys.Band17m, 18_068_000L, 18_168_000L),
        (BandKeys.Band15m, 21_000_000L, 21_450_000L),
        (BandKeys.Band12m, 24_890_000L, 24_990_000L),
        (BandKeys.Band10m, 28_000_000L, 29_700_000L),
        (BandKeys.Band6m, 50_000_000L, 54_000_000L),
        (BandKeys.Band2m, 144_000_000L, 148_000_000L),
        (BandKeys.Band70cm, 420_000_000L, 450_000_000L),
        (BandKeys.Band23cm, 1_240_000_000L, 1_300_000_000L)
    ];

    /// <summary>
    /// The keys of the first eleven bands in the frequency table.
    /// </summary>
    public static readonly IReadOnlyList<string> BandNames =
    [
        BandKeys.Band160m,
        BandKeys.Band80m,
        BandKeys.Band60m,
        BandKeys.Band40m,
        BandKeys.Band30m,
        BandKeys.Band20m,
        BandKeys.Band17m,
        BandKeys.Band15m,
        BandKeys.Band12m,
        BandKeys.Band10m,
        BandKeys.Band6m
    ];
}
