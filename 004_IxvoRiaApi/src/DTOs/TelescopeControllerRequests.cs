/*
 * Request bodies for registering a telescope controller and for testing a connection to a host.
 * Data annotations set their length and port limits, which apply wherever model validation runs.
 */
namespace IxvoRia.Api.DTOs;

using IxvoRia.Api.Drivers;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Port and Type may be null. RangeAttribute treats null as valid, so a missing Port passes the
/// 1–65535 check. The SMB fields default to read-only access with no credentials.
/// </summary>
public record CreateTelescopeControllerRequest(
    [Required, MaxLength(200)] string Name,
    [MaxLength(200)] string Hostname,
    [MaxLength(200)] string Alias,
    [MaxLength(200)] string ShareName,
    TelescopeType? Type,
    [Range(1, 65535)] int? Port = null,
    bool SmbWriteAccess = false,
    [MaxLength(100)] string? SmbUsername = null,
    [MaxLength(200)] string? SmbPassword = null
);

public record TestControllerConnectionRequest(
    [Required, MaxLength(200)] string Hostname,
    [Range(1, 65535)] int? Port,
    TelescopeType? Type
);
