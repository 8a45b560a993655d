/*
 * Reads and writes the capture settings of single photos and of whole photo buckets. The GET
 * endpoints build a response from the photo's or bucket's current fields. A photo with no bucket
 * falls back to fixed defaults. The PUT endpoints have two modes. In manual mode they call the
 * per-field setters in a fixed order, stop at the first result that is not NoContent, and then set
 * SuppressIndexerOverrides. In reset mode they clear that flag, the manual channel and the
 * metadata status. After either mode, the affected photos are re-evaluated for projects. A filter
 * change on one photo can move it into a matching bucket, creating that bucket if needed and
 * deleting the source bucket once it is empty.
 */
using System.ComponentModel.DataAnnotations;
using IxvoRia.Analysis;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Http.Extensions;

namespace IxvoRia.Api.Controllers;

public partial class PhotosController : ControllerBase
{
    /// <summary>
    /// After a photo's CapturedAt changes, recompute the parent bucket's
    /// StartedAt / EndedAt from the set of photos that still reference it.
    /// </summary>
    private async Task RecomputeBucketWindowAsync(Guid bucketId, CancellationToken ct)
    {
        // A missing bucket returns without saving anything.
        var bucket = await _db.PhotoBuckets.FirstOrDefaultAsync(b => b.Id == bucketId, ct);
        if (bucket == null) return;

        // Photos without a capture time are ignored. For example, times of 21:00 and 23:30 give
        // StartedAt 21:00 and EndedAt 23:30. If no photo has a time, both fields become null.
        var times = await _db.Photos
            .Where(p => p.PhotoBucketId == bucketId && p.CapturedAt != null)
            .Select(p => p.CapturedAt!.Value)
            .ToListAsync(ct);

        bucket.StartedAt = times.Count == 0 ? null : times.Min();
        bucket.EndedAt = times.Count == 0 ? null : times.Max();
        // SaveChangesAsync on the shared context also writes any other tracked changes that are
        // pending.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns manual/FITS settings for a photo, including effective filter/exposure from bucket.
    /// </summary>
    [HttpGet("photos/{id:guid}/settings")]
    public async Task<IActionResult> GetPhotoSettings(Guid id)
    {
        var photo = await _db.Photos.Include(p => p.PhotoBucket).FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null) return NotFound();

        var bucket = photo.PhotoBucket;
        // Filter, exposure and photo type come from the bucket, falling back to "None", 0 and
        // Light when the photo has no bucket. Temperature, gain and the manual channel come from
        // the photo itself.
        return Ok(new PhotoSettingsResponse(
            photo.Id,
            photo.PhotoBucketId,
            photo.SuppressIndexerOverrides,
            bucket?.Filter ?? "None",
            bucket?.IsFilterFromFits ?? false,
            bucket?.ExposureSeconds ?? 0,
            photo.Temperature,
            photo.IsTemperatureFromFits,
            photo.Gain,
            photo.IsGainFromFits,
            photo.ManualChannelId,
            (bucket?.PhotoType ?? PhotoType.Light).ToString()
        ));
    }

