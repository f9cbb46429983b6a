using LORVOLIA.Contracts.Protocol;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>Commands the emulator names: the group's control action and the handbook's command key.</summary>
public static class EmulatorCommands
{
    /// <summary>The control action that makes a VFO the active one.</summary>
    public const string SelectVfo = ControlActions.SetVfo;

    /// <summary>The handbook command that sets RF power; a radio that lists it offers the power level.</summary>
    public const string Power = "set_power";
}
