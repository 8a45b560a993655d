/*
 * Records that a frame from a telescope arrived and updates its controller's online state. Frames
 * captured at or before the controller's last recorded capture are dropped before anything is
 * written. Changes are saved first. Only when ObserveFrame reports a change are all the
 * controller's telescopes broadcast as TelescopeChanged events and cached project eligibility
 * invalidated.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

public sealed class TelescopeFrameIdentityService
{
    private IxvoRiaDbContext _db;
    private IHubContext<IxvoRiaHub> _hub;
    private ITelescopeDriverRegistry _drivers;
    private ProjectEligibilityInvalidator? _eligibility;
    public TelescopeFrameIdentityService(IxvoRiaDbContext db, IHubContext<IxvoRiaHub> hub, ITelescopeDriverRegistry drivers, ProjectEligibilityInvalidator? eligibility = null)
    {
        _db = db;
        _hub = hub;
        _drivers = drivers;
        _eligibility = eligibility;
    }

    public async Task ObserveAsync(Guid controllerId, Guid telescopeId, DateTimeOffset capturedAt, DateTimeOffset arrivedAt, CancellationToken ct)
    {
        TelescopeController? controller = await _db.TelescopeControllers.FindAsync(new object[] { controllerId }, ct);
        // An unknown controller id or a late, out-of-order frame returns early, so older captures
        // cannot roll state back.
        if (controller == null || controller.LastTelescopeFrameCapturedAt >= capturedAt)
        {
            return;
        }
        bool changed = TelescopeOnlineStatus.ObserveFrame(controller, telescopeId, capturedAt, arrivedAt);
        // The save runs before the change check, so tracked updates persist even when nothing is
        // broadcast.
        await _db.SaveChangesAsync(ct);
        if (!changed)
        {
            return;
        }
        // Each of the controller's telescopes is loaded with its controller so the mapper can
        // build a full event.
        List<Telescope> telescopes = await _db.Telescopes
            .Include(t => t.TelescopeController)
            .Where(t => t.TelescopeControllerId == controllerId)
            .ToListAsync(ct);
        foreach (Telescope item in telescopes)
            await _hub.Clients.Group("all")
                .SendAsync("TelescopeChanged", TelescopeMapper.ToChangedEvent(item, _drivers), ct);
        // The invalidator is optional, and without it only the broadcast happens.
        if (_eligibility is not null)
            await _eligibility.InvalidateControllerAsync(controllerId, ct);
    }
}
