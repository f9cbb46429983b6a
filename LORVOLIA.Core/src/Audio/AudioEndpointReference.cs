namespace LORVOLIA.Core.Audio;

/// <summary>Stable physical identity LORVOLIA stores for a selected Windows endpoint.</summary>
public sealed record AudioEndpointReference(
    string? DeviceId,
    string? DeviceName,
    string? HardwareId,
    string? LocationId)
{
    /// <summary>
    /// True when the candidate sits at the saved location; only the location is saved, so the
    /// container is not compared.
    /// </summary>
    public bool MatchesDevice(string? containerId, string? locationId) =>
        !string.IsNullOrWhiteSpace(LocationId)
        && string.Equals(LocationId, locationId, StringComparison.OrdinalIgnoreCase);
}
