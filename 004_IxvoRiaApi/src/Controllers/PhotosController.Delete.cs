using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;

namespace IxvoRia.Api.Controllers;

public partial class PhotosController : ControllerBase
{
    [HttpDelete("photos/{id:guid}")]
    public async Task<IActionResult> DeletePhoto(Guid id, [FromServices] ITaskQueue taskQueue, [FromQuery] bool deleteFromController = false)
    {
        var photo = await _db.Photos
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null) return NotFound();

        // Photos inside a managed (locked) bucket are tracked but never deleted.
        if (CollaborationLockGuard.IsLocked(photo.PhotoBucket))
            return CollaborationLockGuard.LockedResult();

        // A photo with no bucket reports Guid.Empty to clients. An empty session id also skips the
        // session invalidation below.
        var bucketId = photo.PhotoBucketId ?? Guid.Empty;
        var sessionId = photo.PhotoBucket?.SessionId ?? Guid.Empty;

        // Phase 1 — soft-delete with one SQL statement. Files stay on disk until
        // the cleanup task runs, so the user sees an immediate removal.
        var now = DateTimeOffset.UtcNow;
        // The update filters only by id and is not combined with the tracked entity loaded above.
        // That entity therefore still shows IsDeleted false for the rest of this request.
        await _db.Photos
            .Where(p => p.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.IsDeleted, true)
                .SetProperty(p => p.DeletedAt, now));

        // The evaluator and the session invalidator are optional. When either is null its step is
        // skipped, and the delete still succeeds.
        if (_projectAssessments != null)
            await _projectAssessments.EvaluatePhotosAsync(new[] { id }, HttpContext.RequestAborted);

        if (_projectProgress != null && sessionId != Guid.Empty)
            await _projectProgress.InvalidateSessionAsync(sessionId, HttpContext.RequestAborted);

        // Clients are told about this photo only. BucketDeleted and SessionDeleted stay false because
        // this endpoint never removes the bucket or session.
        await _hubContext.Clients.Group("all").SendAsync("PhotoDeleted", new PhotoDeletedEvent(
            id, bucketId, sessionId, BucketDeleted: false, SessionDeleted: false));

        // Phase 2 — background cleanup.
        await taskQueue.EnqueueAsync(
            "EntityCleanup",
            deleteFromController ? "Deleting photo (incl. controller)" : "Deleting photo",
            new CleanupJob("Photo", id, null, deleteFromController),
            correlationId: $"Photo:{id}");

        _logger.LogInformation("Soft-deleted photo {Id}; enqueued cleanup (controller={Remote})", id, deleteFromController);

        return NoContent();
    }

    [HttpDelete("photo-buckets/{bucketId:guid}")]
    public async Task<IActionResult> DeleteBucket(Guid bucketId, [FromServices] ITaskQueue taskQueue,
        [FromQuery] string? stackMode = null, [FromQuery] bool deleteFromController = false)
    {
        // mode=photos (default) deletes every photo and the bucket; mode=stacks
        // keeps the photos and soft-deletes the bucket's stacks.
        stackMode = stackMode?.ToLowerInvariant();
        // Any value other than the two known modes, including null or empty, falls back to photos
        // mode, so a bad query string never rejects the request.
        if (stackMode is not (StackModePhotos or StackModeStacks)) stackMode = StackModePhotos;

        var bucket = await _db.PhotoBuckets
            .Include(b => b.Session)
            .FirstOrDefaultAsync(b => b.Id == bucketId);

        if (bucket == null) return NotFound();

        // Locked (managed) buckets carry the host's data and are never deleted.
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        var sessionId = bucket.SessionId;

        var now = DateTimeOffset.UtcNow;
        List<Guid> stackIds = [];

        if (stackMode == StackModePhotos)
        {
            // Runs before the soft-delete so other rows stop pointing at this bucket. With fromId
            // equal to toId, what it changes depends on the repointer's own rules.
            await RepointBucketReferencesAsync(fromId: bucketId, toId: bucketId);

            // Soft-delete the photos + the bucket. Files stay on disk; the
            // cleanup task removes them.
            await _db.Photos.Where(p => p.PhotoBucketId == bucketId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.IsDeleted, true)
                    .SetProperty(p => p.DeletedAt, now));

            // The bucket was loaded above, so zero rows here means it disappeared between the read
            // and the update. The photos update has already run by this point.
            var bucketRows = await _db.PhotoBuckets.Where(b => b.Id == bucketId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.IsDeleted, true)
                    .SetProperty(b => b.DeletedAt, now));
            if (bucketRows == 0) return NotFound();

            await BroadcastBucketsChangedAsync();
        }
        else
        {
            // Stack mode: soft-delete the stacks that take this bucket as a light.
            stackIds = await _db.Stacks.Where(s => s.LightEntries.Any(e => e.LightBucketId == bucketId))
                .Select(s => s.Id).ToListAsync();
            await _db.Stacks.Where(s => stackIds.Contains(s.Id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.IsDeleted, true)
                    .SetProperty(x => x.DeletedAt, now));

            await BroadcastBucketsChangedAsync();
        }

        if (_projectAssessments != null)
        {
            // In stacks mode the photos stay live, and this re-evaluates all of them. In photos
            // mode it re-evaluates the rows that were just soft-deleted. Either way the list may
            // be empty, and then the evaluator is skipped.
            var photoIds = await _db.Photos.Where(p => p.PhotoBucketId == bucketId)
                .Select(p => p.Id).ToListAsync();
            if (photoIds.Count > 0)
                await _projectAssessments.EvaluatePhotosAsync(photoIds, HttpContext.RequestAborted);
        }

        if (_projectProgress != null && sessionId != Guid.Empty)
            await _projectProgress.InvalidateSessionAsync(sessionId, HttpContext.RequestAborted);

        // Phase 2: enqueue the background cleanup. In stacks mode each soft-deleted stack gets its
        // own job, since a Bucket job would remove the photos this mode keeps. Correlations are
        // "<EntityType>:<Id>", the key the cleanup handler's recovery pass looks for.
        foreach (var (entityType, targetId) in stackMode == StackModeStacks
                     ? stackIds.Select(sid => ("Stack", sid))
                     : new[] { (TargetTypeBucket, bucketId) })
            await taskQueue.EnqueueAsync(
                "EntityCleanup",
                stackMode == StackModeStacks ? "Deleting stacks" : "Deleting photo bucket",
                new CleanupJob(entityType, targetId, stackMode, deleteFromController),
                correlationId: $"{entityType}:{targetId}");

        _logger.LogInformation("Soft-deleted bucket {BucketId} (mode={Mode}); enqueued cleanup (controller={Remote})",
            bucketId, stackMode, deleteFromController);

        return NoContent();
    }

    /// <summary>Bucket delete modes and the cleanup entity type of a bucket.</summary>
    private const string StackModePhotos = "photos", StackModeStacks = "stacks", TargetTypeBucket = "Bucket";

    private Task RepointBucketReferencesAsync(Guid fromId, Guid toId)
        => BucketReferenceRepointer.RepointAsync(_db, fromId, toId);

    private Task BroadcastBucketsChangedAsync()
        => _hubContext.Clients.Group("all").SendAsync("BucketMetadataChanged", new BucketMetadataChangedEvent());

    /// <summary>
    /// Each file is deleted on its own, so a failure on the FITS file is logged and does not stop
    /// the thumbnail from being deleted.
    /// </summary>
    private void DeletePhotoFilesFromDisk(Photo photo)
    {
        if (!string.IsNullOrEmpty(photo.LocalPath))
        {
            var absolute = _pathResolver.ToAbsolute(photo.LocalPath);
            if (absolute != null && System.IO.File.Exists(absolute))
            {
                try { System.IO.File.Delete(absolute); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete FITS {Path}", absolute); }
            }
        }

        if (!string.IsNullOrEmpty(photo.ThumbnailPath))
        {
            var absoluteThumb = _pathResolver.ToAbsolute(photo.ThumbnailPath);
            if (absoluteThumb != null && System.IO.File.Exists(absoluteThumb))
            {
                try { System.IO.File.Delete(absoluteThumb); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete thumbnail {Path}", absoluteThumb); }
            }
        }
    }

    /// <summary>
    /// The master and its ".thumb.jpg" sidecar share one try block. If deleting the master throws,
    /// the sidecar is left on disk and only a warning is logged.
    /// </summary>
    private void DeleteMasterFileFromDisk(PhotoBucket bucket)
    {
        if (string.IsNullOrEmpty(bucket.MasterPath)) return;
        var absolute = _pathResolver.ToAbsolute(bucket.MasterPath);
        if (absolute == null) return;

        try
        {
            if (System.IO.File.Exists(absolute)) System.IO.File.Delete(absolute);
            var thumbPath = absolute + ".thumb.jpg";
            if (System.IO.File.Exists(thumbPath)) System.IO.File.Delete(thumbPath);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete master {Path}", absolute); }
    }

    /// <summary>
    /// If <paramref name="bucket"/> has no remaining photos and nothing still
    /// references it, deletes it from the DB and disk. If its parent session
    /// is also empty, deletes that too. Returns (bucketDeleted, sessionDeleted).
    /// </summary>
    private async Task<(bool bucketDeleted, bool sessionDeleted)> DeleteBucketIfEmptyAsync(
        PhotoBucket? bucket, Session? session)
    {
        // The bucket is kept when any photo row still points at it, or when a stack, bias
        // assignment, session default or bucket default still refers to it.
        if (bucket == null) return (false, false);

        var remaining = await _db.Photos
            .Where(p => p.PhotoBucketId == bucket.Id)
            .CountAsync();
        if (remaining > 0) return (false, false);

        var stillReferenced = await IsBucketReferencedAsync(bucket.Id);
        if (stillReferenced)
        {
            _logger.LogDebug("Bucket {BucketId} is empty but still referenced — keeping it.", bucket.Id);
            return (false, false);
        }

        // The files go first and then the row. If SaveChanges fails, the master file is already
        // gone.
        DeleteMasterFileFromDisk(bucket);
        _db.PhotoBuckets.Remove(bucket);
        await _db.SaveChangesAsync();

        // The session is only checked after the bucket row has been removed, so the bucket count
        // can reach zero.
        var sessionDeleted = await DeleteSessionIfEmptyAsync(session);
        return (true, sessionDeleted);
    }

    /// <summary>
    /// These checks run one after another and stop at the first match. A bucket is referenced if
    /// any light entry uses it as a light, flat or dark.
    /// </summary>
    private async Task<bool> IsBucketReferencedAsync(Guid bucketId)
    {
        if (await _db.StackLightEntries.AnyAsync(e =>
            e.LightBucketId == bucketId || e.FlatBucketId == bucketId || e.DarkBucketId == bucketId)) return true;
        if (await _db.StackBiasAssignments.AnyAsync(a => a.BiasBucketId == bucketId)) return true;

        return await _db.Sessions.AnyAsync(s => s.DefaultBiasBucketId == bucketId)
            || await _db.PhotoBuckets.AnyAsync(b =>
                b.DefaultDarkBucketId == bucketId || b.DefaultFlatBucketId == bucketId);
    }

    private async Task<bool> DeleteSessionIfEmptyAsync(Session? session)
    {
        if (session == null) return false;
        // A collaborating session is never auto-deleted, even when empty.
        if (session.CollaborationProjectId != null) return false;

        // This counts every bucket row for the session. Whether soft-deleted buckets are counted
        // depends on the context's query filters.
        var anyBucket = await _db.PhotoBuckets.CountAsync(b => b.SessionId == session.Id);
        if (anyBucket > 0) return false;

        _db.Sessions.Remove(session);
        await _db.SaveChangesAsync();

        await _hubContext.Clients.Group("all").SendAsync("SessionDeleted",
            new SessionDeletedEvent(session.Id));

        return true;
    }

    [HttpDelete("photo-buckets/{bucketId:guid}/master")]
    public async Task<IActionResult> DeleteMaster(Guid bucketId)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket == null) return NotFound();

        // A managed (locked) bucket's master cannot be deleted.
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        // A bucket with no master gives 204 without touching any fields. Calling it twice has the
        // same result.
        if (string.IsNullOrEmpty(bucket.MasterPath)) return NoContent();

        var absolutePath = _pathResolver.ToAbsolute(bucket.MasterPath);
        // Unlike the cleanup helper, a failed delete here is not caught, so the request fails
        // before the fields are cleared.
        if (absolutePath != null && System.IO.File.Exists(absolutePath))
        {
            System.IO.File.Delete(absolutePath);
            // Remove sidecar thumb if present
            var thumbPath = absolutePath + ".thumb.jpg";
            if (System.IO.File.Exists(thumbPath)) System.IO.File.Delete(thumbPath);
        }

        // All four master fields are cleared together, so the bucket does not keep a bias
        // calibration flag or link for a master that no longer exists.
        bucket.MasterPath = null;
        bucket.MasterPhotoCount = null;
        bucket.IsMasterBiasCalibrated = false;
        bucket.MasterBiasBucketId = null;

        await _db.SaveChangesAsync();
        _logger.LogInformation("Deleted master for bucket {BucketId}", bucketId);

        return NoContent();
    }

    [HttpPost("photo-buckets/{bucketId:guid}/generate-master")]
    public async Task<IActionResult> GenerateMaster(Guid bucketId, [FromServices] ITaskQueue taskQueue)
    {
        // Validate the bucket exists and is a calibration type before
        // enqueuing — the user gets immediate feedback rather than waiting
        // for the task to fail.
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket == null) return NotFound();

        // Can't rebuild the master of a managed (locked) bucket.
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        if (bucket.PhotoType != PhotoType.Dark &&
            bucket.PhotoType != PhotoType.Flat &&
            bucket.PhotoType != PhotoType.Bias)
            return BadRequest(new { error = $"Bucket is not a calibration bucket (type: {bucket.PhotoType})." });

        // Dedupe: if a master generation is already queued or running for
        // this bucket, return its id instead of stacking another task.
        var correlation = MasterGenerationTaskHandler.CorrelationFor(bucketId);
        // This check and the enqueue below are separate steps. Two requests at the same moment can
        // both find nothing and both enqueue a task.
        var existingId = await _db.WorkTasks
            .Where(t => t.CorrelationId == correlation &&
                        (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running))
            .Select(t => (Guid?)t.Id)
            .FirstOrDefaultAsync();

        if (existingId.HasValue)
        {
            // A 202 with the existing task id means the client can track the job already in
            // progress.
            return Accepted(new { message = "Master generation already running", taskId = existingId.Value });
        }

        // Example labels: "Flat · Ha", "Bias", and "Dark · 300s", where 0.### drops trailing zeros
        // so 2.5 shows as "2.5s". A flat with no filter uses the dark form, showing its exposure
        // time.
        var label = bucket.PhotoType == PhotoType.Flat && !string.IsNullOrEmpty(bucket.Filter)
            ? $"{bucket.PhotoType} · {bucket.Filter}"
            : bucket.PhotoType == PhotoType.Bias
                ? $"Bias"
                : $"{bucket.PhotoType} · {bucket.ExposureSeconds:0.###}s";

        var taskId = await taskQueue.EnqueueAsync(
            "MasterGeneration",
            $"Generate master — {label}",
            new MasterGenerationJob(bucketId),
            correlation);

        return Accepted(new { message = "Master generation started", taskId });
    }

    /// <summary>
    /// Builds a <see cref="PhotoResponse"/> from a photo and its metadata.
    /// </summary>
    internal static PhotoResponse MapPhotoResponse(Photo p) => new(
        p.Id,
        p.PhotoBucketId,
        p.StackId,
        p.FileName,
        p.SourcePath,
        p.LocalPath,
        p.FileSizeBytes,
        p.DownloadStatus,
        p.CapturedAt,
        p.DownloadedAt,
        p.DiscoveredAt,
        p.ErrorMessage,
        p.Temperature,
        p.IsTemperatureManual,
        p.Gain,
        p.IsGainManual,
        p.ThumbnailStatus,
        p.IsApproved,
        p.Filter,
        p.Metadata is { } m
            ? new PhotoMetadataResponse(m.Filter, m.MinExposureSeconds, m.MaxExposureSeconds, m.IntegrationTimeSeconds, m.Gain)
            : null,
        p.StarCount,
        p.Fwhm,
        p.Eccentricity);
}
