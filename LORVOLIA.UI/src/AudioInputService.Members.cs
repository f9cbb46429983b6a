/// <summary>Members of <see cref="AudioInputService"/> that its other part uses and no part held.</summary>
public sealed partial class AudioInputService
{
    /// <summary>A closed control connection ends the session: its stream went with it.</summary>
    private void OnConnectionChanged(object? sender, bool connected)
    {
        _pendingCloseGuid = 0;
        if (!connected)
            _ = StopSessionAsync();
    }

    /// <summary>Counts a captured chunk and queues it for the send loop.</summary>
    private void OnAudioWritten(object? sender, byte[] chunk)
    {
        Interlocked.Add(ref _totalBytes, chunk.Length);
        Interlocked.Increment(ref _totalPackets);
        _sendChannel?.Writer.TryWrite(chunk);
    }

    private Task SendLoopAsync() => PumpChunksAsync(_sendChannel!.Reader, _cts!.Token, _sessionGuid, _sampleRate, _channels);
}
