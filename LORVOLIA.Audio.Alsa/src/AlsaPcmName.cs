using System.Globalization;

namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// Builds the PCM names the interface opens. <c>plughw</c> rather than <c>hw</c>: ALSA
/// performs sample-format and channel-count conversion itself, so the interface may request
/// any format the device lacks. Rate conversion comes from the <c>speexrate</c> plugin
/// (<see cref="AlsaRateConverters"/>) through the configuration this class can also render.
/// </summary>
public static class AlsaPcmName
{
    /// <summary>Name of the locally defined PCM.</summary>
    public const string LocalPcmName = "lorvolia";

    /// <summary>
    /// Example: card 1, device 0 gives "plughw:CARD=1,DEV=0".
    /// </summary>
    public static string PlugHw(int cardIndex, int device)
    {
        // Invariant culture keeps the numbers free of culture-specific digits or grouping.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"plughw:CARD={cardIndex},DEV={device}");
    }

    /// <summary>
    /// Inline libasound configuration that routes the given card and device through the
    /// rate converter.
    /// </summary>
    public static string ConverterConfiguration(int cardIndex, int device)
    {
        // Doubled braces are literal braces in the interpolated string; the inner chain is
        // speexrate, then lfe, then plug, then the hw device.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"<confdir:pcm/lorvolia.conf>" +
            $"pcm.{LocalPcmName}{{ @args [CARD] @args [DEV] type speexrate " +
            $"slave{{ pcm{{ type lfe slave{{ pcm{{ type plug slave{{ pcm \"hw:{cardIndex},{device}\" }} }} }} }} }} }}");
    }
}
