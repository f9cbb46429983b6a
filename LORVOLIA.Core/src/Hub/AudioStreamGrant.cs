namespace LORVOLIA.Core.Hub;

/// <summary>
/// The result of an audio-stream registration (TASK-0281) — the MCP-adapter
/// analogue of <c>AudioStreamReadyMessage</c> vs <c>AudioStreamRefusedMessage</c>.
/// </summary>
public readonly record struct AudioStreamGrant(
    bool Success,
    uint StreamId,
    int SampleRateHz,
    int Channels,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>A granted registration.</summary>
    public static AudioStreamGrant Granted(uint streamId, int sampleRateHz, int channels) =>
        new(true, streamId, sampleRateHz, channels, null, null);

    /// <summary>
    /// A refusal carrying an error code and message.
    /// </summary>
    public static AudioStreamGrant Refused(string code, string message) =>
        new(false, 0, 0, 0, code, message);
}
