/*
 * String constants name the control actions, the control events, and the categories that tag group
 * changes and state changes. Senders and receivers match these exact values, so renaming a member
 * is harmless but editing a string changes what goes over the wire. Because they are const, each
 * value is compiled into every assembly that uses it, and a changed value reaches a caller only
 * once that caller is rebuilt.
 */
namespace LORVOLIA.Contracts.Protocol;

/// <summary>
/// Each value is its member name in lower camelCase, so SetFrequency becomes setFrequency. New
/// entries should keep that pattern and stay distinct, because two equal strings could not be told
/// apart.
/// </summary>
public static class ControlActions
{
    public const string GetAllState = "getAllState";
    public const string GetState = "getState";
    public const string GetOwnership = "getOwnership";
    public const string SetFrequency = "setFrequency";
    public const string SetMode = "setMode";
    public const string SetPtt = "setPtt";
    public const string SetVfo = "setVfo";
    public const string SetSplit = "setSplit";
    public const string SetRit = "setRit";
    public const string SetXit = "setXit";
    public const string VfoAtoB = "vfoAtoB";
    public const string VfoBtoA = "vfoBtoA";
    public const string VfoEqualize = "vfoEqualize";
    public const string VfoSwap = "vfoSwap";
    public const string SetRxVfos = "setRxVfos";
    public const string Tune = "tune";
    public const string SendRaw = "sendRaw";
    public const string SendRawCmdFireAndForget = "sendRawCmdFireAndForget";
    public const string SendCw = "sendCw";
    public const string StopCw = "stopCw";
    public const string SetCwSpeed = "setCwSpeed";
    public const string CwKeyDown = "cwKeyDown";
    public const string PowerOff = "powerOff";
    public const string ReconnectDisconnectedRadios = "reconnectDisconnectedRadios";
    public const string RunDiagnostics = "runDiagnostics";
    public const string CancelDiagnostics = "cancelDiagnostics";
    public const string SetReceiveSignal = "setReceiveSignal";
    public const string StartAudioStream = "startAudioStream";
    public const string StopAudioStream = "stopAudioStream";
    /// <summary>The sending client asks to become the group's master.</summary>
    public const string TransferMaster = "transferMaster";
}

/// <summary>
/// Event names follow the same camelCase pattern as the actions.
/// </summary>
public static class ControlEvents
{
    public const string OwnershipChanged = "ownershipChanged";
    public const string CommandCompleted = "commandCompleted";
    public const string DiagnosticsCompleted = "diagnosticsCompleted";
    public const string AudioStreamStopped = "audioStreamStopped";
    public const string SignalUpdate = "signalUpdate";
}

public static class GroupChangeCategories
{
    public const string Ownership = "ownership";
    public const string Radios = "radios";
}

public static class StateChangeCategories
{
    public const string Data = "data";
    public const string Metering = "metering";
    public const string ExclusiveControl = "exclusiveControl";
}
