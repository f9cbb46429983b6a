using LORVOLIA.Contracts.Configuration;

/// <summary>Members of <see cref="GroupViewModel"/> that its callers use and no part held.</summary>
public sealed partial class GroupViewModel
{
    /// <summary>The group as configuration again: the fields the constructor reads, and the shared radio list.</summary>
    public GroupConfiguration ToConfiguration() => new()
    {
        Id = Id,
        Name = Name,
        ControlPort = ControlPort,
        AutoStart = AutoStart,
        ShutdownPolicy = ShutdownPolicy,
        BridgeProfile = BridgeProfile,
        TcpPort = TcpPort,
        AutoRadioPower = AutoRadioPower,
        AutoReconnect = AutoReconnect,
        ReconnectIntervalSeconds = ReconnectIntervalSeconds,
        TxInterlock = TxInterlock,
        Authentication = new AuthenticationSettings { Enabled = AuthenticationEnabled, Password = AuthenticationPassword },
        Radios = Radios,
    };
}
