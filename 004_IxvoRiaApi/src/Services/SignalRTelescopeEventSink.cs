using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

// Sink that hands driver-emitted events to the SignalR hub so connected clients
// see live telescope-status updates without polling. Implements ITelescopeEventSink
// so the driver layer stays free of any hub/SignalR dependency.

internal sealed class SignalRTelescopeEventSink : ITelescopeEventSink
{
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly IServiceScopeFactory _scopes;
    private readonly ITelescopeDriverRegistry _drivers;
    private readonly ILogger<SignalRTelescopeEventSink> _log;
    private readonly IProjectSchedulerWakeSignal? _projectWake;

    public SignalRTelescopeEventSink(IHubContext<IxvoRiaHub> hub, IServiceScopeFactory scopes, ITelescopeDriverRegistry drivers, ILogger<SignalRTelescopeEventSink> log, IProjectSchedulerWakeSignal? projectWake = null)
    {
        _hub = hub;
        _scopes = scopes;
        _drivers = drivers;
        _log = log;
        _projectWake = projectWake;
    }

    public async Task Publish(string eventName, object payload, CancellationToken ct = default)
    {
        // A site report is stored rather than relayed. Clients only see it as a TelescopeChanged
        // event, and only after the first successful store.
        if (eventName == "TelescopeSiteDetected"
            && payload is TelescopeSiteDetectedEvent detected)
        {
            await PersistDetectedSiteAsync(detected, ct);
            return;
        }

        // Everything else goes to every client in the "all" group.
        await _hub.Clients.Group("all").SendAsync(eventName, payload, ct);
        // A telescope-availability change can let a project make progress, so wake its
        // scheduler.
        if (eventName is "TelescopeChanged" or "TelescopeControllerChanged" or "TelescopeDeleted" or "TelescopeControllerDeleted")
            _projectWake?.Wake(Guid.Empty, ProjectSchedulerWakeReason.TelescopeChanged);
    }

    // Stores a site reported by a telescope driver, but only where the telescope has no
    // site yet. The sink is a singleton, so it opens its own DI scope for the database.
    private async Task PersistDetectedSiteAsync(TelescopeSiteDetectedEvent detected, CancellationToken ct)
    {
        var latitude = detected.Latitude;
        // Normalising before validation means a reading of 270 becomes -90 and passes the range
        // check. A raw 270 would be rejected.
        var longitude = NormalizeLongitude(detected.Longitude);

        if (!IsUsable(latitude, longitude))
        {
            _log.LogDebug(
                "Ignored unusable observing site {Latitude}, {Longitude} reported by {Source} for telescope {TelescopeId}",
                detected.Latitude,
                detected.Longitude,
                detected.Source,
                detected.TelescopeId);
            return;
        }

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // The check and the write happen in one conditional UPDATE. When reports race, only the
        // first one that finds both columns null writes, and the others get 0 rows.
        var updated = await db.Telescopes
            .Where(t => t.Id == detected.TelescopeId
                     && t.SiteLatitude == null
                     && t.SiteLongitude == null)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(t => t.SiteLatitude, latitude)
                    .SetProperty(t => t.SiteLongitude, longitude),
                ct);

        if (updated == 0)
        {
            // Either the telescope disappeared or a site was already stored.
            // Preserve the first stored value and avoid a redundant broadcast.
            return;
        }

        // The row is read again with its controller to build the change event. SingleAsync throws
        // if the telescope is removed between the update and this read.
        var telescope = await db.Telescopes
            .AsNoTracking()
            .Include(t => t.TelescopeController)
            .SingleAsync(t => t.Id == detected.TelescopeId, ct);

        _log.LogInformation(
            "Set observing site for '{Telescope}' from {Source}: {Latitude:0.######}, {Longitude:0.######} (elevation 0 m)",
            telescope.Name,
            detected.Source,
            latitude,
            longitude);
        // Broadcast the updated telescope as a regular change event.
        await _hub.Clients.Group("all").SendAsync("TelescopeChanged", telescope.ToChangedEvent(_drivers), ct);
        // This wakes the scheduler exactly as a relayed telescope change would.
        _projectWake?.Wake(Guid.Empty, ProjectSchedulerWakeReason.TelescopeChanged);
    }

    // Maps a longitude given in the 0..360 range (east positive) onto the signed
    // -180..180 range; values up to 180 are unchanged.
    internal static double NormalizeLongitude(double longitude)
    {
        // 200 becomes -160 and 360 becomes 0. Values above 360 or below -180 pass through
        // unchanged and IsUsable rejects them.
        if (longitude > 180d && longitude <= 360d)
            return longitude - 360d;
        return longitude;
    }

    // Rejects non-finite and out-of-range coordinates, and the 0/0 reading that
    // stands for a site that was not reported.
    internal static bool IsUsable(double latitude, double longitude) =>
        double.IsFinite(latitude) &&
        double.IsFinite(longitude) &&
        latitude is >= -90d and <= 90d &&
        longitude is >= -180d and <= 180d &&
        (Math.Abs(latitude) >= 1e-9 || Math.Abs(longitude) >= 1e-9);
}
