using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Gives assignments a fresh retry budget: no failures counted, no retry delay, no failure pause.
/// </summary>
public static class ProjectAssignmentRetryReset
{
    public static void Clear(ProjectTelescopeAssignment assignment)
    {
        assignment.ConsecutiveFailures = 0;
        assignment.RetryNotBefore = null;
        assignment.FailurePausedAt = null;
        assignment.LastFailure = null;
    }

    public static Task<int> ClearAsync(IQueryable<ProjectTelescopeAssignment> assignments, CancellationToken ct = default)
        => assignments.ExecuteUpdateAsync(setters => setters
            .SetProperty(x => x.ConsecutiveFailures, 0)
            .SetProperty(x => x.RetryNotBefore, (DateTimeOffset?)null)
            .SetProperty(x => x.FailurePausedAt, (DateTimeOffset?)null)
            .SetProperty(x => x.LastFailure, (string?)null), ct);
}
