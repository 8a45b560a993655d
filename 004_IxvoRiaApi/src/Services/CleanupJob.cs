using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Payload for an <c>EntityCleanup</c> task — an entity whose media was already cleared at
/// delete time and whose container deletion (possibly hours of SMB browsing) now runs as a
/// real, cancellable, crash-resumable task instead of an invisible fire-and-forget.
/// </summary>
public sealed record CleanupJob(
    string EntityType,
    Guid Id,
    string? StackMode,
    bool DeleteFromController = false);

/// <summary>
/// TaskCenter handler for <c>EntityCleanup</c>. The work is ALREADY idempotent by design:
/// media is per-row best-effort deleted before its row is soft-deleted, and the cleanup
/// methods prune top-down — each only removes children that are soft-deleted AND
/// property-softdeleted-children-gone. A pass that dies mid-way (crash, restart, cancel)
/// restarts cleanly and simply finishes the rest; re-running a completed task is a no-op.
/// </summary>
public sealed class CleanupTaskHandler(
    HierarchicalDeletionService deletion,
    ILogger<CleanupTaskHandler> logger) : ITaskHandler, ITaskRecoveryParticipant
{
    public const string TaskType = "EntityCleanup";

    public string Type => TaskType;
    public bool IsResumable => true;

    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        // A missing or unreadable payload fails the task at once rather than guessing an entity.
        var job = context.Payload<CleanupJob>()
                  ?? throw new InvalidOperationException("EntityCleanup task has no/invalid payload.");
        await context.ReportProgressAsync(null, null, $"Cleaning up {job.EntityType}…", ct);

        switch (job.EntityType)
        {
            case "SpaceObject":
                await deletion.CleanupSpaceObjectAsync(job.Id, job.StackMode, ct);
                break;
            case "Session":
                // Session, Bucket, Photo and Stack cleanups take no token, so cancellation only
                // takes effect before or after them; resuming is still sound because each pass
                // only finishes what remains.
                await deletion.CleanupSessionAsync(job.Id, job.StackMode);
                break;
            case "Bucket":
                await deletion.CleanupBucketAsync(job.Id, job.StackMode, job.DeleteFromController);
                break;
            case "Photo":
                await deletion.CleanupPhotoAsync(job.Id, job.DeleteFromController);
                break;
            case "Stack":
                await deletion.CleanupStackAsync(job.Id);
                break;
            case "Project":
                await deletion.CleanupProjectAsync(job.Id, ct);
                break;
            default:
                // An unknown type fails the task and stays failed on every resume.
                throw new InvalidOperationException($"Unknown EntityCleanup type '{job.EntityType}'.");
        }

        await context.ReportProgressAsync(1, 1, "Done", ct);
        // The task produces no result text.
        return null;
    }

    /// <summary>
    /// Safety net for the process dying between a soft-delete and its task envelope being
    /// written: any entity still soft-deleted with no live EntityCleanup task gets one now.
    /// Runs after the crash-recovery pass, so rows left Running are already back to Queued.
    /// </summary>
    public async Task RecoverAsync(IServiceProvider sp, CancellationToken ct)
    {
        var db = sp.GetRequiredService<IxvoRiaDbContext>();

        // Only Queued or Running tasks count as live, so an entity whose earlier task ended in any
        // other status gets a fresh task. Matching ignores case; null correlations are dropped.
        var active = (await db.WorkTasks
            .Where(t => t.Type == TaskType
                && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running))
            .Select(t => t.CorrelationId).ToListAsync(ct))
            .Where(c => c is not null)
            .Select(c => c!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int recovered = 0;
        async Task Add<T>(string entityType, IQueryable<T> soft, Func<T, Guid> idOf) where T : class
        {
            foreach (var e in await soft.ToListAsync(ct))
            {
                var id = idOf(e);
                // Correlation is "<EntityType>:<Id>", e.g. "Photo:3f2a…"; it must match the key
                // used for live tasks, or every restart queues a duplicate.
                var correlation = $"{entityType}:{id}";
                if (active.Contains(correlation)) continue;

                db.WorkTasks.Add(new WorkTask
                {
                    Type = TaskType,
                    Title = $"Cleaning up {entityType}",
                    Status = WorkTaskStatus.Queued,
                    PayloadJson = JsonSerializer.Serialize(new CleanupJob(entityType, id, null)),
                    CorrelationId = correlation,
                });
                // Recording the new key keeps a second match in the same pass from queuing a
                // duplicate before SaveChanges runs.
                active.Add(correlation);
                recovered++;
            }
        }

        // Query filters would hide soft-deleted rows, so they are bypassed here. Selecting only Id
        // avoids loading whole entities.
        await Add("SpaceObject", db.SpaceObjects.IgnoreQueryFilters().Where(x => x.IsDeleted).Select(x => new { x.Id }), x => x.Id);
        await Add("Session", db.Sessions.IgnoreQueryFilters().Where(x => x.IsDeleted).Select(x => new { x.Id }), x => x.Id);
        await Add("Bucket", db.PhotoBuckets.IgnoreQueryFilters().Where(x => x.IsDeleted).Select(x => new { x.Id }), x => x.Id);
        await Add("Photo", db.Photos.IgnoreQueryFilters().Where(x => x.IsDeleted).Select(x => new { x.Id }), x => x.Id);
        await Add("Stack", db.Stacks.IgnoreQueryFilters().Where(x => x.IsDeleted).Select(x => new { x.Id }), x => x.Id);
        await Add("Project", db.ImagingProjects.IgnoreQueryFilters().Where(x => x.IsDeleted).Select(x => new { x.Id }), x => x.Id);

        // Nothing is saved when no task was added, so a clean startup writes nothing.
        if (recovered > 0)
        {
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Recovered {Count} orphaned soft-deleted row(s) as EntityCleanup tasks",
                recovered);
        }
    }
}
