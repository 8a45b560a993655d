using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Manages photo bucket metadata (type, filter, exposure) and thumbnail serving.
/// </summary>
public partial class PhotosController : ControllerBase
{
    /// <summary>
    /// Re-parent every photo in <paramref name="bucket"/> onto the matching
    /// destination bucket on the target channel. If no bucket with the same
    /// (session, photoType, channel, exposure, temperature, gain) tuple exists
    /// on that channel, the bucket itself is moved to the target channel.
    /// After a merge the source bucket is removed so the short-lived sequence
    /// bucket on the old channel doesn't linger on that channel's stats page
    /// once its files have been relocated to the new channel dir.
    /// </summary>
    private async Task MoveBucketToChannelAsync(PhotoBucket bucket, Guid targetChannelId)
    {
        // Already on the target channel: nothing to merge or relocate, but changes the caller has
        // staged on the tracked bucket still need to be saved.
        if (bucket.ChannelId == targetChannelId)
        {
            await _db.SaveChangesAsync();
            return;
        }

        var target = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b => b.Id != bucket.Id
                && b.SessionId == bucket.SessionId
                && b.PhotoType == bucket.PhotoType
                && b.ChannelId == targetChannelId
                && b.ExposureSeconds == bucket.ExposureSeconds
                && b.Temperature == bucket.Temperature
                && b.Gain == bucket.Gain);

        if (target is not null)
        {
            foreach (var photo in bucket.Photos)
            {
                photo.PhotoBucketId = target.Id;
                photo.PhotoBucket = target;
            }
            // The merged time range widens to cover both buckets: the earliest start and the
            // latest end win, and a null on either side never overwrites a known value.
            if (bucket.StartedAt is not null && (target.StartedAt is null || bucket.StartedAt < target.StartedAt))
                target.StartedAt = bucket.StartedAt;
            if (bucket.EndedAt is not null && (target.EndedAt is null || bucket.EndedAt > target.EndedAt))
                target.EndedAt = bucket.EndedAt;
            // Default dark/flat links on the destination win; the source's values only fill gaps.
            target.DefaultDarkBucketId ??= bucket.DefaultDarkBucketId;
            target.DefaultFlatBucketId ??= bucket.DefaultFlatBucketId;

            // References to the source bucket have to move to the destination before the source is
            // marked for removal. Otherwise they would still point at a deleted row.
            await RepointBucketReferencesAsync(bucket.Id, target.Id);
            _db.PhotoBuckets.Remove(bucket);
        }
        else
        {
            bucket.ChannelId = targetChannelId;
        }

