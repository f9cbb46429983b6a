namespace LORVOLIA.Core.Radio;

/// <summary>
/// Keys of <see cref="Adapters.ConnectionParameters.ExtendedProperties"/> that RadioHandler fills,
/// log keys, and the connection states it sets while getting a radio ready.
/// </summary>
internal static class Constants
{
    /// <summary>Read by SerialAdapter.</summary>
    public const string RTS_ENABLE = "rts";
    public const string DTR_ENABLE = "dtr";
    public const string RADIO_TERMINATOR = "terminator";

    public const string RADIO_PROTOCOL = "protocol";

    /// <summary>Read by IcomNetworkAdapter.</summary>
    public const string CIV_DATA_PORT = Adapters.IcomNetworkAdapter.IcomCivDataPortKey;
    public const string NETWORK_USERNAME = Adapters.IcomNetworkAdapter.IcomUsernameKey;
    public const string NETWORK_PASSWORD = Adapters.IcomNetworkAdapter.IcomPasswordKey;

    public const string READY_CONNECT_FAILED = "ready-connect-failed";

    public const LORVOLIA.Contracts.Radio.RadioConnectionStatus OFFLINE = LORVOLIA.Contracts.Radio.RadioConnectionStatus.Disconnected;
    public const LORVOLIA.Contracts.Radio.RadioConnectionStatus CONNECTED = LORVOLIA.Contracts.Radio.RadioConnectionStatus.Connected;
    public const LORVOLIA.Contracts.Radio.RadioConnectionStatus POLLING_FAILED = LORVOLIA.Contracts.Radio.RadioConnectionStatus.NoResponse;
}

/// <summary>
/// Error codes of <see cref="CommandResult"/> failures.
/// </summary>
internal static class ResponseCodes
{
    public const string NotSupported = "NOT_SUPPORTED";
    public const string InvalidParameter = "INVALID_PARAMETER";
    public const string VfoScopeConflict = "VFO_SCOPE_CONFLICT";
}

/// <summary>
/// Parameter names of the VFO context a command is sent for.
/// </summary>
internal static class VfoCommandContextNames
{
    public const string per_vfo_command = "per_vfo_command";
}

/// <summary>
/// Kinds under which RadioHandler writes to the radio log.
/// </summary>
internal static class RadioAudioTaxonomy
{
    public const string LifecycleProblem = "Warning";
}

/// <summary>
/// A typed value carried in <see cref="CommandResult.Data"/>.
/// </summary>
public sealed record CommandValue<T>(T Value);
