/*
 * Resolves audio-related TCI commands against an immutable negotiation record and returns an
 * outcome together with the settings to keep. Resolve dispatches on the command name. Every
 * handler except start and stop first runs its arguments through Canonicalize. Each handler then
 * requires receiver 0, and either answers a read when no value follows, validates and applies a
 * value through a with-expression, or rejects. A reject hands back the unchanged current settings,
 * so callers carry the returned settings into their next Resolve call.
 */
using System.Collections.Generic;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// While SamplesPerPacketExplicit is false, a sample-rate change also resets SamplesPerPacket to
/// the official size for the new rate.
/// </summary>
public sealed record TciAudioNegotiation(
    int SampleRateHz,
    TciSampleFormat SampleFormat,
    int Channels,
    int SamplesPerPacket,
    int TxBufferingMs,
    bool SamplesPerPacketExplicit = false,
    bool Streaming = false)
{
    /// <summary>
    /// These values agree with the official table: 48000 Hz pairs with 2048 samples per packet,
    /// which is what Samplerate would derive.
    /// </summary>
    public static readonly TciAudioNegotiation Default = new(48000, TciSampleFormat.Float32, 2, 2048, 50);
}

public static class TciAudioNegotiator
{
    private static readonly HashSet<int> OfficialSampleRates = [8000, 12000, 24000, 48000];
    /// <summary>
    /// Keys are exactly the members of OfficialSampleRates, so the indexer in Samplerate cannot
    /// miss once the set check has passed.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> OfficialSamplesPerPacket = new Dictionary<int, int>
    {
        [8000] = 256,
        [12000] = 512,
        [24000] = 1024,
        [48000] = 2048,
    };

    public static TciAudioCommandResolution Resolve(TciStatement statement, TciAudioNegotiation current)
    {
        // Null arguments become an empty list, which every handler rejects as an unsupported
        // receiver.
        var args = statement.Arguments ?? [];
        return statement.Command switch
        {
            "audio_start" => Start(args, current, streaming: true),
            "audio_stop" => Start(args, current, streaming: false),
            "audio_samplerate" => Samplerate(Canonicalize(args), current),
            "audio_sample_format" => SampleFormat(Canonicalize(args), current),
            "audio_channels" => Channels(Canonicalize(args), current),
            "audio_samples_per_packet" => SamplesPerPacket(Canonicalize(args), current),
            "audio_tx_audio_buffering" => TxBuffering(Canonicalize(args), current),
            _ => new(TciAudioCommandOutcome.Unknown, current, null, null, "TCI command is not an audio command"),
        };
    }

