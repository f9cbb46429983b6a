using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Emulation.Hamlib;

public static partial class HamlibModeMap
{
    private static bool IsUsableMode(string mode) => !string.IsNullOrWhiteSpace(mode);

    private static bool IsSupportedModeName(string mode) => IsUsableMode(mode);

    /// <summary>The radio's spelling and a candidate name the same mode once both are normalized.</summary>
    private static bool MatchesMode(string radioMode, string candidate) =>
        string.Equals(OperatingModes.Normalize(radioMode), OperatingModes.Normalize(candidate), StringComparison.Ordinal);

    /// <summary>A Hamlib mode is offered when one of the radio's modes stands for it.</summary>
    private static bool IsOffered(string hamlibMode, IReadOnlyList<string> radioModes) => ToRadioMode(hamlibMode, radioModes) != null;
}
