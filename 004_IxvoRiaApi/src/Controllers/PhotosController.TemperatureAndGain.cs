/*
 * These endpoints change the temperature or gain recorded for a whole photo bucket or for a single
 * photo, and set a photo's approval. A bucket-level change marks every photo in the bucket as
 * manually set. It then either merges the bucket into a sibling in the same session that already
 * has the new value or rewrites the bucket's own value. After that it relocates the photo files,
 * saves, and broadcasts the change. A single-photo change moves the photo into a matching bucket,
 * creating one when none exists, and deletes the old bucket once it is empty.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;

namespace IxvoRia.Api.Controllers;

public partial class PhotosController : ControllerBase
{
    [HttpPut("photo-buckets/{bucketId:guid}/temperature")]
    public async Task<IActionResult> SetBucketTemperature(Guid bucketId, [FromBody] SetBucketTemperatureRequest request, CancellationToken ct)
    {
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b => b.Id == bucketId, ct);
        if (bucket == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        // Edits within one session are serialised by this lock, which is held until the method
        // returns, so it covers the save and the broadcast. The lookup and lock check above run
        // before the lock is taken.
        using var _ = await _sessionLocks.AcquireAsync(bucket.SessionId, ct);

        // Photos take the new value and the manual flag in both branches below, whether or not a
        // merge happens.
        foreach (var p in bucket.Photos) { p.Temperature = request.Temperature; p.IsTemperatureManual = true; }

        // A merge target must match on session, type, channel, exposure and gain, and must already
        // have the requested temperature. Excluding the bucket's own Id means a request for its
        // current temperature falls through to the else branch.
        var target = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b =>
            b.Id != bucket.Id && b.SessionId == bucket.SessionId &&
            b.PhotoType == bucket.PhotoType && b.ChannelId == bucket.ChannelId &&
            b.ExposureSeconds == bucket.ExposureSeconds &&
            b.Temperature == request.Temperature && b.Gain == bucket.Gain);

        if (target != null)
        {
            foreach (var p in bucket.Photos) { p.PhotoBucketId = target.Id; p.PhotoBucket = target; }
            // The target's time span is widened to cover both buckets. For example, a target
            // spanning 5 to 8 and a bucket spanning 3 to 6 give a target spanning 3 to 8.
            if (bucket.StartedAt.HasValue && (target.StartedAt == null || bucket.StartedAt < target.StartedAt)) target.StartedAt = bucket.StartedAt;
            if (bucket.EndedAt.HasValue && (target.EndedAt == null || bucket.EndedAt > target.EndedAt)) target.EndedAt = bucket.EndedAt;
            // The target keeps its own default dark and flat buckets and only inherits the merged
            // bucket's defaults where it has none.
            target.DefaultDarkBucketId ??= bucket.DefaultDarkBucketId;
            target.DefaultFlatBucketId ??= bucket.DefaultFlatBucketId;
            // References to the old bucket are moved to the target before the old bucket is
            // removed.
            await RepointBucketReferencesAsync(bucket.Id, target.Id);
            _db.PhotoBuckets.Remove(bucket);
        }
        else
        {
            bucket.Temperature = request.Temperature;
        }

        // Relocation runs after reassignment so files follow the photos' new bucket values. A
        // failure is logged and skipped, so the database change is still saved.
        foreach (var p in bucket.Photos)
            try { _downloadService.RelocatePhotoFile(p); }
            catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", p.Id); }

        // This single save commits the photo edits, the merge and the removal together.
        await _db.SaveChangesAsync();
        await BroadcastBucketsChangedAsync();
        return NoContent();
    }

    /// <summary>
    /// Approval is handed to the approval service with the request's abort token. If that service
    /// is not registered, an InvalidOperationException is thrown.
    /// </summary>
    [HttpPatch("photos/{id:guid}/approval")]
    public async Task<IActionResult> SetPhotoApproval(Guid id, [FromBody] SetPhotoApprovalRequest request)
    {
        var photo = await _db.Photos.Include(p => p.PhotoBucket).FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(photo.PhotoBucket)) return CollaborationLockGuard.LockedResult();

        await (_photoApprovals ?? throw new InvalidOperationException("Photo approval services are not registered."))
            .SetApprovalAsync(photo, request.IsApproved, HttpContext.RequestAborted);
        return NoContent();
    }

    [HttpPut("photos/{id:guid}/temperature")]
    public async Task<IActionResult> SetPhotoTemperature(Guid id, [FromBody] SetPhotoTemperatureRequest request)
    {
        var photo = await _db.Photos
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(photo.PhotoBucket)) return CollaborationLockGuard.LockedResult();

        // The photo is edited before the bucket check. When the bucket is null, NotFound returns
        // without saving and the edit is dropped.
        photo.Temperature = request.Temperature;
        photo.IsTemperatureManual = true;

        var bucket = photo.PhotoBucket;
        if (bucket is null) return NotFound();
        // The photo moves only when the new temperature differs from its bucket's temperature.
        // Otherwise only the photo's own fields are saved.
        if (bucket.Temperature != request.Temperature)
        {
            // No Id exclusion is needed here, because the differing temperature keeps the old
            // bucket from matching.
            var targetBucket = await _db.PhotoBuckets.FirstOrDefaultAsync(b =>
                b.SessionId == bucket.SessionId &&
                b.PhotoType == bucket.PhotoType &&
                b.ChannelId == bucket.ChannelId &&
                b.ExposureSeconds == bucket.ExposureSeconds &&
                b.Temperature == request.Temperature &&
                b.Gain == bucket.Gain);

            if (targetBucket == null)
            {
                // The new bucket copies the grouping fields of the old one, and its time span
                // starts and ends at this photo's capture time.
                targetBucket = new PhotoBucket
                {
                    SessionId = bucket.SessionId,
                    PhotoType = bucket.PhotoType,
                    ChannelId = bucket.ChannelId,
                    Filter = bucket.Filter,
                    ExposureSeconds = bucket.ExposureSeconds,
                    Temperature = request.Temperature,
                    Gain = bucket.Gain,
                    StartedAt = photo.CapturedAt,
                    EndedAt = photo.CapturedAt
                };
                _db.PhotoBuckets.Add(targetBucket);
                // The new bucket is saved at once, so its row exists before the photo is pointed
                // at it.
                await _db.SaveChangesAsync();
            }

            // The session already loaded with the old bucket is attached to the target for the
            // relocation step.
            targetBucket.Session = bucket.Session;
            photo.PhotoBucketId = targetBucket.Id;
            photo.PhotoBucket = targetBucket;
            try { _downloadService.RelocatePhotoFile(photo); }
            catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id); }
            await _db.SaveChangesAsync();

            // The count comes from the database after the save. If the photo was the bucket's last
            // one, the count is 0, so references are repointed and the empty bucket is deleted.
            var remainingPhotos = await _db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
            if (remainingPhotos == 0)
            {
                await RepointBucketReferencesAsync(bucket.Id, targetBucket.Id);
                _db.PhotoBuckets.Remove(bucket);
                await _db.SaveChangesAsync();
            }
        }
        else
        {
            await _db.SaveChangesAsync();
        }

        return NoContent();
    }

    /// <summary>
    /// This mirrors the bucket temperature change. A merge target must keep the bucket's current
    /// temperature and already have the requested gain.
    /// </summary>
    [HttpPut("photo-buckets/{bucketId:guid}/gain")]
    public async Task<IActionResult> SetBucketGain(Guid bucketId, [FromBody] SetBucketGainRequest request)
    {
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b => b.Id == bucketId);
        if (bucket == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        // The session lock waits on the request's abort token, so a cancelled request stops
        // waiting.
        using var _ = await _sessionLocks.AcquireAsync(bucket.SessionId, HttpContext.RequestAborted);

        foreach (var p in bucket.Photos) { p.Gain = request.Gain; p.IsGainManual = true; }

        var target = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b =>
            b.Id != bucket.Id && b.SessionId == bucket.SessionId &&
            b.PhotoType == bucket.PhotoType && b.ChannelId == bucket.ChannelId &&
            b.ExposureSeconds == bucket.ExposureSeconds &&
            b.Temperature == bucket.Temperature && b.Gain == request.Gain);

        if (target != null)
        {
            foreach (var p in bucket.Photos) { p.PhotoBucketId = target.Id; p.PhotoBucket = target; }
            if (bucket.StartedAt.HasValue && (target.StartedAt == null || bucket.StartedAt < target.StartedAt)) target.StartedAt = bucket.StartedAt;
            if (bucket.EndedAt.HasValue && (target.EndedAt == null || bucket.EndedAt > target.EndedAt)) target.EndedAt = bucket.EndedAt;
            target.DefaultDarkBucketId ??= bucket.DefaultDarkBucketId;
            target.DefaultFlatBucketId ??= bucket.DefaultFlatBucketId;
            await RepointBucketReferencesAsync(bucket.Id, target.Id);
            _db.PhotoBuckets.Remove(bucket);
        }
        else
        {
            bucket.Gain = request.Gain;
        }

        foreach (var p in bucket.Photos)
            try { _downloadService.RelocatePhotoFile(p); }
            catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", p.Id); }

        // Photo edits, any merge and the bucket removal are committed together, then the broadcast
        // follows the save.
        await _db.SaveChangesAsync();
        await BroadcastBucketsChangedAsync();
        return NoContent();
    }
}
