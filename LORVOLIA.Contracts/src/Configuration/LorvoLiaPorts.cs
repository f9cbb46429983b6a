/*
 * Default, minimum and maximum listen ports, plus the rule that maps a group index to its control
 * port.
 */
namespace LORVOLIA.Contracts.Configuration;

public static class LorvoLiaPorts
{
    public const int DefaultManagementPort = 17300;
    public const int MinListenPort = 1024;
    public const int MaxListenPort = 65535;
    public const int DefaultControlPort = 17301;
    public const int ReservedRangeLength = 32;

    /// <summary>
    /// Index 0 or any negative index gets 17301, and index 3 gets 17304.
    /// </summary>
    public static int ControlPortForGroupIndex(int groupIndex) =>
        DefaultControlPort + (groupIndex > 0 ? groupIndex : 0);
}
