/*
 * Records which capture session belongs to which project target, adding a link row only when the
 * target and session pair is not yet stored. ReconcilePhotoAsync finds a photo's matched capture
 * intent and the session of its photo bucket, then hands both to EnsureCurrentLinkAsync; neither
 * method saves, so changes persist only when the caller saves the context.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectSessionLinkService(TimeProvider timeProvider)
{
    public async Task EnsureCurrentLinkAsync(
        IxvoRiaDbContext db,
        Guid projectId,
        Guid targetId,
        Guid executionId,
        Guid sessionId,
        CancellationToken ct = default)
    {
        // AnyAsync queries the database, so only saved links count as existing; the project id
        // takes no part in the check.
        var exists = await db.ProjectSessions.AnyAsync(
            x => x.TargetId == targetId && x.SessionId == sessionId,
            ct);
        // An existing link is left untouched, so FirstExecutionId and LinkedAt keep the values
        // from the first execution that linked the pair.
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

    /// <summary>
    /// Makes sure the session of an already attributed photo is linked to the target its capture
    /// intent belongs to. Like EnsureCurrentLinkAsync it leaves saving to the caller.
    /// </summary>
    public async Task ReconcilePhotoAsync(IxvoRiaDbContext db, Guid photoId, CancellationToken ct = default)
    {
        // No ordering is applied, so if several intents match this photo the query returns
        // whichever comes first.
        var intent = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.MatchedPhotoId == photoId)
            .Select(x => new { x.Execution.ProjectId, x.Execution.TargetId, x.ExecutionId })
            .FirstOrDefaultAsync(ct);
        // The result is null both when the photo does not exist and when it has no photo bucket.
        var sessionId = await db.Photos.AsNoTracking()
            .Where(x => x.Id == photoId)
            .Select(x => x.PhotoBucket == null ? (Guid?)null : x.PhotoBucket.SessionId)
            .FirstOrDefaultAsync(ct);
        // Either lookup coming back empty ends the call with nothing added.
        if (intent is null || sessionId is null) return;
        await EnsureCurrentLinkAsync(db, intent.ProjectId, intent.TargetId, intent.ExecutionId, sessionId.Value, ct);
    }
}
