/*
 * Soft-deletes a photo bucket through an HTTP DELETE endpoint. It loads the bucket, rejects locked
 * buckets, and answers 409 with the referencing stacks when stacks draw on the bucket and the
 * caller gave no stackMode. It then stamps one timestamp on the bucket's photos and on the bucket,
 * re-evaluates affected assessments and invalidates the session. In cascade mode it also
 * soft-deletes the referencing stacks. Finally it broadcasts a hub event and queues a cleanup job
 * carrying the stack mode and the controller flag.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class PhotosController : ControllerBase
{
    [HttpDelete("buckets/{bucketId}")]
    public async Task<IActionResult> DeleteBucket(Guid bucketId, [FromQuery] string? stackMode, [FromServices] ITaskQueue taskQueue, [FromQuery] bool deleteFromController = false)
    {
        var bucket = await db.PhotoBuckets.Include(b => b.Session).FirstOrDefaultAsync(b => b.Id == bucketId);
        if (bucket == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();
        // Stacks are found through their light entries; Distinct collapses a stack that has
        // several entries pointing at this bucket into one row.
        var referencingStacks = await db.StackLightEntries
            .Where(e => e.LightBucketId == bucketId)
            .Select(e => new { e.StackId, e.Stack.Name })
            .Distinct()
            .ToListAsync();
        // Any non-null stackMode passes this check; only "cascade" changes behaviour further down.
        if (referencingStacks.Count > 0 && stackMode is null)
            return Conflict(new
            {
                code = "stack-decision-required",
                stacks = referencingStacks.Select(a => new { id = a.StackId, name = a.Name }).ToList(),
                message = "This bucket feeds one or more stacks. Choose whether to delete those stacks too (cascade) or keep them and drop their frames (detach).",
            });
        var sessionId = bucket.SessionId;
        // Photo IDs with assessments are gathered before the photos are soft-deleted, so the
        // evaluator can be given exactly those photos afterwards.
        var assessmentPhotoIds = await db.ProjectFrameAssessments
            .Join(db.Photos, assessment => assessment.PhotoId, photo => photo.Id, (assessment, photo) => new { assessment.PhotoId, photo.PhotoBucketId })
            .Where(x => x.PhotoBucketId == bucketId)
            .Select(x => x.PhotoId)
            .ToListAsync();
        // One shared timestamp gives the photos, the bucket and any cascaded stacks the same
        // DeletedAt.
        var now = DateTimeOffset.UtcNow;
        // ExecuteUpdateAsync runs as a set-based database update, without loading entities or
        // calling SaveChanges.
        await db.Photos.Where(p => p.PhotoBucketId == bucketId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.DeletedAt, now));
        await db.PhotoBuckets.Where(b => b.Id == bucketId)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.DeletedAt, now));
        // Both services are optional; when one is null, its step is skipped.
        if (ProjectQualityEvaluator is not null)
            await ProjectQualityEvaluator.EvaluatePhotosAsync(assessmentPhotoIds, HttpContext.RequestAborted);
        if (SessionInvalidator is not null)
            await SessionInvalidator.InvalidateSessionAsync(sessionId, HttpContext.RequestAborted);
        // The comparison ignores case, so "Cascade" also deletes the stacks.
        if (string.Equals(stackMode, "cascade", StringComparison.OrdinalIgnoreCase) && referencingStacks.Count > 0)
        {
            var stackIds = referencingStacks.Select(a => a.StackId).Distinct().ToList();
            await db.Stacks.Where(s => stackIds.Contains(s.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.DeletedAt, now));
        }
        await hub.Clients.Group("all").SendAsync(nameof(DataHubEvents.PhotoBucketDeleted), new PhotoBucketDeletedEvent(bucketId, sessionId, false));
        await taskQueue.EnqueueAsync("EntityCleanup", deleteFromController ? "Deleting bucket (incl. controller)" : "Deleting bucket",
            new CleanupJob("Bucket", bucketId, stackMode, deleteFromController), $"Bucket:{bucketId}");
        logger.LogInformation("Soft-deleted bucket {BucketId}; enqueued cleanup (controller={Remote})", bucketId, deleteFromController);
        return NoContent();
    }
}
