using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Indigo;
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

/// <summary>Request payload for PUT /api/telescopes/{id}.</summary>
public record UpdateTelescopeControllerRequest(
    [Required][MaxLength(200)] string Name,
    [MaxLength(200)] string? Hostname,
    [MaxLength(200)] string? Alias,
    [MaxLength(200)] string? ShareName,
    bool? JsonRpcEnabled,
    int? JsonRpcPort,
    bool? RemoteAccessEnabled,
    TelescopeType? Type,
    bool? SmbShareConfigured = null,
    bool? SmbWriteAccess = null,
    [MaxLength(100)] string? SmbUsername = null,
    [MaxLength(200)] string? SmbPassword = null,
    IndigoDeviceSelection? IndigoDevices = null);

/// <summary>Response payload for POST /api/telescopes/test.</summary>
public record TestControllerConnectionResponse(
    bool Reachable,
    TelescopeType? DetectedType,
    string? Version,
    string? Error);
