/*
 * String error codes are returned in protocol responses, so clients can act on a failure by
 * matching the code instead of parsing a message. Each value is its member name in upper snake
 * case, so InvalidParam becomes INVALID_PARAM, and the values are all distinct. Clients compare
 * these exact strings, so a new code should follow the same pattern, and an existing value should
 * keep its string even if its member is renamed. Being const, each value is compiled into every
 * assembly that references it.
 */
namespace LORVOLIA.Contracts.Protocol;

public static class ErrorCodes
{
    /// <summary>
    /// These general codes cover requests that fail before any radio is involved: malformed input,
    /// unknown actions, missing targets, or a server not yet ready.
    /// </summary>
    public const string InternalError = "INTERNAL_ERROR";
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string MissingParam = "MISSING_PARAM";
    public const string InvalidParam = "INVALID_PARAM";
    public const string UnknownAction = "UNKNOWN_ACTION";
    public const string NotFound = "NOT_FOUND";
    public const string NotReady = "NOT_READY";
    public const string NotSupported = "NOT_SUPPORTED";
    public const string NotIdentified = "NOT_IDENTIFIED";
    /// <summary>
    /// The authentication codes come in two sets: rejected credentials, and constraints on changing
    /// the password.
    /// </summary>
    public const string AuthRequired = "AUTH_REQUIRED";
    public const string AuthFailed = "AUTH_FAILED";
    public const string Forbidden = "FORBIDDEN";
    public const string AuthChangeRequiresLocalClient = "AUTH_CHANGE_REQUIRES_LOCAL_CLIENT";
    public const string AuthNewPasswordMismatch = "AUTH_NEW_PASSWORD_MISMATCH";
    public const string AuthChangeRequiresCurrentPassword = "AUTH_CHANGE_REQUIRES_CURRENT_PASSWORD";
    /// <summary>
    /// These codes report failures at the successive stages of sending a command, from connection
    /// and timeout through building, sending, the radio's reply and parsing.
    /// </summary>
    public const string NotConnected = "NOT_CONNECTED";
    public const string Timeout = "TIMEOUT";
    public const string Canceled = "CANCELED";
    public const string TransportError = "TRANSPORT_ERROR";
    public const string BuildFailed = "BUILD_FAILED";
    public const string SendFailed = "SEND_FAILED";
    public const string RadioRejected = "RADIO_REJECTED";
    public const string ParseFailed = "PARSE_FAILED";
    public const string StepRejected = "STEP_REJECTED";
    public const string CommandFailed = "COMMAND_FAILED";
    public const string InvalidMode = "INVALID_MODE";
    public const string InvalidVfo = "INVALID_VFO";
    public const string InvalidTargetVfo = "INVALID_TARGET_VFO";
    public const string FrequencyOutOfRange = "FREQUENCY_OUT_OF_RANGE";
    public const string TxInProgress = "TX_IN_PROGRESS";
    public const string OwnershipCooldown = "OWNERSHIP_COOLDOWN";
    public const string CwNotSupported = "CW_NOT_SUPPORTED";
    /// <summary>
    /// The configuration codes tie a change to whether the group or radio is stopped, then report
    /// failures to validate, save, start or restart.
    /// </summary>
    public const string GroupMustBeStoppedForConfigurationChange = "GROUP_MUST_BE_STOPPED_FOR_CONFIGURATION_CHANGE";
    public const string RadioMustBeStoppedForConfigurationChange = "RADIO_MUST_BE_STOPPED_FOR_CONFIGURATION_CHANGE";
    public const string InvalidConfig = "INVALID_CONFIG";
    public const string SaveError = "SAVE_ERROR";
    public const string StartFailed = "START_FAILED";
    public const string RestartFailed = "RESTART_FAILED";
    public const string FollowerLeadingNotActive = "FOLLOWER_LEADING_NOT_ACTIVE";
    /// <summary>
    /// The audio codes cover device availability, sample-rate support and the lifecycle of
    /// individual streams.
    /// </summary>
    public const string AudioNotAvailable = "AUDIO_NOT_AVAILABLE";
    public const string AudioDeviceOpenFailed = "AUDIO_DEVICE_OPEN_FAILED";
    public const string AudioDeviceNotPresent = "AUDIO_DEVICE_NOT_PRESENT";
    public const string AudioTransmitInUse = "AUDIO_TRANSMIT_IN_USE";
    public const string AudioRateUnavailable = "AUDIO_RATE_UNAVAILABLE";
    public const string AudioStreamNotFound = "AUDIO_STREAM_NOT_FOUND";
    public const string AudioStreamAlreadyOpen = "AUDIO_STREAM_ALREADY_OPEN";
}
