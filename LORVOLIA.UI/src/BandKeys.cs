/// <summary>
/// The band keys of <see cref="BandPlan"/>, each named for its band.
/// </summary>
internal static class BandKeys
{
    public const string Band160m = "160m";
    public const string Band80m = "80m";
    public const string Band60m = "60m";
    public const string Band40m = "40m";
    public const string Band30m = "30m";
    public const string Band20m = "20m";
    public const string Band17m = "17m";
    public const string Band15m = "15m";
    public const string Band12m = "12m";
    public const string Band10m = "10m";
    public const string Band6m = "6m";
    public const string Band2m = "2m";
    public const string Band70cm = "70cm";
    public const string Band23cm = "23cm";
}
