namespace LORVOLIA.Audio.Wasapi;

public sealed partial class WasapiAudioSource
{
    private byte[] _silence = Array.Empty<byte>();

    /// <summary>Writes zeros (16-bit PCM silence) for a packet the engine flagged silent; true on overflow.</summary>
    private bool WriteSilence(int bytes)
    {
        if (_silence.Length < bytes)
        {
            _silence = new byte[bytes];
        }

        return _ringBuffer!.Write(_silence.AsSpan(0, bytes));
    }
}
