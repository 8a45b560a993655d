/*
 * Refiles photos between buckets, either for one frame whose gain changes or for a batch the
 * client moves into a chosen bucket. Both paths check collaboration locks, point the photo at its
 * new bucket and try to relocate its file on disk. A failed relocation is logged and the bucket
 * change is still saved. The batch move reports mismatches and affected stacks as a 409 unless
 * confirmed, then takes session locks and re-checks which frames are still in the source. It then
 * saves, relocates files, drops stack links, recomputes both bucket windows, notifies the optional
 * project services, deletes an emptied source and broadcasts the change.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class PhotosController : ControllerBase
{
    [HttpPut("photos/{id:guid}/gain")]
    public async Task<IActionResult> SetPhotoGain(Guid id, [FromBody] SetPhotoGainRequest request)
    {
        // The bucket chain is loaded here because the lock check reads photo.PhotoBucket and the
        // photo is later handed to relocation with these navigations filled.
        var photo = await _db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null)
            return NotFound();
        // A locked bucket rejects the edit before any field is changed, so nothing is saved.
        if (CollaborationLockGuard.IsLocked(photo.PhotoBucket))
            return CollaborationLockGuard.LockedResult();

        photo.Gain = request.Gain;
        photo.IsGainManual = true;

        var bucket = photo.PhotoBucket;
        // With no bucket, or a bucket that already has this gain, only the gain fields are saved.
        // For example, bucket gain 100 and request 100 leads to the else branch.
        if (bucket != null && bucket.Gain != request.Gain)
        {
            // Migrate the frame into the bucket with the same filter + exposure + temperature and the new gain.
            var targetBucket = await _db.PhotoBuckets
                .FirstOrDefaultAsync(b => b.SessionId == bucket.SessionId
                    && b.PhotoType == bucket.PhotoType
                    && b.ChannelId == bucket.ChannelId
                    && b.ExposureSeconds == bucket.ExposureSeconds
                    && b.Temperature == bucket.Temperature
                    && b.Gain == request.Gain);
            if (targetBucket == null)
            {
                // A new bucket's time window starts as this single frame's capture time.
                targetBucket = new PhotoBucket
                {
                    SessionId = bucket.SessionId,
                    PhotoType = bucket.PhotoType,
                    ChannelId = bucket.ChannelId,
                    Filter = bucket.Filter,
                    ExposureSeconds = bucket.ExposureSeconds,
                    Temperature = bucket.Temperature,
                    Gain = request.Gain,
                    StartedAt = photo.CapturedAt,
                    EndedAt = photo.CapturedAt,
                };
                _db.PhotoBuckets.Add(targetBucket);
                // Saved at once so the bucket row exists before the photo is pointed at it.
                await _db.SaveChangesAsync();
            }
            // The loaded session is attached to the target bucket, so relocation sees session data
            // even when the bucket was fetched without includes.
            targetBucket.Session = bucket.Session;

            photo.PhotoBucket = targetBucket;
            photo.PhotoBucketId = targetBucket.Id;
            try
            {
                // Relocation runs before the save, and a failure only logs, so the bucket change
                // is kept even when the file stays where it was.
                _downloadService.RelocatePhotoFile(photo);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id);
            }
            await _db.SaveChangesAsync();

            // Counted after the save, so the moved frame no longer counts. If it was the last
            // frame, references are repointed to the target before the old bucket is removed.
            var remaining = await _db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
            if (remaining == 0)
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

    [HttpPost("photos/move")]
    public async Task<IActionResult> MovePhotos([FromBody] MovePhotosRequest request)
    {
        // The client-abort token cancels the queries and locking below.
        var ct = HttpContext.RequestAborted;

        var destination = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s!.SpaceObject)
            .FirstOrDefaultAsync(b => b.Id == request.DestinationBucketId, ct);
        if (destination == null)
            return NotFound();

        var photos = await _db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.SpaceObject)
            .Where(p => request.PhotoIds.Contains(p.Id))
            .ToListAsync(ct);
        // If none of the ids exist the result is 404. Partial misses count as skipped: 5 ids with
        // 3 found gives skipped = 2.
        if (photos.Count == 0)
            return NotFound();

        var skipped = request.PhotoIds.Count - photos.Count;

        if (photos.Any(p => p.StackId != null))
            return BadRequest(new { error = "stack-result-photo", message = "Stack results are not stored in a bucket and cannot be moved." });
        // All frames must share one PhotoBucketId, so photos[0] stands for the whole source.
        if (photos.Select(p => p.PhotoBucketId).Distinct().Count() > 1)
            return BadRequest(new { error = "multiple-source-buckets", message = "Every frame in one move must come from the same bucket." });

        var source = photos[0].PhotoBucket;
        if (source == null)
            return NotFound();
        if (source.Id == destination.Id)
            return BadRequest(new { error = "same-bucket", message = "These frames are already in that bucket." });

        // A lock on either session or on either bucket refuses the whole move.
        if (CollaborationLockGuard.IsLocked(source.Session) || CollaborationLockGuard.IsLocked(source)
            || CollaborationLockGuard.IsLocked(destination.Session) || CollaborationLockGuard.IsLocked(destination))
            return CollaborationLockGuard.LockedResult();

        var mismatches = ComputeMismatches(source, destination);
        var ids = photos.Select(p => p.Id).ToList();
        // These are the stacks whose light entries use these frames from a bucket other than the
        // destination. Moving would detach them. Here they only feed the confirmation response;
        // the links are removed later.
        var willUngroup = await _db.StackLightEntryPhotos
            .Where(ep => ids.Contains(ep.PhotoId)
                && ep.StackLightEntry.LightBucketId != destination.Id)
            .Select(ep => new MoveAffectedStack(ep.StackLightEntry.StackId, ep.StackLightEntry.Stack.Name))
            .Distinct()
            .ToListAsync(ct);

        // Crossing channel or space object pins the frames: indexer overrides are suppressed and
        // the destination channel is recorded as manual.
        var crossPartitioning = destination.ChannelId != source.ChannelId
            || destination.Session.SpaceObjectId != source.Session.SpaceObjectId;
        var pin = crossPartitioning;

        // Without Confirm, any mismatch or affected stack returns the details as a 409. With
        // neither, the move goes ahead unconfirmed.
        if (!request.Confirm && (mismatches.Count > 0 || willUngroup.Count > 0))
        {
            return Conflict(new MoveConflictResponse(
                "move-confirmation-required",
                mismatches,
                willUngroup,
                pin,
                photos.Count,
                BuildMoveConflictMessage(mismatches)));
        }

        // Both sessions stay locked until the method returns, when the using disposes them.
        using var locks = await _sessionLocks.AcquireAllAsync(new[] { source.SessionId, destination.SessionId }, ct);

        // The earlier reads ran without locks, so frames are re-read here. Any frame no longer in
        // the source is added to skipped instead of being moved.
        var stillInSource = (await _db.Photos
            .Where(p => ids.Contains(p.Id) && p.PhotoBucketId == source.Id)
            .Select(p => p.Id)
            .ToListAsync(ct))
            .ToHashSet();
        var movable = photos.Where(p => stillInSource.Contains(p.Id)).ToList();
        skipped += photos.Count - movable.Count;

        // If every frame left the source meanwhile, the result is a zero move with nothing else
        // changed.
        if (movable.Count == 0)
            return Ok(new MovePhotosResponse(0, skipped, false, false, 0, 0, false));

        foreach (var photo in movable)
        {
            photo.PhotoBucketId = destination.Id;
            if (pin)
            {
                photo.SuppressIndexerOverrides = true;
                photo.ManualChannelId = destination.ChannelId;
            }
        }
        await _db.SaveChangesAsync(ct);
        var movedIds = movable.Select(p => p.Id).ToList();

        // Runs after the save so the reloaded photos carry the destination bucket and session.
        var relocated = await RelocateMovedFilesAsync(movedIds, ct);
        // Uses the same filter as willUngroup, so links into the destination bucket survive.
        var stackLinksDropped = await DropStaleStackLinksAsync(movedIds, destination.Id, ct);
        // The source lost frames and the destination gained them, so both time windows are
        // recomputed.
        await RecomputeBucketWindowAsync(source.Id, ct);
        await RecomputeBucketWindowAsync(destination.Id, ct);

        // Each project service is optional and skipped when null.
        if (_projectAttribution != null)
            await _projectAttribution.ReconcileAfterMetadataAsync(movedIds, ct);
        if (_projectAssessments != null)
            await _projectAssessments.EvaluatePhotosAsync(movedIds, ct);
        if (_projectProgress != null)
        {
            await _projectProgress.InvalidateSessionAsync(source.SessionId, ct);
            // The destination session is only invalidated separately when it differs, so one
            // session is never invalidated twice.
            if (destination.SessionId != source.SessionId)
                await _projectProgress.InvalidateSessionAsync(destination.SessionId, ct);
        }

        // Removes the source bucket, and possibly its session, when it is now empty. The flags
        // feed the log and the response.
        var (bucketDeleted, sessionDeleted) = await DeleteBucketIfEmptyAsync(source, source.Session);
        await BroadcastBucketsChangedAsync();

        _logger.LogInformation(
            "Moved {Moved} photo(s) (skipped {Skipped}) from bucket {SourceBucket} (session {SourceSession}) to bucket {DestinationBucket} (session {DestinationSession}); pinned={Pinned}, {Relocated} file(s) relocated, {Dropped} stale stack link(s) dropped, sourceBucketDeleted={BucketDeleted}, sourceSessionDeleted={SessionDeleted}",
            movable.Count, skipped, source.Id, source.SessionId, destination.Id, destination.SessionId,
            pin, relocated, stackLinksDropped, bucketDeleted, sessionDeleted);

        return Ok(new MovePhotosResponse(movable.Count, skipped, bucketDeleted, sessionDeleted, relocated, stackLinksDropped, pin));
    }

    /// <summary>
    /// Each differing attribute adds one entry. Buckets that differ only in channel yield a single
    /// "channel" mismatch.
    /// </summary>
    private List<MoveMismatch> ComputeMismatches(PhotoBucket source, PhotoBucket destination)
    {
        var mismatches = new List<MoveMismatch>();

        if (source.PhotoType != destination.PhotoType)
            mismatches.Add(new MoveMismatch("photoType", source.PhotoType.ToString(), destination.PhotoType.ToString()));

        if (source.ChannelId != destination.ChannelId)
            mismatches.Add(new MoveMismatch("channel", ChannelLabelFor(source), ChannelLabelFor(destination)));

        if (destination.Session.SpaceObjectId != source.Session.SpaceObjectId)
        {
            mismatches.Add(new MoveMismatch(
                "spaceObject",
                source.Session.SpaceObject?.Name ?? "Calibration",
                destination.Session.SpaceObject?.Name ?? "Calibration"));
        }

        return mismatches;
    }

    /// <summary>
    /// Returns null when there is no channel and the bucket filter when the catalog has no such
    /// channel. A valid channel with a code gives the code; otherwise it falls back to the filter
    /// name, then the bucket filter.
    /// </summary>
    private string? ChannelLabelFor(PhotoBucket bucket)
    {
        if (bucket.ChannelId == null)
            return null;
        var channel = _channelCatalog.GetChannel(bucket.ChannelId);
        if (channel == null)
            return bucket.Filter;
        return channel.IsValid && !string.IsNullOrEmpty(channel.Code) ? channel.Code : (channel.FilterName ?? bucket.Filter);
    }

    private static string BuildMoveConflictMessage(List<MoveMismatch> mismatches)
    {
        // The caller only reaches this with no mismatches when stacks are affected, so the text
        // speaks about stacks.
        if (mismatches.Count == 0)
            return "These frames feed one or more stacks. Moving them out of their bucket detaches them.";
        var names = mismatches.Select(m => m.Kind switch
        {
            "photoType" => "frame type",
            "channel" => "channel",
            _ => "object",
        }).ToList();
        // Three kinds give "frame type, channel and object", two give "channel and object", and
        // one is used as is.
        var joined = names.Count == 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        return $"The destination bucket has a different {joined}. The frames keep their own data but are filed under the destination's identity.";
    }

    /// <summary>
    /// Counts only the photos for which RelocatePhotoFile returns true. Exceptions are logged per
    /// photo and the loop continues.
    /// </summary>
    private async Task<int> RelocateMovedFilesAsync(List<Guid> photoIds, CancellationToken ct)
    {
        var movedPhotos = await _db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.TelescopeController)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.SpaceObject)
            .Where(p => photoIds.Contains(p.Id))
            .ToListAsync(ct);

        var relocated = 0;
        foreach (var photo in movedPhotos)
        {
            try
            {
                if (_downloadService!.RelocatePhotoFile(photo))
                    relocated++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Move relocate failed for photo {Id}", photo.Id);
            }
        }
        // Persists whatever relocation changed on the tracked photos, even when some of them
        // failed.
        await _db.SaveChangesAsync(ct);
        return relocated;
    }

    private async Task<int> DropStaleStackLinksAsync(List<Guid> photoIds, Guid destinationBucketId, CancellationToken ct)
    {
        // Loads links from the moved photos to light entries in any bucket other than the
        // destination. With none found it returns 0 without saving; otherwise it removes them and
        // returns how many.
        var stale = await _db.StackLightEntryPhotos
            .Include(ep => ep.StackLightEntry)
            .Where(ep => photoIds.Contains(ep.PhotoId) && ep.StackLightEntry.LightBucketId != destinationBucketId)
            .ToListAsync(ct);
        if (stale.Count == 0)
            return 0;

        _db.StackLightEntryPhotos.RemoveRange(stale);
        await _db.SaveChangesAsync(ct);
        return stale.Count;
    }
}
