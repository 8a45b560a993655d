/*
 * Outbound shape of a telescope, combining its identity, optics and camera, site coordinates,
 * controller network and online state, JSON-RPC and remote-access settings, and one availability
 * flag per inspection or telemetry feature. The Type member uses the TelescopeType enum from the
 * drivers namespace.
 */
using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// EndOfNightGraceMinutes is 15 when a caller omits it; C# requires optional parameters last, so
/// any new member without a default must be added before it.
/// </summary>
public record TelescopeResponse(
    Guid                  Id,
    string                Name,
    string                Alias,
    int?                  FocalLength,
    string?               CameraModel,
    double?               PixelSize,
    double?               SiteLatitude,
    double?               SiteLongitude,
    Guid?                 TelescopeControllerId,
    string?               Hostname,
    string?               IpAddress,
    string?               MacAddress,
    bool                  IsOnline,
    bool                  IsManual,
    DateTimeOffset?       LastSeenAt,
    string?               ShareName,
    DateTimeOffset        CreatedAt,
    bool                  JsonRpcEnabled,
    int                   JsonRpcPort,
    bool                  RemoteAccessEnabled,
    TelescopeType         Type,
    bool                  LiveTelemetryAvailable,
    bool                  CollimationAvailable,
    bool                  FrameSnapAvailable,
    bool                  TiltCheckAvailable,
    bool                  BackfocusCheckAvailable,
    bool                  GuideStarPreviewAvailable,
    bool                  RmsProvidedByController,
    bool                  AutofocusInspectionAvailable,
    int                   EndOfNightGraceMinutes = 15);
