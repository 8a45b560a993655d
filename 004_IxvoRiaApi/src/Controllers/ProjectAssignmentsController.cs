/*
 * Handles a POST retry for one telescope assignment: it looks up the owning project id without
 * tracking, answers 404 if there is none, clears retry state through the retry policy, then wakes
 * that project's scheduler with a readiness-changed reason.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/project-assignments")]
[ServiceFilter(typeof(ProjectsFeatureGate))]
public sealed class ProjectAssignmentsController(
    IxvoRiaDbContext db,
    ProjectRetryPolicy retries,
    IProjectSchedulerWakeSignal wake)
    : ControllerBase
{
    [HttpPost("{id:guid}/retry")]
    public async Task<IActionResult> Retry(Guid id, CancellationToken ct)
    {
        // Casting to Guid? makes a missing row yield null rather than Guid.Empty, which is what
        // the not-found check tests.
        var projectId = await db.ProjectTelescopeAssignments
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => (Guid?)x.ProjectId)
            .SingleOrDefaultAsync(ct);

        if (projectId is null)
        {
            return NotFound();
        }

        await retries.ClearForRetryAsync(id, ct);
        wake.Wake(projectId.Value, ProjectSchedulerWakeReason.ReadinessChanged);

        // The response fields are fixed values for the cleared state, not reread from the
        // database.
        return Ok(new
        {
            assignmentId = id,
            retryCount = 0,
            firstFailureAt = (DateTimeOffset?)null,
            retryAfter = (DateTimeOffset?)null
        });
    }
}
