/*
 * Read model for a telescope controller. It combines network identity, online state, SMB share and
 * JSON-RPC settings, Indigo device selection and the controller's telescopes.
 */
namespace IxvoRia.Api.DTOs;

using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Unlike the create request, it has SmbUsername but no SmbPassword field. SmbShareConfigured and
/// LiveTelemetryAvailable are plain flags whose values the record does not derive.
/// </summary>
public record TelescopeControllerResponse(
    Guid Id,
    string Name,
    string Alias,
    string Hostname,
    string IpAddress,
    string MacAddress,
    bool IsOnline,
    DateTimeOffset? LastSeenAt,
    string ShareName,
    bool SmbShareConfigured,
    DateTimeOffset CreatedAt,
    bool JsonRpcEnabled,
    int JsonRpcPort,
    TelescopeType Type,
    bool RemoteAccessEnabled,
    bool SmbWriteAccess,
    string? SmbUsername,
    bool LiveTelemetryAvailable,
    IndigoDeviceSelection IndigoDevices,
    IReadOnlyList<TelescopeResponse> Telescopes
);
