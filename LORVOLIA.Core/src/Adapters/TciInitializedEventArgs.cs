/*
 * Carries the device description reported when a TCI session is initialized, as an EventArgs
 * payload whose constructor stores each argument unchanged in a get-only property.
 */
namespace LORVOLIA.Core.Adapters;

/// <summary>Device description reported once the TCI session has been initialized.</summary>
public class TciInitializedEventArgs : EventArgs
{
    /// <summary>
    /// No validation: null strings or lists, negative counts and a lower limit above the upper
    /// limit are all stored as given.
    /// </summary>
    public TciInitializedEventArgs(
        string deviceName, string protocolVersion, int trxCount, int channelCount,
        long lowerFrequencyLimit, long upperFrequencyLimit, bool receiveOnly,
        IReadOnlyList<string> supportedModes)
    {
        DeviceName = deviceName;
        ProtocolVersion = protocolVersion;
        TrxCount = trxCount;
        ChannelCount = channelCount;
        LowerFrequencyLimit = lowerFrequencyLimit;
        UpperFrequencyLimit = upperFrequencyLimit;
        ReceiveOnly = receiveOnly;
        // The list is kept by reference, so later changes to a mutable underlying collection show
        // through SupportedModes.
        SupportedModes = supportedModes;
    }

    public string DeviceName { get; }
    public string ProtocolVersion { get; }
    public int TrxCount { get; }
    public int ChannelCount { get; }
    public long LowerFrequencyLimit { get; }
    public long UpperFrequencyLimit { get; }
    public bool ReceiveOnly { get; }
    public IReadOnlyList<string> SupportedModes { get; }
}
