namespace LORVOLIA.Core.Audio;

/// <summary>Stable physical identity LORVOLIA stores for a selected Windows endpoint.</summary>
public sealed record AudioEndpointReference(
    string? DeviceId,
    string? DeviceName,
    string? HardwareId,
    string? LocationId);