    /// <summary>
    /// Unified PhotoSettings endpoint for the individual photo property mutations.
    /// </summary>
    [HttpPut("photos/{id:guid}/settings")]
    public async Task<IActionResult> UpdatePhotoSettings(Guid id, [FromBody] UpdatePhotoSettingsRequest request)
    {
        var photo = await _db.Photos.Include(p => p.PhotoBucket).FirstOrDefaultAsync(p => p.Id == id);
        if (CollaborationLockGuard.IsLocked(photo?.PhotoBucket))
            return CollaborationLockGuard.LockedResult();
        // The session id falls back to Guid.Empty when the photo or its bucket is missing, and
        // that value skips the progress invalidation further down.
        var sessionId = photo?.PhotoBucket?.SessionId ?? Guid.Empty;

        // The setters run in the order temperature, gain, filter, exposure, channel. The first
        // result that is not NoContent is returned at once, so the later fields and the suppress
        // flag are not applied.
        if (request.IsManual)
        {
            // Manual override — route through each individual method's existing logic.
            if (request.Temperature.HasValue)
            {
                var r = await SetPhotoTemperature(id, new SetPhotoTemperatureRequest(request.Temperature.Value));
                if (r is not NoContentResult) return r;
            }
            if (request.Gain.HasValue)
            {
                var r = await SetPhotoGain(id, new SetPhotoGainRequest(request.Gain.Value));
                if (r is not NoContentResult) return r;
            }
            if (!string.IsNullOrEmpty(request.Filter))
            {
                var r = await SetPhotoFilterInternal(id, request.Filter);
                if (r is not NoContentResult) return r;
            }
            // An exposure of zero or less is skipped silently rather than rejected.
            if (request.ExposureSeconds.HasValue && request.ExposureSeconds.Value > 0)
            {
                var r = await SetPhotoExposureInternal(id, request.ExposureSeconds.Value);
                if (r is not NoContentResult) return r;
            }
            if (request.Channel != null)
            {
                // A channel parse error is returned before any channel change is made.
                var (channelId, channelErr) = await ParseChannelOverrideAsync(request.Channel);
                if (channelErr != null) return channelErr;
                var r = await SetPhotoChannelInternal(id, channelId);
                if (r is not NoContentResult) return r;
            }
            // The photo is fetched again by id after all setters have run, and the manual flag is
            // set last, only once every requested field has succeeded.
            var photo2 = await _db.Photos.FindAsync(id);
            if (photo2 == null) return NotFound();
            photo2.SuppressIndexerOverrides = true;
            await _db.SaveChangesAsync();
        }
        else
        {
            // Reset: clear manual-override flag and all manual sidecar fields on this photo.
            var photo2 = await _db.Photos.FindAsync(id);
            if (photo2 == null) return NotFound();
            // The reset leaves temperature, gain and filter values as they are. It clears only the
            // override flag and the manual channel, and sets MetadataStatus back to None.
            photo2.SuppressIndexerOverrides = false;
            photo2.ManualChannelId = null;
            photo2.MetadataStatus = MetadataStatus.None;
            await _db.SaveChangesAsync();
        }

        // Both services are optional. Assessment runs after either branch, but progress
        // invalidation also needs a known session.
        if (_projectAssessments is not null)
            await _projectAssessments.EvaluatePhotosAsync([id], HttpContext.RequestAborted);

        if (_projectProgress is not null && sessionId != Guid.Empty)
            await _projectProgress.InvalidateSessionAsync(sessionId, HttpContext.RequestAborted);

        return NoContent();
    }

    // ==================== Bucket Settings ====================

    /// <summary>
    /// Returns the bucket's derived/effective settings for editing.
    /// </summary>
    [HttpGet("photo-buckets/{bucketId:guid}/settings")]
    public async Task<IActionResult> GetBucketSettings(Guid bucketId)
    {
        // Photos are loaded so that the per-photo flags and channels can be combined into
        // bucket-level values.
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Photos)
            .FirstOrDefaultAsync(b => b.Id == bucketId);

        if (bucket == null) return NotFound();

        // A single FITS-sourced photo is enough to make the matching bucket-level flag true.
        var anyTemperatureFromFits = bucket.Photos.Any(p => p.IsTemperatureFromFits);
        var anyGainFromFits = bucket.Photos.Any(p => p.IsGainFromFits);
        var anyManualOverride = bucket.Photos.Any(p => p.SuppressIndexerOverrides);

        // Determine effective channel: null if photos have diverged (mixed overrides).
        Guid? effectiveChannelId = bucket.Photos.Count > 0
            && bucket.Photos.All(p => p.ManualChannelId == bucket.ChannelId)
            ? bucket.ChannelId
            : null;

