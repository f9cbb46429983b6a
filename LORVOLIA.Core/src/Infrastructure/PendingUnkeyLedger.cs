using System;
using System.Collections.Concurrent;
using LORVOLIA.Contracts.Configuration;

namespace LORVOLIA.Core.Infrastructure;

// Connections whose keyer state may still need an unkey, keyed by connection
// type, endpoint and transceiver index. A connection with neither a serial
// port nor a host gets no key and is not tracked.
internal static class PendingUnkeyLedger
{
    private static readonly
        ConcurrentDictionary<string, byte> pending = new(
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty key means "not tracked"; Add, Remove and IsPending all ignore it, so callers need
    /// no null checks.
    /// </summary>
    internal static string KeyFor(ConnectionConfiguration connection)
    {
        if (connection is null)
        {
            return string.Empty;
        }
        if (string.IsNullOrWhiteSpace(connection.SerialPort)
            && string.IsNullOrWhiteSpace(connection.Host))
        {
            return string.Empty;
        }
        // A serial port wins over host and port when both are set. A missing TrxIndex counts as 0,
        // so a null index and an explicit 0 share one entry.
        var endpoint = string.IsNullOrWhiteSpace(connection.SerialPort)
            ? $"{connection.Host}:{connection.Port}"
            : connection.SerialPort;
        string type = connection.Type;
        return $"{type}|{endpoint}|{connection.TrxIndex ?? 0}";
    }

    internal static void Add(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            // The byte value is unused; the dictionary acts as a concurrent set, and adding twice
            // leaves one entry.
            pending[key] = 0;
        }
    }

    internal static void Remove(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            pending.TryRemove(key, out _);
        }
    }

    internal static bool IsPending(string key)
    {
        return !string.IsNullOrEmpty(key) && pending.ContainsKey(key);
    }
}
