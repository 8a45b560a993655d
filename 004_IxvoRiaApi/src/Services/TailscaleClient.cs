using System.Text.Json;

namespace IxvoRia.Api.Services;

/// <summary>
/// Connection state of the local node, with a message to show alongside it. LoginServer and
/// LastStartedAt are null when no value is known.
/// </summary>
public record TailscaleClientStatus(
    TailscaleState State,
    string Message,
    string? LoginServer,
    DateTimeOffset? LastStartedAt
);

/// <summary>
/// A Tailscale device enrolled in the tailnet.
/// </summary>
public record TailscaleDevice
{
    public string Id { get; init; } = "";
    public string NodeId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Hostname { get; init; } = "";
    /// <summary>
    /// Array properties default to empty arrays, never null, so callers can enumerate them without
    /// a null check.
    /// </summary>
    public string[] Addresses { get; init; } = [];
    public string Os { get; init; } = "";
    public string User { get; init; } = "";
    /// <summary>
    /// Null when no last contact time is known; there is no sentinel date.
    /// </summary>
    public DateTimeOffset? LastSeen { get; init; }
    public string[] AdvertisedRoutes { get; init; } = [];
    /// <summary>
    /// Holds a subset of what the device advertises; a route listed only in AdvertisedRoutes is
    /// announced but not enabled.
    /// </summary>
    public string[] EnabledRoutes { get; init; } = [];
    public string[] Tags { get; init; } = [];
    public bool ConnectedToControl { get; init; }
    public bool Authorized { get; init; }
}

/// <summary>
/// Route advertisement for one device: what it announces versus what is enabled.
/// </summary>
public record TailscaleDeviceRoutes
{
    /// <summary>
    /// Both lists default to empty, so a device with no routes yields two empty arrays rather than
    /// nulls.
    /// </summary>
    public string[] AdvertisedRoutes { get; init; } = [];
    public string[] EnabledRoutes { get; init; } = [];
}