        // In the merge case bucket.Photos still holds the photos, now parented to the destination,
        // so they relocate to its directory. Relocation failures are only logged, so the database
        // change is still saved even when a file stays where it was.
        foreach (var p in bucket.Photos)
        {
            try { _downloadService.RelocatePhotoFile(p); }
            catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", p.Id); }
        }
        // One save commits the re-parenting, the merged time range and the removal of the source
        // together.
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Move a single photo to a different bucket because its exposure changed.
    /// If no bucket with the target exposure exists for this (session,
    /// photoType, channel, temperature, gain) tuple, one is created.
    /// The old bucket is removed when its photo count hits zero.
    /// </summary>
    private async Task<IActionResult> SetPhotoExposureInternal(Guid id, double newExposure)
    {
        var photo = await _db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (photo is null) return NotFound();
        var bucket = photo.PhotoBucket;
        if (bucket is null) return NotFound();
        // Exposures within a millisecond count as unchanged, so a value that differs only by
        // floating-point noise (30.0004 against 30) touches nothing. The target lookup below still
        // uses exact equality.
        if (Math.Abs(bucket.ExposureSeconds - newExposure) < 0.001) return NoContent();

        var targetBucket = await _db.PhotoBuckets.FirstOrDefaultAsync(b =>
            b.SessionId == bucket.SessionId
            && b.PhotoType == bucket.PhotoType
            && b.ChannelId == bucket.ChannelId
            && b.ExposureSeconds == newExposure
            && b.Temperature == bucket.Temperature
            && b.Gain == bucket.Gain);

        if (targetBucket is null)
        {
            targetBucket = new PhotoBucket
            {
                SessionId = bucket.SessionId,
                PhotoType = bucket.PhotoType,
                ChannelId = bucket.ChannelId,
                Filter = bucket.Filter,
                IsFilterFromFits = bucket.IsFilterFromFits,
                ExposureSeconds = newExposure,
                Temperature = bucket.Temperature,
                Gain = bucket.Gain,
                StartedAt = photo.CapturedAt,
                EndedAt = photo.CapturedAt,
            };
            _db.PhotoBuckets.Add(targetBucket);
            // Saved right away so the new bucket gets a persisted Id before the photo is pointed
            // at it.
            await _db.SaveChangesAsync();
        }
        // Session is already included via the chain above; copy it so the
        // file-path resolver doesn't need to re-query it downstream.
        targetBucket.Session = bucket.Session;

        photo.PhotoBucketId = targetBucket.Id;
        photo.PhotoBucket = targetBucket;
        // The file is moved before the save. If the move throws, the new bucket assignment is
        // still saved and only a warning is logged.
        try { _downloadService.RelocatePhotoFile(photo); }
        catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id); }
        await _db.SaveChangesAsync();

        // Counted in the database after the save, so the number reflects the photo that just left.
        // Empty buckets are removed so that no zero-photo group remains listed.
        var remaining = await _db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
        if (remaining == 0)
        {
            await RepointBucketReferencesAsync(bucket.Id, targetBucket.Id);
            _db.PhotoBuckets.Remove(bucket);
            await _db.SaveChangesAsync();
        }

        return NoContent();
    }

    /// <summary>Move every photo in a bucket to the matching bucket at
    /// newExposure, or change the bucket's own exposure if no such bucket
    /// exists.</summary>
    private async Task<IActionResult> SetBucketExposureInternal(Guid bucketId, double newExposure)
    {
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b => b.Id == bucketId);
        if (bucket is null) return NotFound();
        if (Math.Abs(bucket.ExposureSeconds - newExposure) < 0.001) return NoContent();

        // Serialize against aggregation of this session so a stacking job
        // can't pick up the half-moved bucket.
        using var _ = await _sessionLocks.AcquireAsync(bucket.SessionId, HttpContext.RequestAborted);

        var targetBucket = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(b => b.Id != bucket.Id
                && b.SessionId == bucket.SessionId
                && b.PhotoType == bucket.PhotoType
                && b.ChannelId == bucket.ChannelId
                && b.ExposureSeconds == newExposure
                && b.Temperature == bucket.Temperature
                && b.Gain == bucket.Gain);

        if (targetBucket is not null)
        {
            foreach (var photo in bucket.Photos)
            {
                photo.PhotoBucketId = targetBucket.Id;
                photo.PhotoBucket = targetBucket;
            }
            if (bucket.StartedAt is not null && (targetBucket.StartedAt is null || bucket.StartedAt < targetBucket.StartedAt))
                targetBucket.StartedAt = bucket.StartedAt;
            if (bucket.EndedAt is not null && (targetBucket.EndedAt is null || bucket.EndedAt > targetBucket.EndedAt))
                targetBucket.EndedAt = bucket.EndedAt;
            targetBucket.DefaultDarkBucketId ??= bucket.DefaultDarkBucketId;
            targetBucket.DefaultFlatBucketId ??= bucket.DefaultFlatBucketId;

            await RepointBucketReferencesAsync(bucket.Id, targetBucket.Id);
            _db.PhotoBuckets.Remove(bucket);
        }
        else
        {
            // No bucket at the new exposure exists, so this bucket simply takes the new exposure
            // and keeps its id and references.
            bucket.ExposureSeconds = newExposure;
        }

        // Relocate files into the new exposure folder. If the target bucket
        // path equals the source this is a no-op; if we moved photos into an
        // existing target bucket, they relocate along with it.
        foreach (var p in bucket.Photos)
        {
            try { _downloadService.RelocatePhotoFile(p); }
            catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", p.Id); }
        }
        // Everything is saved before the broadcast, so clients that re-query on the change
        // notification see the new layout.
        await _db.SaveChangesAsync();
        await BroadcastBucketsChangedAsync();
        return NoContent();
    }

    /// <summary>
    /// List photo buckets, optionally filtered by type, filter, or channel.
    /// Includes session/target info for display. Channel filter is authoritative
    /// (it's the type-ahead sibling match key); filter filter is the legacy
    /// path used by the manual-bucket picker.
    /// </summary>
    [HttpGet("photo-buckets")]
    public async Task<IActionResult> ListBuckets(
        [FromQuery] string? photoType,
        [FromQuery] string? filter,
        [FromQuery] Guid? channelId)
    {
        var query = _db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .AsQueryable();

        // An unparseable photoType is ignored rather than rejected, which means it returns buckets
        // of every type.
        if (!string.IsNullOrEmpty(photoType) && Enum.TryParse<PhotoType>(photoType, out var pt))
            query = query.Where(b => b.PhotoType == pt);
        // When a channel id is given, the filter string is not applied at all.
        if (channelId is Guid cid)
            query = query.Where(b => b.ChannelId == cid);
        else if (!string.IsNullOrEmpty(filter))
            query = query.Where(b => b.Filter == filter);

        var buckets = await query
            .OrderByDescending(b => b.Session.StartedAt)
            .ToListAsync();

        // Channel info is loaded once for the whole listing and then looked up per bucket, instead
        // of being queried once for each row.
        var channels = await _db.LoadChannelInfoMapAsync();
        return Ok(buckets.Select(b => new BucketPickerItem(
            b.Id,
            b.PhotoType.ToString(),
            b.Filter,
            b.ExposureSeconds,
            b.Temperature,
            b.Gain,
            b.Photos.Count,
            b.Photos.Count(p => p.IsApproved),
            b.Session.SpaceObject?.Name,
            b.Session.StartedAt.ToString("yyyy-MM-dd"),
            b.Session.Telescope?.Name ?? "Unknown telescope",
            b.StartedAt ?? b.Session.StartedAt,
            b.EndedAt,
            b.Session.TelescopeId,
            b.ChannelId,
            channels.ChannelFor(b)
        )));
    }

    /// <summary>Master thumbnail JPEG for a bucket — a hand-held proxy for the
    /// underlying pixel grids. Regenerated lazily if missing.</summary>
    [HttpGet("photo-buckets/{bucketId:guid}/master/thumbnail")]
    public async Task<IActionResult> GetMasterThumbnail(Guid bucketId)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket is null || string.IsNullOrEmpty(bucket.MasterPath)) return NotFound();
        var fitsPath = _pathResolver.ToAbsolute(bucket.MasterPath);
        if (fitsPath is null || !System.IO.File.Exists(fitsPath)) return NotFound();

        // The version number in the thumbnail file name means that raising it gives new cache
        // files; thumbnails written under the old name are never read again.
        var pngPath = $"{fitsPath}.thumb_v{7}.jpg";
        // Thumbnails are generated lazily on first request. Two concurrent first requests can both
        // generate the file.
        if (!System.IO.File.Exists(pngPath))
        {
            var fits = FitsReader.Read(fitsPath);
            ThumbnailGenerator.Generate(fits, pngPath);
        }
        return PhysicalFile(pngPath, "image/jpeg");
    }

    /// <summary>Stream the master FITS for a bucket — the integrated
    /// file downloaded by clients wanting the real detail. Preserves the
    /// original filter in the download name.</summary>
    [HttpGet("photo-buckets/{bucketId:guid}/master/fits")]
    public async Task<IActionResult> GetMasterFits(Guid bucketId)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket is null || string.IsNullOrEmpty(bucket.MasterPath)) return NotFound();
        var fitsAbsolute = _pathResolver.ToAbsolute(bucket.MasterPath);
        if (fitsAbsolute is null || !System.IO.File.Exists(fitsAbsolute)) return NotFound();

        // Range processing lets clients resume or split large FITS downloads.
        return PhysicalFile(fitsAbsolute, "application/fits",
            $"master_{bucket.PhotoType}_{bucket.Filter}.fit",
            enableRangeProcessing: true);
    }

}
