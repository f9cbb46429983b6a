namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Which channel of a stereo capture a radio takes (<see cref="RadioConfiguration.AudioCaptureChannel"/>).
/// </summary>
public static class AudioCaptureChannels
{
    public const string LeftMin = "left";
    public const string RightPlus = "right";

    public static IReadOnlyList<string> Allowed { get; } = [LeftMin, RightPlus];

    public static bool IsDefined(string? value) =>
        value is not null && Allowed.Contains(value, StringComparer.OrdinalIgnoreCase);
}