    private static IReadOnlyList<string> Canonicalize(IReadOnlyList<string> args)
    {
        // A single argument that is not the integer 0 is taken as a value for receiver 0, so
        // "24000" becomes ["0","24000"]. A lone "0" stays as it is and acts as a read on receiver
        // 0.
        if (args.Count == 1 && (!int.TryParse(args[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var receiver) || receiver != 0))
            return ["0", args[0]];
        return args;
    }

    private static TciAudioCommandResolution Start(IReadOnlyList<string> args, TciAudioNegotiation current,
        bool streaming)
    {
        // Start and stop skip Canonicalize, so their first argument must itself be receiver 0;
        // only the Streaming flag changes.
        if (!IsReceiverZero(args, 0)) return Reject(current, "unsupported receiver");
        var command = streaming ? "audio_start" : "audio_stop";
        return Applied(current with { Streaming = streaming }, command + ":0");
    }

    private static TciAudioCommandResolution Samplerate(IReadOnlyList<string> args, TciAudioNegotiation current)
    {
        if (!IsReceiverZero(args, 0)) return Reject(current, "unsupported receiver");
        if (args.Count < 2) return Read(current, "audio_samplerate:0," + current.SampleRateHz);
        if (!int.TryParse(args[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var rate) ||
            !OfficialSampleRates.Contains(rate))
            return Reject(current, "unsupported sample rate '" + args[1] + "'");

        var next = current with { SampleRateHz = rate };
        // Example: at 48000 Hz with no explicit size, switching to 12000 gives SamplesPerPacket
        // 512. Once audio_samples_per_packet has been applied, the chosen size survives later rate
        // changes.
        if (!current.SamplesPerPacketExplicit)
            next = next with { SamplesPerPacket = OfficialSamplesPerPacket[rate] };
        return Applied(next, "audio_samplerate:0," + rate);
    }

    private static TciAudioCommandResolution SampleFormat(IReadOnlyList<string> args, TciAudioNegotiation current)
    {
        if (!IsReceiverZero(args, 0)) return Reject(current, "unsupported receiver");
        if (args.Count < 2) return Read(current, "audio_sample_format:0," + current.SampleFormat);
        if (!TryFormat(args[1], out var format))
            return Reject(current, "unsupported sample format '" + args[1] + "'");
        // The echo uses the enum member name, so a request of "FLOAT32" is answered as Float32.
        return Applied(current with { SampleFormat = format }, "audio_sample_format:0," + format);
    }

    private static TciAudioCommandResolution Channels(IReadOnlyList<string> args, TciAudioNegotiation current)
    {
        if (!IsReceiverZero(args, 0)) return Reject(current, "unsupported receiver");
        if (args.Count < 2) return Read(current, "audio_channels:0," + current.Channels);
        if (!int.TryParse(args[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var channels) ||
            channels is not (1 or 2))
            return Reject(current, "unsupported channel count '" + args[1] + "'");
        return Applied(current with { Channels = channels }, "audio_channels:0," + channels);
    }

    private static TciAudioCommandResolution SamplesPerPacket(IReadOnlyList<string> args, TciAudioNegotiation current)
    {
        if (!IsReceiverZero(args, 0)) return Reject(current, "unsupported receiver");
        if (args.Count < 2) return Read(current, "audio_samples_per_packet:0," + current.SamplesPerPacket);
        // The bounds are inclusive, so 100 and 2048 pass and 99 is rejected. Setting the explicit
        // flag keeps Samplerate from overwriting this size later.
        if (!int.TryParse(args[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var samples) || samples is < 100 or > 2048)
            return Reject(current, "unsupported samples-per-packet '" + args[1] + "'");
        return Applied(current with { SamplesPerPacket = samples, SamplesPerPacketExplicit = true },
            "audio_samples_per_packet:0," + samples);
    }

    private static TciAudioCommandResolution TxBuffering(IReadOnlyList<string> args, TciAudioNegotiation current)
    {
        if (!IsReceiverZero(args, 0)) return Reject(current, "unsupported receiver");
        if (args.Count < 2) return Read(current, "audio_tx_audio_buffering:0," + current.TxBufferingMs);
        if (!int.TryParse(args[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var buffering) || buffering is < 50 or > 500)
            return Reject(current, "unsupported TX buffering '" + args[1] + "'");
        return Applied(current with { TxBufferingMs = buffering }, "audio_tx_audio_buffering:0," + buffering);
    }

    private static bool TryFormat(string token, out TciSampleFormat format)
    {
        // Whitespace is trimmed and case is ignored, so " Int24 " parses.
        switch (token.Trim().ToLowerInvariant())
        {
            case "int16":
                format = TciSampleFormat.Int16;
                return true;
            case "int24":
                format = TciSampleFormat.Int24;
                return true;
            case "int32":
                format = TciSampleFormat.Int32;
                return true;
            case "float32":
                format = TciSampleFormat.Float32;
                return true;
            default:
                format = TciSampleFormat.Int16;
                return false;
        }
    }

    /// <summary>
    /// Returns false when the argument is missing, non-numeric or any receiver other than 0.
    /// </summary>
    private static bool IsReceiverZero(IReadOnlyList<string> args, int index) =>
        args.Count > index &&
        int.TryParse(args[index], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var receiver) && receiver == 0;

    /// <summary>
    /// Applied carries its text as the fourth constructor argument, Read as the third and Reject as
    /// the fifth.
    /// </summary>
    private static TciAudioCommandResolution Applied(TciAudioNegotiation settings, string echo) =>
        new(TciAudioCommandOutcome.Applied, settings, null, echo, null);

    private static TciAudioCommandResolution Read(TciAudioNegotiation settings, string value) =>
        new(TciAudioCommandOutcome.Read, settings, value, null, null);

    private static TciAudioCommandResolution Reject(TciAudioNegotiation settings, string error) =>
        new(TciAudioCommandOutcome.Rejected, settings, null, null, error);
}
