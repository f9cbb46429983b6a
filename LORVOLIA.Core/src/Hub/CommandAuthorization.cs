using System;
using LORVOLIA.Contracts.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

public static class CommandAuthorization
{
    /// <summary>
    /// Returns true for actions that modify radio state or group operation.
    /// Read-only and session-only actions return false and do not require authorization.
    /// </summary>
    public static bool RequiresAuthorization(string action)
    {
        // Any action not listed here is treated as read-only or session-only and is allowed for
        // every caller kind by Evaluate.
        return action ==
            CommandHandler.Action.Ptt ||
            action == CommandHandler.Action.SetPower ||
            action == CommandHandler.Action.SetAfGain ||
            action == CommandHandler.Action.SetMuted ||
            action == CommandHandler.Action.SetSquelch ||
            action == CommandHandler.Action.SetFrequency ||
            action == CommandHandler.Action.AddRadio ||
            action == CommandHandler.Action.RemoveRadio ||
            action == CommandHandler.Action.SetActiveTransport ||
            action == CommandHandler.Action.SetActive ||
            action == CommandHandler.Action.SetMutedWs ||
            action == CommandHandler.Action.SetPower ||
            action == CommandHandler.Action.SetSlot ||
            action == CommandHandler.Action.SetSplit ||
            action == CommandHandler.Action.SetVfo ||
            action == CommandHandler.Action.StartGroup ||
            action == CommandHandler.Action.StopGroup ||
            action == CommandHandler.Action.RestartGroup ||
            action == CommandHandler.Action.ReloadConfig ||
            action == CommandHandler.Action.Tune;
    }

    /// <summary>
    /// Returns true if the action's authorization requirement depends on command parameters.
    /// Currently only Tune.
    /// </summary>
    public static bool AuthorizationDependsOnParameters(string action)
    {
        // Callers need this to know a Tune request cannot be judged from its action name alone.
        return action == CommandHandler.Action.Tune;
    }

    /// <summary>
    /// Evaluates whether the caller is permitted to execute a command that requires authorization.
    /// </summary>
    /// <param name="action">The command action.</param>
    /// <param name="caller">The command caller identity.</param>
    /// <param name="masterClientId">The current master client ID (empty if none).</param>
    /// <param name="targetRadioId">The target radio ID for per-radio commands.</param>
    /// <param name="legacyOwnerSessionId">Optional legacy owner session; a WebSocket caller that supplies one is denied.</param>
    /// <returns>Authorization result indicating allow or deny.</returns>
    public static AuthorizationResult Evaluate(
        string action,
        CommandCaller caller,
        string masterClientId,
        string targetRadioId,
        string? legacyOwnerSessionId = null)
    {
        // Check if action requires authorization
        if (!RequiresAuthorization(action))
        {
            // Non-state-changing actions skip the caller check entirely, including for unknown
            // caller kinds.
            return AuthorizationResult.Allowed;
        }

        switch (caller.Kind)
        {
            // WebSocket callers are judged only by master status; targetRadioId is ignored on this
            // path.
            case CommandCallerKind.WebSocketClient:
                // WebSocket clients: authorized commands are allowed only for the current master.
                if (legacyOwnerSessionId != null)
                {
                    // This should not happen - WebSocket callers don't have legacy ownership
                    return AuthorizationResult.Denied(
                        CommandHandler.ErrorCode.NotMaster,
                        "WebSocket callers cannot have legacy ownership context");
                }

                // Ordinal comparison; when no master is set, masterClientId is empty and any
                // caller with a non-empty id is refused.
                return caller.CallerId == masterClientId
                    ? AuthorizationResult.Allowed
                    : AuthorizationResult.Denied(
                        CommandHandler.ErrorCode.NotMaster,
                        CommandHandler.ErrorMessage.NotMaster);

            // The radio id match ignores case, unlike the case-sensitive master id match above.
            case CommandCallerKind.LegacyOwner:
                // LegacyOwner: Can only affect own radio
                return string.Equals(caller.OwnedRadioId, targetRadioId, StringComparison.OrdinalIgnoreCase)
                    ? AuthorizationResult.Allowed
                    : AuthorizationResult.Denied(
                        CommandHandler.ErrorCode.NotOwner,
                        CommandHandler.ErrorMessage.NotOwner);

            // System callers may run only SetMutedWs among the authorized actions; all other state
            // changes are refused.
            case CommandCallerKind.System:
                // System: only the single action below is allowed.
                if (action == CommandHandler.Action.SetMutedWs)
                {
                    return AuthorizationResult.Allowed;
                }

                return AuthorizationResult.Denied(
                    CommandHandler.ErrorCode.NotOwner,
                    CommandHandler.ErrorMessage.NotOwner);

            // Unknown caller kinds fail closed with the owner error rather than being allowed.
            default:
                return AuthorizationResult.Denied(
                    CommandHandler.ErrorCode.NotOwner,
                    CommandHandler.ErrorMessage.NotOwner);
        }
    }
}
