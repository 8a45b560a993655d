/*
 * Records for reporting license status to clients and for receiving a key to activate.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>
/// The trailing parameters have defaults, so callers may omit them.
/// </summary>
public record LicenseStatusResponse(
    bool IsActivated,
    bool IsValid,
    string? ExpiresAt,
    int TelescopeLimit,
    int TelescopeCount,
    bool IsDevMode,
    string? Message,
    bool IsOfflineLocked = false,
    string? LicenseKeyMasked = null,
    string? Kind = null,
    bool IsOverTelescopeLimit = false);

public record ActivateLicenseRequest(string Key);
