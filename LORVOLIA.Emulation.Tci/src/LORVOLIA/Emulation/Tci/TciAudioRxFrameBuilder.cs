/*
 * Adapts captured audio to the negotiated channel count, then converts it to the negotiated sample
 * format. Both the payload and the stream header are derived from that same adapted buffer.
 */
using LORVOLIA.Core.Audio;

namespace LORVOLIA.Emulation.Tci;

/// <summary>Builds a TCI RX audio binary frame from captured audio.</summary>
public static class TciAudioRxFrameBuilder
{
    public static byte[] BuildFrame(AudioBuffer captured, TciAudioNegotiation negotiation,
        string audioCaptureChannel, uint receiver)
    {
        var adapted = AudioChannelAdapter.Adapt(captured, negotiation.Channels, audioCaptureChannel);
        var payload = TciAudioSampleFormatConverter.Convert(adapted, negotiation.SampleFormat);
        // The sample field is the adapted sample count times the channel count, for example 1024
        // in stereo gives 2048.
        var header = new TciAudioStreamHeader(
            receiver,
            (uint)negotiation.SampleRateHz,
            negotiation.SampleFormat,
            0,
            0,
            (uint)(adapted.SampleCount * adapted.Format.Channels),
            TciStreamKind.RxAudio,
            (uint)adapted.Format.Channels);
        return header.ToFrame(payload);
    }
}
