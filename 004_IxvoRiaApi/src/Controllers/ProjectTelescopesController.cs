/*
 * Serves HTTP endpoints for telescopes that are assigned to a non-deleted project: a listing of
 * authorization cards and a stand-down action. StandDown finds the telescope through
 * AssignedTelescopeAsync and clears and saves its readiness fields. It then starts the Stand down
 * procedure, rebuilds the card and hands it to NotifyAndWakeAsync. That method clears retry
 * deferrals, wakes the scheduler of each affected project and broadcasts the card over SignalR.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

// Assignment-aware telescope readiness: only telescopes assigned to a
// non-deleted project are reachable through this controller.
[ApiController]
[Route("api/project-telescopes")]
[ServiceFilter<ProjectsFeatureGate>]
public sealed class ProjectTelescopesController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly TimeProvider _timeProvider;
    private readonly IProjectSchedulerWakeSignal _wake;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ProjectSafeIdleService _safeIdle;
    // Builds the telescope cards (listing and single-card descriptions).
    private readonly ProjectTelescopeAuthorizationReader _cards;
    // Optional — an instance without a rig surface has none.
    private readonly IProjectRigCapabilityProbe? _rigProbes;

    internal const int ReadyWriteTimeoutSeconds = 5;

    public ProjectTelescopesController(
        IxvoRiaDbContext db,
        TimeProvider timeProvider,
        IProjectSchedulerWakeSignal wake,
        IHubContext<IxvoRiaHub> hub,
        ProjectSafeIdleService safeIdle,
        ProjectTelescopeAuthorizationReader cards,
        IProjectRigCapabilityProbe? rigProbes = null)
    {
        _db = db;
        _timeProvider = timeProvider;
        _wake = wake;
        _hub = hub;
        _safeIdle = safeIdle;
        _cards = cards;
        _rigProbes = rigProbes;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<ProjectTelescopeAuthorizationDto>>> List(
        CancellationToken ct)
        => Ok(await _cards.ListAsync(ct));

    // 'Stand down': clears the telescope's readiness, then starts its
    // Stand down procedure and reports whether it ran.
    [HttpPost("{id:guid}/stand-down")]
    public async Task<ActionResult<ProjectStandDownResultDto>> StandDown(
        Guid id,
        CancellationToken ct)
    {
        // Both an unknown id and a telescope with no assignment to a live project give NotFound,
        // so unassigned telescopes can't be stood down here.
        var telescope = await AssignedTelescopeAsync(id, ct);
        if (telescope == null)
            return NotFound();

        telescope.ProjectReadyAt = null;
        telescope.GetReadyInstanceId = null;
        telescope.GetReadyError = null;
        // The cleared readiness is committed before the procedure is launched, so it stays cleared
        // even if StandDownAsync does not start or throws.
        await _db.SaveChangesAsync(ct);

        var launch = await _safeIdle.StandDownAsync(telescope.Id, ct);
        // The card is built after the save, from the same tracked entity, so it shows the cleared
        // readiness.
        var dto = await BuildDtoAsync(telescope, ct);
        await NotifyAndWakeAsync(telescope.Id, dto, ct, clearDeferral: true);

        // If the procedure did not start, the launch's own message is used, or the fallback when
        // it is null. If it started, an empty summary gives the short form. For example, a
        // telescope "T1" with summary "parking" gives "'T1' is standing down: parking."
        var message = !launch.Started
            ? launch.Message
                ?? $"'{telescope.Name}' was stood down, but its Stand down procedure did not run."
            : string.IsNullOrEmpty(launch.Summary)
                ? $"'{telescope.Name}' is standing down."
                : $"'{telescope.Name}' is standing down: {launch.Summary}.";
        return Ok(
            new ProjectStandDownResultDto(dto, launch.Started, launch.SequenceInstanceId, message));
    }

    /// <summary>
    /// The assignment check runs as a subquery inside the same database query. Any only filters, so
    /// several assignments never yield duplicate rows, and no match gives null.
    /// </summary>
    private Task<Telescope?> AssignedTelescopeAsync(Guid id, CancellationToken ct)
        => _db.Telescopes
            .Include(x => x.TelescopeController)
            .SingleOrDefaultAsync(
                x => x.Id == id
                    && _db.ProjectTelescopeAssignments
                        .Any(a => a.TelescopeId == x.Id
                            && !a.Project.IsDeleted),
                ct);

    private Task<ProjectTelescopeAuthorizationDto> BuildDtoAsync(
        Telescope telescope, CancellationToken ct)
        => _cards.DescribeAsync(telescope, ct);

    // Wakes the scheduler of every live project the telescope is assigned to
    // and broadcasts the updated card to all connected clients.
    private async Task NotifyAndWakeAsync(
        Guid telescopeId,
        ProjectTelescopeAuthorizationDto dto,
        CancellationToken ct,
        bool clearDeferral = true)
    {
        // Clearing the deferral is not filtered by project deletion, so RetryNotBefore is reset on
        // every assignment of this telescope, including those of deleted projects.
        if (clearDeferral)
            await ClearDeferralAsync(telescopeId, ct);

        // Distinct makes a project with several assignment rows for this telescope get a single
        // wake.
        var projectIds = await _db.ProjectTelescopeAssignments
            .AsNoTracking()
            .Where(x => x.TelescopeId == telescopeId && !x.Project.IsDeleted)
            .Select(x => x.ProjectId)
            .Distinct()
            .ToListAsync(ct);
        foreach (var projectId in projectIds)
        {
            _wake.Wake(projectId, ProjectSchedulerWakeReason.ReadinessChanged);
        }

        // The card is broadcast to the "all" group even when no project was found to wake.
        await _hub.Clients.Group("all")
            .SendAsync("ProjectTelescopeAuthorizationChanged", dto, ct);
    }

    /// <summary>
    /// ExecuteUpdateAsync runs one bulk UPDATE in the database, bypassing the change tracker, and
    /// returns the affected row count. Rows without a deferral are left untouched.
    /// </summary>
    private Task<int> ClearDeferralAsync(Guid telescopeId, CancellationToken ct)
        => _db.ProjectTelescopeAssignments
            .Where(x => x.TelescopeId == telescopeId && x.RetryNotBefore != null)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(
                    x => x.RetryNotBefore, (DateTimeOffset?)null),
                ct);
}
