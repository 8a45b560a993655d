using System.Net;
using System.Net.Sockets;

namespace IxvoRia.Api.Services;

/// <summary>
/// Resolves a workable Kestrel listen port at launch, before the host is
/// built.
/// </summary>
public static class PortAllocator
{
    /// <summary>
    /// Returns <paramref name="desired"/> when it can be bound on the
    /// loopback, otherwise falls back to an OS-assigned ephemeral port.
    /// </summary>
    public static int ResolveListenPort(int desired)
    {
        // A port that is free now can still be taken before Kestrel binds it; this check only
        // reflects the moment it runs.
        if (IsFree(desired)) return desired;
        // Port 0 asks the OS for any free ephemeral port, so this fallback does not depend on a
        // scan.
        var tmp = new TcpListener(IPAddress.Loopback, 0);
        tmp.Start();
        var ephemeral = ((IPEndPoint)tmp.LocalEndpoint).Port;
        tmp.Stop();
        return ephemeral;
    }

    /// <summary>
    /// Probes by binding on the loopback only; a bind failure on another interface is not detected
    /// here.
    /// </summary>
    private static bool IsFree(int port)
    {
        try
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }
}
