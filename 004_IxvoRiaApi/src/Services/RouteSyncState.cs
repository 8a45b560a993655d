namespace IxvoRia.Api.Services;

/// <summary>Outcome of the last NetBird route reconcile (<see cref="NetBirdRouteSyncService"/>).</summary>
public enum RouteSyncState
{
    Idle,
    NoApiToken,
    PeerNotFound,
    NoTelescopes,
    Synced,
    Error,
}

/// <summary>A telescope controller whose LAN address is routed over the mesh, and whether its route is in place.</summary>
public record RoutedTelescope(string Name, string Ip, bool RouteConfigured);
