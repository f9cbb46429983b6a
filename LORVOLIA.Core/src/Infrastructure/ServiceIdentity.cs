using System;

namespace LORVOLIA.Core.Infrastructure;

// The process's stable identity for single-instance detection.
//
// InstanceId is unique per process, generated once when Core first loads.
// ServiceName identifies the machine, not the process. Both are resolved
// once in static initializers and cached.
public static class ServiceIdentity
{
    /// <summary>
    /// A fresh GUID per process lets two instances on one machine be told apart even though
    /// ServiceName is shared.
    /// </summary>
    private static readonly string instanceId = Guid.NewGuid().ToString();
    private static readonly string serviceName = ResolveServiceName();

    public static string InstanceId => instanceId;

    public static string ServiceName => serviceName;

    /// <summary>
    /// Any failure or blank machine name becomes "unknown" so the static initializer can never
    /// throw.
    /// </summary>
    private static string ResolveServiceName()
    {
        try
        {
            var name = Environment.MachineName;
            return string.IsNullOrWhiteSpace(name) ? "unknown" : name;
        }
        catch (Exception)
        {
            return "unknown";
        }
    }
}
