namespace IxvoRia.Api.Services;

/// <summary>State of the local Tailscale client as <see cref="TailscaleClientService"/> runs it.</summary>
public enum TailscaleState
{
    /// <summary>Tailscale is not the selected remote-access provider.</summary>
    Disabled,
    /// <summary>The tailscale/tailscaled binaries were not found.</summary>
    NotInstalled,
    /// <summary>No auth key or OAuth client is configured for a first registration.</summary>
    AwaitingAuthKey,
    Connecting,
    Running,
    Error,
}

/// <summary>Outcome of the last Tailscale route reconcile (<see cref="TailscaleRouteSyncService"/>).</summary>
public enum TailscaleRouteSyncState
{
    Idle,
    NoApiToken,
    DeviceNotFound,
    NoTelescopes,
    Synced,
    Error,
}
