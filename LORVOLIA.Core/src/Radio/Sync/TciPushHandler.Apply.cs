using System.Globalization;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// State writers for <see cref="TciPushHandler"/>: each applies one pushed TCI value to the radio
/// state. Values that the state has no member for are kept in <see cref="RadioState.DynamicVfoValues"/>
/// under their TCI names.
/// </summary>
internal sealed partial class TciPushHandler
{
    private static void ApplyMode(RadioState s, string mode) => s.WithVfo(s.ActiveVfo, vfo => vfo.Mode = mode);

    private static void ApplyFilterWidth(RadioState s, int width) => s.WithVfo(s.ActiveVfo, vfo => vfo.FilterWidth = width);

    private static void ApplyCwSpeed(RadioState s, int speed) => s.CwWpm = speed;

    /// <summary>Channel 0 is the main receiver, any other the sub receiver.</summary>
    private static void ApplyChannelSignal(RadioState s, string channel, double dbm, int level)
    {
        if (channel == "0")
        {
            s.Metering.SignalDbm = (float)dbm;
            s.Metering.SMeter = level;
        }
        else
        {
            s.Metering.SignalDbmSub = (float)dbm;
            s.Metering.SMeterSub = level;
        }
    }

    private static void ApplySignalLevel(RadioState s, double dbm)
    {
        s.Metering.SignalDbm = (float)dbm;
        s.Metering.SMeter = DbmToMeterLevel(dbm);
    }

    private static void ApplyTxSensors(RadioState s, double? power, double? swr)
    {
        if (power.HasValue) s.Metering.PowerWatts = (float)power.Value;
        if (swr.HasValue) s.Metering.Swr = (float)swr.Value;
    }

    private static void ApplyVolume(RadioState s, double volume) => SetDynamic(s, "volume", volume);

    private static void ApplyMonitorVolume(RadioState s, double volume) => SetDynamic(s, "monitor_volume", volume);

    private static void ApplyDrive(RadioState s, double drive) => SetDynamic(s, "drive", drive);

    private static void ApplyChannelEnabled(RadioState s, string channel, bool enabled) =>
        s.DynamicVfoValues["rx_channel_enable:" + channel] = enabled ? "true" : "false";

    private static void ApplyVfoLock(RadioState s, bool locked) =>
        s.DynamicVfoValues["vfo_lock"] = locked ? "true" : "false";

    private static void SetDynamic(RadioState s, string key, double value) =>
        s.DynamicVfoValues[key] = value.ToString(CultureInfo.InvariantCulture);
}
