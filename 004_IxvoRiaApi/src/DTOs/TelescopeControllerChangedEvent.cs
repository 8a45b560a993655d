/*
 * Carries a telescope controller's full state: network identity, online status, share name,
 * JSON-RPC settings, telescope type, and remote-access and live-telemetry flags.
 */
using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.DTOs;

public record TelescopeControllerChangedEvent(
    Guid Id,
    string Name,
    string Alias,
    string Hostname,
    string IpAddress,
    string MacAddress,
    bool IsOnline,
    DateTimeOffset? LastSeenAt,
    string ShareName,
    DateTimeOffset CreatedAt,
    bool JsonRpcEnabled,
    int JsonRpcPort,
    TelescopeType Type,
    bool RemoteAccessEnabled,
    bool LiveTelemetryAvailable);
