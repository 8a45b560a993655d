/*
 * Request records for creating or changing a processed share, holding its duration, its password
 * and which download formats are allowed.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>
/// Unless the caller says otherwise, HD PNG is the only format allowed.
/// </summary>
public record CreateProcessedShareRequest(
    int? DurationDays,
    string? Password,
    bool AllowFits = false,
    bool AllowHdPng = true,
    bool AllowFullPng = false
);

public record UpdateProcessedShareRequest(
    bool UpdateDuration,
    int? DurationDays,
    string? Password,
    bool ClearPassword,
    bool? AllowFits = null,
    bool? AllowHdPng = null,
    bool? AllowFullPng = null
);
