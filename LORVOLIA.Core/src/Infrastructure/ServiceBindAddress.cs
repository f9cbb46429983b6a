/*
 * Turns a configured bind-address string into an IPAddress and logs how exposed the result is.
 * Parsing is left to BindAddresses.TryResolve; this class only picks the fallback and the warning
 * text, and it returns loopback addresses without logging.
 */
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Net;

namespace LORVOLIA.Core.Infrastructure;

// Resolves the configured service bind address. "Loopback" listens locally
// only; "Wildcard" listens on all interfaces so another PC can reach the
// service. An unparseable value warns and fails CLOSED to loopback, never
// silently widening exposure.
public static class ServiceBindAddress
{
    public static IPAddress Resolve(string configured, ILogger logger, string endpoint)
    {
        if (!BindAddresses.TryResolve(configured, out var address))
        {
            logger.LogWarning("Bind address '{Configured}' for {Endpoint} is invalid; using {Loopback}. Valid values are {Wildcard}, {Loopback2} or {Other}.",
                configured, endpoint, "Loopback",
                "Wildcard", "Loopback", "an IP address");
            return IPAddress.Loopback;
        }

        // Non-loopback results are still used, but always with a warning, and the wording depends
        // on whether the operator wrote Wildcard or a specific address.
        if (!IPAddress.IsLoopback(address))
        {
            if (IsWildcardSpecification(configured))
            {
                logger.LogWarning("{Endpoint} listens on {Address} ({Description}) and is reachable from other hosts; set {Loopback} to keep it local.",
                    endpoint, address, BindAddresses.Describe(address),
                    "Loopback");
            }
            else
            {
                logger.LogWarning("{Endpoint} listens on non-loopback address {Address} ({Description}); use {Wildcard} for all interfaces or {Loopback} to keep it local.",
                    endpoint, address, BindAddresses.Describe(address),
                    "Wildcard", "Loopback");
            }
        }

        return address;
    }

    /// <summary>
    /// A blank or whitespace value counts as the Wildcard spelling, and the match trims and ignores
    /// case, so " wildcard " selects the first warning.
    /// </summary>
    private static bool IsWildcardSpecification(string configured)
        => string.Equals(string.IsNullOrWhiteSpace(configured)
                ? "Wildcard"
                : configured.Trim(),
            "Wildcard",
            StringComparison.OrdinalIgnoreCase);
}
