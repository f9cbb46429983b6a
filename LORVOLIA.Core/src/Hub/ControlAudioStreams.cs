using System.Collections.Concurrent;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// The audio streams a group's control clients open with startAudioStream: RX audio goes out to
/// the client as binary frames behind an <see cref="AudioFrameHeader"/>, TX audio comes in the same
/// way. A TX stream holds the radio's transmit lease (<see cref="RadioAudioHub.AcquireTransmitAsync"/>)
/// until it stops; the radio's capture and the writing of TX frames are left to the delegates the
/// group hands in.
/// </summary>
public sealed class ControlAudioStreams(
    ILogger logger,
    string groupId,
    Func<string, IRadioHandler?> findRadio,
    Func<string, ControlAudioDirection, string, bool> tryClaim,
    Func<string, string, AudioBuffer, CancellationToken, Task<bool>> sendTxAudio,
    Func<string, string, int, Func<AudioBuffer, Task>, CancellationToken, Task<IAsyncDisposable?>> captureRxAudio)
    : IAsyncDisposable
{
    /// <summary>Held: the RX stream's capture subscription, or the TX stream's transmit lease.</summary>
    private sealed record OpenStream(
        uint Id, string ClientId, string RadioId, ControlAudioDirection Direction, int SampleRateHz, IAsyncDisposable? Held);

    private readonly ConcurrentDictionary<uint, OpenStream> _streams = new();
    private int _lastId;

    /// <summary>
    /// Opens one stream for a client; sendFrame carries RX frames to that client.
    /// </summary>
    public async Task<AudioStreamGrant> OpenAsync(
        string clientId, string radioId, ControlAudioDirection direction, int sampleRateHz,
        Func<byte[], CancellationToken, Task> sendFrame, CancellationToken ct)
    {
        if (findRadio(radioId) is null)
            return AudioStreamGrant.Refused(ErrorCodes.NotFound, $"Radio '{radioId}' is not in group {groupId}");
        if (FindStream(clientId, radioId, direction) is not null)
            return AudioStreamGrant.Refused(ErrorCodes.AudioStreamAlreadyOpen, $"An {direction} stream for '{radioId}' is already open");
        if (!tryClaim(radioId, direction, clientId))
            return AudioStreamGrant.Refused(ErrorCodes.AudioTransmitInUse, $"Radio '{radioId}' does not take transmit audio from this client now");

        var id = (uint)Interlocked.Increment(ref _lastId);
        IAsyncDisposable? held;
        var (grantedRate, grantedChannels) = (sampleRateHz, 1);
        if (direction == ControlAudioDirection.Tx)
        {
            var transmit = await findRadio(radioId)!.Audio.AcquireTransmitAsync(clientId, sampleRateHz, ct);
            if (transmit.Lease is null)
                return AudioStreamGrant.Refused(
                    transmit.Status == AudioStreamStatus.AlreadyInUse ? ErrorCodes.AudioTransmitInUse : ErrorCodes.AudioNotAvailable,
                    $"No transmit audio for radio '{radioId}': {transmit.Detail}");
            held = transmit.Lease;
            (grantedRate, grantedChannels) = (transmit.Lease.Format.SampleRateHz, transmit.Lease.Format.Channels);
        }
        else
        {
            var sequence = 0u;
            held = await captureRxAudio(radioId, clientId, sampleRateHz, buffer =>
            {
                var header = new AudioFrameHeader(AudioStreamKind.RxAudio, AudioCodec.Pcm16, (byte)buffer.Format.Channels, id,
                    (uint)buffer.Format.SampleRateHz, (uint)buffer.SampleCount, sequence++,
                    (ulong)(DateTime.UtcNow.Ticks / 10));
                return sendFrame(header.ToFrame(buffer.Data.Span), CancellationToken.None);
            }, ct);
            if (held is null)
                return AudioStreamGrant.Refused(ErrorCodes.AudioNotAvailable, $"No receive audio for radio '{radioId}'");
        }

        _streams[id] = new OpenStream(id, clientId, radioId, direction, sampleRateHz, held);
        logger.LogInformation("Audio stream {StreamId} ({Direction}) opened for client {ClientId} on radio {RadioId} in group {GroupId}",
            id, direction, clientId, radioId, groupId);
        return AudioStreamGrant.Granted(id, grantedRate, grantedChannels);
    }

    /// <summary>The transmit lease of the client's TX stream on the radio; null when it has none open.</summary>
    public AudioTransmitLease? TransmitLeaseOf(string radioId, string clientId) =>
        FindStream(clientId, radioId, ControlAudioDirection.Tx)?.Held as AudioTransmitLease;

    /// <summary>The client's open stream in that direction on the radio (a client has at most one).</summary>
    private OpenStream? FindStream(string clientId, string radioId, ControlAudioDirection direction) =>
        _streams.Values.FirstOrDefault(s => s.ClientId == clientId && s.Direction == direction &&
                                            string.Equals(s.RadioId, radioId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Stops one of the client's streams: null when stopped, otherwise why not.</summary>
    public async Task<AuthorizationResult?> StopAsync(string clientId, uint streamId)
    {
        if (!_streams.TryGetValue(streamId, out var stream) || stream.ClientId != clientId || !_streams.TryRemove(streamId, out _))
            return AuthorizationResult.Denied(ErrorCodes.AudioStreamNotFound, $"No audio stream {streamId} for this client");
        if (stream.Held is not null)
            await stream.Held.DisposeAsync();
        logger.LogInformation("Audio stream {StreamId} of client {ClientId} stopped in group {GroupId}", streamId, clientId, groupId);
        return null;
    }

    /// <summary>A TX frame from a client: forwarded to the radio when it names one of that client's TX streams.</summary>
    public async Task HandleBinaryFrameAsync(string clientId, byte[] frame, CancellationToken ct)
    {
        if (!AudioFrameHeader.TryParse(frame, out var header, out var payload) ||
            !_streams.TryGetValue(header.StreamId, out var stream) ||
            stream.ClientId != clientId || stream.Direction != ControlAudioDirection.Tx)
        {
            logger.LogDebug("Dropping a binary frame from client {ClientId} in group {GroupId}", clientId, groupId);
            return;
        }

        var buffer = new AudioBuffer(new AudioFormat((int)header.SampleRateHz, header.Channels), payload.ToArray());
        if (!await sendTxAudio(stream.RadioId, clientId, buffer, ct))
            logger.LogDebug("Radio {RadioId} did not take transmit audio from client {ClientId}", stream.RadioId, clientId);
    }

    /// <summary>Closes every stream the client holds (it disconnected).</summary>
    public async Task ReleaseClientAsync(string clientId)
    {
        foreach (var stream in _streams.Values.Where(s => s.ClientId == clientId).ToList())
            await StopAsync(clientId, stream.Id);
    }

    /// <summary>Closes every stream (the group stops).</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var stream in _streams.Values.ToList())
            await StopAsync(stream.ClientId, stream.Id);
    }
}
