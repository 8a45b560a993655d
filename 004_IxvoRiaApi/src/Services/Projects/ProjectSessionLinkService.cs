using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectSessionLinkService(TimeProvider timeProvider)
{
    /// <summary>
    /// Adds a link between a target and a session only if none exists yet. It does not call
    /// SaveChanges; the caller must save. The check reads the database only, so a link added
    /// earlier in the same unsaved context is not seen.
    /// </summary>
    public async Task EnsureCurrentLinkAsync(
        IxvoRiaDbContext db,
        Guid projectId,
        Guid targetId,
        Guid executionId,
        Guid sessionId,
        CancellationToken ct = default)
    {
        // Duplicates are keyed by target and session only; a later execution for the same pair
        // keeps the original FirstExecutionId.
        var exists = await db.ProjectSessions.AnyAsync(
            x => x.TargetId == targetId && x.SessionId == sessionId,
            ct);
        if (!exists)
        {
            db.ProjectSessions.Add(new ProjectSession
            {
                ProjectId = projectId,
                TargetId = targetId,
                SessionId = sessionId,
                FirstExecutionId = executionId,
                LinkedAt = timeProvider.GetUtcNow()
            });
        }
    }
}
