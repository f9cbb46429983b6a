using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>VFO names as the radio state that the bridge exposes spells them.</summary>
public static class EmulatorActivityVfos
{
    public const string B = Vfo.B;

    /// <summary>Both VFOs at once (dual watch), as a slice pair is named.</summary>
    public const string All = Vfo.A + Vfo.B;
}
