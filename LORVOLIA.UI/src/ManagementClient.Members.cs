using LORVOLIA.Contracts.Configuration;

/// <summary>Members of <see cref="ManagementClient"/> that its other part uses and no part held.</summary>
public sealed partial class ManagementClient
{
    /// <summary>True until the station details were first settled between this client and the service.</summary>
    public bool IsBootstrapping { get; private set; }

    public IReadOnlyList<string> StationCountries => _stationCountries;

    private void SetBootstrapping(bool value) => IsBootstrapping = value;

    /// <summary>Keeps locally what the client takes from a configuration loaded from the service (see <see cref="BootstrapAsync"/>).</summary>
    public Task SaveAsync(LorvoLiaConfiguration configuration) => BootstrapAsync(configuration);
}
