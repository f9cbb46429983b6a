/*
 * Checks a TCP port by actually binding a listener to it and releasing it straight away, so the
 * answer reflects the socket layer rather than a guess. Failures are sorted by socket error into a
 * reason string for the caller, each with an optional log line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Infrastructure;

// Tests whether this process could take ownership of a TCP listen port:
// true when it is bindable now, false when something already holds it.
public static class PortAvailabilityProbe
{
    public static bool TryProbe(IPAddress address, int port, out string reason, ILogger logger = null)
    {
        TcpListener listener = null;
        try
        {
            listener = new TcpListener(address, port);
            // A backlog of one is enough, since the listener accepts nothing and exists only to
            // prove the bind.
            listener.Start(1);
            reason = null;
            logger?.LogDebug("TCP {Address}:{Port} is free", address, port);
            return true;
        }
        catch (SocketException sex) when (sex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            reason = $"another process holds TCP {port} (launch of a second instance, or a wedged probe)";
            logger?.LogWarning("TCP {Address}:{Port} is already held by another process", address, port);
            return false;
        }
        catch (SocketException sex) when (sex.SocketErrorCode == SocketError.AccessDenied)
        {
            reason = $"TCP {port} is reserved by an excluded port range (Hyper-V / WSL)";
            logger?.LogWarning("TCP {Address}:{Port} cannot be bound ({SocketError})", address, port, sex.SocketErrorCode);
            return false;
        }
        catch (Exception ex)
        {
            reason = $"TCP {port} probe failed: {ex.Message}";
            logger?.LogWarning(ex, "TCP {Address}:{Port} probe failed", address, port);
            return false;
        }
        finally
        {
            // The listener is always stopped so the port is free again for its real owner; a fault
            // in Stop is only logged at Debug and never changes the result.
            try
            {
                listener?.Stop();
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "TCP {Address}:{Port} probe listener did not close cleanly", address, port);
            }
        }
    }
}