        // The effective channel needs a non-empty bucket in which every photo's ManualChannelId
        // equals the bucket's ChannelId. Photos A and A in a bucket on A give A. If one photo has
        // null, or the bucket is empty, the result is null.
        return Ok(new BucketSettingsResponse(
            bucket.Id,
            anyManualOverride,
            bucket.Filter,
            bucket.IsFilterFromFits,
            bucket.ExposureSeconds,
            bucket.Temperature,
            anyTemperatureFromFits,
            bucket.Gain,
            anyGainFromFits,
            effectiveChannelId,
            bucket.PhotoType.ToString()
        ));
    }

    /// <summary>
    /// Applies settings to a whole bucket in the same manual-or-reset way as the photo endpoint.
    /// Its changes reach the photos mostly through bulk database updates.
    /// </summary>
    [HttpPut("photo-buckets/{bucketId:guid}/settings")]
    public async Task<IActionResult> UpdateBucketSettings(Guid bucketId, [FromBody] UpdateBucketSettingsRequest request, CancellationToken ct)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(new object[] { bucketId }, ct);
        if (CollaborationLockGuard.IsLocked(bucket))
            return CollaborationLockGuard.LockedResult();

        // The photo ids are captured before any setter runs. This fixed list is used to flag the
        // photos and to evaluate them afterwards.
        var affectedPhotoIds = await _db.Photos.Where(p => p.PhotoBucketId == bucketId).Select(p => p.Id).ToListAsync(ct);

        if (request.IsManual)
        {
            if (request.Temperature.HasValue)
            {
                var r = await SetBucketTemperature(bucketId, new SetBucketTemperatureRequest(request.Temperature.Value), ct);
                if (r is not NoContentResult) return r;
            }
            if (request.Gain.HasValue)
            {
                var r = await SetBucketGain(bucketId, new SetBucketGainRequest(request.Gain.Value));
                if (r is not NoContentResult) return r;
            }
            if (!string.IsNullOrEmpty(request.Filter))
            {
                var r = await SetBucketFilterInternal(bucketId, request.Filter);
                if (r is not NoContentResult) return r;
            }
            // Channel and exposure run in the reverse order from the photo endpoint. Here NotFound
            // from either setter is tolerated and processing continues, whereas the earlier
            // setters stop on it.
            if (request.Channel != null)
            {
                var (channelId, channelErr) = await ParseChannelOverrideAsync(request.Channel);
                if (channelErr != null) return channelErr;
                var r = await SetBucketChannelInternal(bucketId, channelId);
                if (r is not NoContentResult and not NotFoundResult) return r;
            }
            if (request.ExposureSeconds.HasValue && request.ExposureSeconds.Value > 0)
            {
                var r = await SetBucketExposureInternal(bucketId, request.ExposureSeconds.Value);
                if (r is not NoContentResult and not NotFoundResult) return r;
            }

            // Set SuppressIndexerOverrides on all photos in this bucket so indexer skips forced-sync.
            await _db.Photos
                .Where(p => affectedPhotoIds.Contains(p.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.SuppressIndexerOverrides, true), ct);
        }
        else
        {
            // Reset: clear SuppressIndexerOverrides + ManualChannelId on all photos and request indexer pass.
            await _db.Photos
                .Where(p => p.PhotoBucketId == bucketId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.SuppressIndexerOverrides, false)
                    .SetProperty(p => p.ManualChannelId, (Guid?)null)
                    .SetProperty(p => p.MetadataStatus, MetadataStatus.None), ct);

            // ExecuteUpdateAsync writes directly to the database without the change tracker. The
            // session id is projected as nullable so that a missing bucket yields null and skips
            // the reindex stamp.
            var bucketSessionId = await _db.PhotoBuckets.Where(b => b.Id == bucketId)
                .Select(b => (Guid?)b.SessionId).FirstOrDefaultAsync(ct);
            if (bucketSessionId.HasValue)
            {
                // Stamps ReindexRequestedAt with the current UTC time on the bucket's session.
                await _db.Sessions.Where(s => s.Id == bucketSessionId.Value)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.ReindexRequestedAt, DateTimeOffset.UtcNow), ct);
            }
        }

        if (_projectAssessments is not null)
            await _projectAssessments.EvaluatePhotosAsync(affectedPhotoIds, ct);

        // Connected clients are notified in both modes, after assessment.
        await BroadcastBucketsChangedAsync();

        return NoContent();
    }

    // ==================== Targeted Mutations (inline photo endpoints) ====================

    /// <summary>
    /// Updates a photo's filter inline. If the new filter resolves to a different channel,
    /// migrates the photo to the target channel's bucket (creating one if needed).
    /// </summary>
    private async Task<IActionResult> SetPhotoFilterInternal(Guid id, string newFilter)
    {
        // The session's telescope is loaded because channel resolution is keyed by TelescopeId.
        var photo = await _db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null) return NotFound();

        var bucket = photo.PhotoBucket;
        if (bucket == null) return NotFound();

        // A filter equal to the current raw filter, ignoring case, is a no-op that saves nothing.
        if (string.Equals(photo.RawFilter, newFilter, StringComparison.OrdinalIgnoreCase))
            return NoContent();

        photo.RawFilter = newFilter;

        var targetChannelId = await _channelCatalog.ResolveOrCreateChannelIdAsync(
            bucket.Session!.TelescopeId, newFilter, bucket.PhotoType, HttpContext.RequestAborted);

        // If the new filter resolves to the same channel, only the raw filter text changes and the
        // photo stays in its bucket.
        if (targetChannelId == bucket.ChannelId)
        {
            await _db.SaveChangesAsync();
            await BroadcastBucketsChangedAsync();
            return NoContent();
        }

        // A matching bucket must share session, photo type, exposure, temperature and gain with
        // the source bucket and have the target channel. For example, a 300 s, -10, gain 100 Light
        // bucket moves its photo into the 300 s, -10, gain 100 Light bucket of the new channel.
        var targetBucket = await _db.PhotoBuckets.FirstOrDefaultAsync(b =>
            b.SessionId == bucket.SessionId && b.PhotoType == bucket.PhotoType &&
            b.ChannelId == targetChannelId && b.ExposureSeconds == bucket.ExposureSeconds &&
            b.Temperature == bucket.Temperature && b.Gain == bucket.Gain);
        if (targetBucket == null)
        {
            // A new bucket's time window starts and ends at this photo's capture time, and its
            // filter is marked as not coming from FITS.
            targetBucket = new PhotoBucket
            {
                SessionId = bucket.SessionId,
                PhotoType = bucket.PhotoType,
                ChannelId = targetChannelId,
                Filter = newFilter,
                IsFilterFromFits = false,
                ExposureSeconds = bucket.ExposureSeconds,
                Temperature = bucket.Temperature,
                Gain = bucket.Gain,
                StartedAt = photo.CapturedAt,
                EndedAt = photo.CapturedAt
            };
            _db.PhotoBuckets.Add(targetBucket);
            // The new bucket is saved before the photo is pointed at it.
            await _db.SaveChangesAsync();
        }
        // The session is attached so that the file relocation below can see the target bucket's
        // session data.
        targetBucket.Session = bucket.Session;

        photo.PhotoBucketId = targetBucket.Id;
        photo.PhotoBucket = targetBucket;
        // A relocation failure is only logged, and the database move still goes ahead.
        try { _downloadService.RelocatePhotoFile(photo); }
        catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id); }

        await _db.SaveChangesAsync();

        // Drop the old bucket if it just became empty.
        var remaining = await _db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
        // Before the emptied source bucket is removed, its references are repointed to the target
        // bucket.
        if (remaining == 0)
        {
            await RepointBucketReferencesAsync(bucket.Id, targetBucket.Id);
            _db.PhotoBuckets.Remove(bucket);
            await _db.SaveChangesAsync();
        }

        return NoContent();
    }
}
