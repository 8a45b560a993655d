/*
 * Turns telescope and controller entities into the records sent to clients and pushed on the hub.
 * ToResponse is the only method that reads a telescope together with its driver. ToChangedEvent
 * copies its fields, and ToControllerResponse calls it for each telescope, so a field added to the
 * response must also be threaded through the event. Each mapping asks DriverOf for the driver
 * once. Controller shapes send an empty string for a missing hostname, IP or MAC, whereas
 * telescope shapes leave them null.
 */
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Indigo;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Mapping;

/// <summary>
/// Builds the telescope and controller shapes sent to clients (responses and hub events). Network
/// fields come from the controller; the capability flags from the controller type's driver. A
/// manual telescope (no controller) has no driver, so every capability reads false.
/// </summary>
public static class TelescopeMapper
{
    /// <summary>
    /// Yields null for a manual telescope, and also when the registry throws
    /// InvalidOperationException for the controller's type. Mapping therefore reports all
    /// capabilities false instead of failing the request or the event.
    /// </summary>
    private static ITelescopeDriver? DriverOf(TelescopeController? controller, ITelescopeDriverRegistry drivers)
    {
        if (controller is null) return null;
        // Only InvalidOperationException is caught, so any other exception from the registry still
        // propagates to the caller.
        try { return drivers.GetDriver(controller.Type); }
        catch (InvalidOperationException) { return null; }
    }

    public static TelescopeResponse ToResponse(this Telescope t, ITelescopeDriverRegistry drivers)
    {
        var c = t.TelescopeController;
        var d = DriverOf(c, drivers);
        // The arguments are positional and must follow the record's order. Without a controller,
        // IsOnline, JsonRpcEnabled and RemoteAccessEnabled fall back to false and JsonRpcPort to
        // 0. For example, a manual telescope gets Hostname null, JsonRpcPort 0 and every
        // capability flag false.
        return new TelescopeResponse(
            t.Id, t.Name, t.Alias, t.FocalLength, t.CameraModel, t.PixelSize, t.SiteLatitude, t.SiteLongitude,
            t.TelescopeControllerId, c?.Hostname, c?.IpAddress, c?.MacAddress, c?.IsOnline ?? false, t.IsManual,
            c?.LastSeenAt, c?.ShareName, t.CreatedAt, c?.JsonRpcEnabled ?? false, c?.JsonRpcPort ?? 0,
            c?.RemoteAccessEnabled ?? false, t.Type,
            d?.LiveTelemetryAvailable ?? false, d?.CollimationAvailable ?? false, d?.FrameSnapAvailable ?? false,
            d?.TiltCheckAvailable ?? false, d?.BackfocusCheckAvailable ?? false, d?.GuideStarPreviewAvailable ?? false,
            d?.RmsProvidedByController ?? false, d?.AutofocusInspectionAvailable ?? false,
            t.EndOfNightGraceMinutes);
    }

    public static TelescopeChangedEvent ToChangedEvent(this Telescope t, ITelescopeDriverRegistry drivers)
    {
        // The event is built from the response rather than from the entity, so both shapes always
        // carry the same values, including the driver flags.
        var r = t.ToResponse(drivers);
        return new TelescopeChangedEvent(
            r.Id, r.Name, r.Alias, r.FocalLength, r.CameraModel, r.PixelSize, r.SiteLatitude, r.SiteLongitude,
            r.TelescopeControllerId, r.Hostname, r.IpAddress, r.MacAddress, r.IsOnline, r.IsManual, r.LastSeenAt,
            r.ShareName, r.CreatedAt, r.JsonRpcEnabled, r.JsonRpcPort, r.RemoteAccessEnabled, r.Type,
            r.LiveTelemetryAvailable, r.CollimationAvailable, r.FrameSnapAvailable, r.TiltCheckAvailable,
            r.BackfocusCheckAvailable, r.GuideStarPreviewAvailable, r.RmsProvidedByController,
            r.AutofocusInspectionAvailable, r.EndOfNightGraceMinutes);
    }

    /// <summary>The controller with its telescopes; the SMB password is never included.</summary>
    public static TelescopeControllerResponse ToControllerResponse(this TelescopeController c, ITelescopeDriverRegistry drivers) =>
        new(c.Id, c.Name, c.Alias, c.Hostname ?? "", c.IpAddress ?? "", c.MacAddress ?? "", c.IsOnline, c.LastSeenAt,
            c.ShareName, c.SmbShareConfigured, c.CreatedAt, c.JsonRpcEnabled, c.JsonRpcPort, c.Type,
            c.RemoteAccessEnabled, c.SmbWriteAccess, c.SmbUsername, DriverOf(c, drivers)?.LiveTelemetryAvailable ?? false,
            IndigoDeviceSelection.FromJson(c.IndigoDevicesJson) ?? IndigoDeviceSelection.Automatic,
            c.Telescopes.Select(t => t.ToResponse(drivers)).ToList());

    /// <summary>
    /// The lighter event shape has no SMB fields, device selection or telescope list, and of the
    /// driver's capabilities only LiveTelemetryAvailable.
    /// </summary>
    public static TelescopeControllerChangedEvent ToControllerChangedEvent(this TelescopeController c, ITelescopeDriverRegistry drivers) =>
        new(c.Id, c.Name, c.Alias, c.Hostname ?? "", c.IpAddress ?? "", c.MacAddress ?? "", c.IsOnline, c.LastSeenAt,
            c.ShareName, c.CreatedAt, c.JsonRpcEnabled, c.JsonRpcPort, c.Type, c.RemoteAccessEnabled,
            DriverOf(c, drivers)?.LiveTelemetryAvailable ?? false);
}
