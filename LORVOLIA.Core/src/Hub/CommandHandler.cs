/*
 * Holds the string constants the authorization check compares: action names for commands that
 * change a radio or a group, and the code and message pair a refused caller receives.
 */
using LORVOLIA.Contracts.Protocol;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Names that <see cref="CommandAuthorization"/> checks: actions that change a radio or a group,
/// and the errors a refused caller gets. Actions that ControlActions also holds take its text.
/// </summary>
public static class CommandHandler
{
    /// <summary>
    /// The first five names reuse the ControlActions constants, so their text changes with
    /// ControlActions; the rest are literals that exist only here.
    /// </summary>
    public static class Action
    {
        public const string Ptt = ControlActions.SetPtt;
        public const string SetFrequency = ControlActions.SetFrequency;
        public const string SetSplit = ControlActions.SetSplit;
        public const string SetVfo = ControlActions.SetVfo;
        public const string Tune = ControlActions.Tune;
        public const string SetPower = "setPower";
        public const string SetAfGain = "setAfGain";
        public const string SetMuted = "setMuted";
        public const string SetMutedWs = "setMutedWs";
        public const string SetSquelch = "setSquelch";
        public const string SetSlot = "setSlot";
        public const string SetActive = "setActive";
        public const string SetActiveTransport = "setActiveTransport";
        public const string AddRadio = "addRadio";
        public const string RemoveRadio = "removeRadio";
        public const string StartGroup = "startGroup";
        public const string StopGroup = "stopGroup";
        public const string RestartGroup = "restartGroup";
        public const string ReloadConfig = "reloadConfig";
    }

    /// <summary>
    /// Machine-readable refusal codes; each pairs with the ErrorMessage member of the same name.
    /// </summary>
    public static class ErrorCode
    {
        public const string NotMaster = "NOT_MASTER";
        public const string NotOwner = "NOT_OWNER";
    }

    /// <summary>
    /// Human-readable text for the same two refusals, kept matched to ErrorCode by member name.
    /// </summary>
    public static class ErrorMessage
    {
        public const string NotMaster = "Only the master client may send this command";
        public const string NotOwner = "Only the owner of this radio may send this command";
    }
}
