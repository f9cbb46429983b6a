/*
 * Decides how many payload bytes of an audio frame to use by comparing the header's declared
 * sample count with the bytes actually received. A declared count of zero means no declaration, so
 * the whole payload is accepted as exact.
 */
namespace LORVOLIA.Emulation.Tci;

public static class TciAudioPayloadExtentResolver
{
    public static TciPayloadExtent Resolve(uint declaredSamples, TciSampleFormat format, int payloadBytes)
    {
        if (payloadBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(payloadBytes), payloadBytes,
                "payload byte count is negative");
        if (declaredSamples == 0)
            return new TciPayloadExtent(payloadBytes, TciPayloadAgreement.Exact);

        // The multiplication is done in long to avoid overflow. Example: 1024 Float32 samples
        // declare 4096 bytes, so a 4000-byte payload stays at 4000 and a 5000-byte payload is cut
        // to 4096.
        var declaredBytes = (long)declaredSamples * TciAudioSampleFormatConverter.BytesPerSample(format);
        if (declaredBytes == payloadBytes)
            return new TciPayloadExtent(payloadBytes, TciPayloadAgreement.Exact);
        return declaredBytes > payloadBytes
            ? new TciPayloadExtent(payloadBytes, TciPayloadAgreement.ShorterThanDeclared)
            : new TciPayloadExtent((int)declaredBytes, TciPayloadAgreement.LongerThanDeclared);
    }
}
