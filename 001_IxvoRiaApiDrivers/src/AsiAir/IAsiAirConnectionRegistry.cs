namespace IxvoRia.Api.Drivers.AsiAir;

/// <summary>
/// The TCP ports one AsiAir exposes. Each port gets its own lease keyed by
/// controller AND port.
/// </summary>
public static class AsiAirPorts
{
    /// <summary>PHD2 JSON-RPC: the mount-holding session's port.</summary>
    public const int Guider = 4400;

    /// <summary>PHD2's second JSON-RPC stream — the guide camera's picture RPCs.</summary>
    public const int GuideVideo = 4500;

    /// <summary>The camera-holding session's port.</summary>
    public const int Imager = 4700;

    /// <summary>The binary image-data port of the imaging camera.</summary>
    public const int ImagerBinary = 4800;
}

/// <summary>
/// Hands out per-port leases; a controller with several ports in use holds one lease per port,
/// never one shared lease for all of them.
/// </summary>
public interface IAsiAirConnectionRegistry
{
    /// <summary>
    /// The telescope id, name and host ride along with the controller and port key, so several
    /// telescopes on one controller can claim the same port.
    /// </summary>
    AsiAirConnectionLease Acquire(
        System.Guid controllerId, int port, System.Guid telescopeId, string telescopeName, string host);

    /// <summary>
    /// Whether the handle a claimant would share at this moment is already open.
    /// </summary>
    bool IsControllerConnected(System.Guid controllerId);

    /// <summary>
    /// Moves every handle that controller has onto the connection's current host.
    /// </summary>
    void UpdateHost(System.Guid controllerId, string host);
}
