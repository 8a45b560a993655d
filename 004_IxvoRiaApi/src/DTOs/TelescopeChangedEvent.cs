/*
 * Carries one telescope's identity, optics, site, network state and capability flags as a single
 * immutable positional record, so one value holds the whole picture of that telescope.
 */
using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Being a positional record, two events with the same values compare equal, and callers that leave
/// out the last argument get an end-of-night grace of 15 minutes.
/// </summary>
public record TelescopeChangedEvent(
    Guid Id,
    string Name,
    string? Alias,
    int? FocalLength,      // Nullable
    string? CameraModel,
    double? PixelSize,
    double? SiteLatitude,
    double? SiteLongitude,
    Guid? TelescopeControllerId,
    string? Hostname,
    string? IpAddress,
    string? MacAddress,
    bool IsOnline,
    bool IsManual,
    DateTimeOffset? LastSeenAt,
    string? ShareName,
    DateTimeOffset CreatedAt,

    bool JsonRpcEnabled,
    int JsonRpcPort,
    bool RemoteAccessEnabled,
    TelescopeType Type,
    bool LiveTelemetryAvailable,
    bool CollimationAvailable,
    bool FrameSnapAvailable,
    bool TiltCheckAvailable,
    bool BackfocusCheckAvailable,
    bool GuideStarPreviewAvailable,
    bool RmsProvidedByController,
    bool AutofocusInspectionAvailable,
    int EndOfNightGraceMinutes = 15
);
