using System.Collections.Generic;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>A deterministic capability report consumed by the rigctld <c>dump_state</c> conversation. Built by
/// the caller from the rig's capability bits and a profile's RX/TX ranges; the protocol module stays
/// pure (no live callback, no clock) so a single request always produces a single byte sequence.</summary>
/// <param name="HamlibModes">Hamlib mode names (e.g. <c>USB</c>, <c>CW</c>, <c>FM</c>) that the rig advertises;
/// the bitmask is derived in <see cref="RigctlProtocol.ModesBitmask"/>.</param>
/// <param name="RxMinHz">Receive-frequency lower bound in whole hertz.</param>
/// <param name="RxMaxHz">Receive-frequency upper bound in whole hertz (inclusive).</param>
/// <param name="TxMinHz">Transmit-frequency lower bound in whole hertz.</param>
/// <param name="TxMaxHz">Transmit-frequency upper bound in whole hertz (inclusive).</param>
/// <param name="HasVfoB">True when the rig exposes a second VFO. Widens the VFO mask of the <c>dump_state</c>
/// frequency ranges.</param>
/// <param name="SupportsSplit">True when the rig tracks an independent TX VFO.</param>
public sealed record RigCapabilities(
    IReadOnlyList<string> HamlibModes,
    long RxMinHz,
    long RxMaxHz,
    long TxMinHz,
    long TxMaxHz,
    bool HasVfoB,
    bool SupportsSplit,
    bool TargetableFrequency = false,
    bool TargetableMode = false,
    bool SupportsTune = false,
    bool SupportsStrengthLevel = false,
    bool SupportsSwrLevel = false,
    bool SupportsRfPowerLevel = false,
    bool SupportsRfPowerMeterLevel = false,
    bool SupportsRfPowerMeterWattsLevel = false);
