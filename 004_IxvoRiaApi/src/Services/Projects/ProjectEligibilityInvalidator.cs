/*
 * Clears the cached eligibility results on project-telescope assignments and wakes the scheduler
 * for each affected project, for one telescope or for every telescope under a controller. The
 * controller path gathers telescope ids and runs the per-telescope path once for each, so both
 * paths apply the same steps.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectEligibilityInvalidator(
    IxvoRiaDbContext db,
    IProjectSchedulerWakeSignal wakeSignal)
{
    /// <summary>Invalidates every project assigned to a telescope.</summary>
    public async Task InvalidateTelescopeAsync(Guid telescopeId, CancellationToken ct = default)
    {
        // Project ids are read before the bulk update so the wake list is known, and Distinct
        // gives each project one wake even if several rows match.
        var projectIds = await db.ProjectTelescopeAssignments
            .Where(x => x.TelescopeId == telescopeId)
            .Select(x => x.ProjectId)
            .Distinct()
            .ToListAsync(ct);

        // ExecuteUpdateAsync writes straight to the database without loading rows, so entities
        // already tracked by this context keep their old values.
        await db.ProjectTelescopeAssignments
            .Where(x => x.TelescopeId == telescopeId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.LastEligibilityJson, (string?)null)
                .SetProperty(x => x.LastEvaluatedAt, (DateTimeOffset?)null)
                .SetProperty(x => x.NextEvaluationAt, (DateTimeOffset?)null),
                ct);

        // Wakes go out only after the update has run.
        foreach (var projectId in projectIds)
            wakeSignal.Wake(projectId, ProjectSchedulerWakeReason.ReadinessChanged);
    }

    /// <summary>Invalidates all projects utilizing any telescope connected to a controller.</summary>
    public async Task InvalidateControllerAsync(Guid controllerId, CancellationToken ct = default)
    {
        var telescopeIds = await db.Telescopes
            .Where(x => x.TelescopeControllerId == controllerId)
            .Select(x => x.Id)
            .ToListAsync(ct);

        foreach (var telescopeId in telescopeIds)
        {
            await InvalidateTelescopeAsync(telescopeId, ct);
        }
    }
}
