/*
 * Record of one telescope's id, name, host and online state, where the IP address and last-seen
 * time may be null.
 */
namespace IxvoRia.Api.DTOs;

public record TelescopeDiscoveryStatus(
    Guid Id,
    string Name,
    string Hostname,
    bool IsOnline,
    string? IpAddress,
    DateTimeOffset? LastSeenAt
);
