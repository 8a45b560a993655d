/*
 * Immutable records that return a device inventory: a list of device entries plus two
 * string-to-string maps.
 */
namespace IxvoRia.Api.DTOs;

public record IndigoDeviceResponse(
    string Name,
    string? Driver,
    bool Connected,
    bool IsAgent,
    IReadOnlyList<string> Interfaces,
    IReadOnlyList<string> Roles);

/// <summary>
/// Resolved and Reasons are separate read-only maps that sit alongside the device list.
/// </summary>
public record IndigoInventoryResponse(
    IReadOnlyList<IndigoDeviceResponse> Devices,
    IReadOnlyDictionary<string, string> Resolved,
    IReadOnlyDictionary<string, string> Reasons);
