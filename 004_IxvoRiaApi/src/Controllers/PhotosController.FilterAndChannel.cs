using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Controllers
{
    public partial class PhotosController
    {
        // Sets a new filter on every frame of a bucket and moves the bucket to the
        // channel that filter resolves to. If another bucket of the same session
        // already sits at that channel with matching capture settings, the frames
        // are merged into it and this bucket is removed. Files are relocated on disk.
        private async Task<IActionResult> SetBucketFilterInternal(Guid bucketId, string newFilter)
        {
            var bucket = await _db.PhotoBuckets
                .Include(b => b.Photos)
                .Include(b => b.Session!).ThenInclude(s => s!.Telescope)
                .Include(b => b.Session!).ThenInclude(s => s!.SpaceObject)
                .FirstOrDefaultAsync(b => b.Id == bucketId);

            if (bucket == null) return NotFound();

            // Hold the per-session lock across the entire mutate + save sequence so
            // the directory monitor can't interleave its unique-index lookups between
            // our property updates and the SaveChanges, or between the channel-merge
            // delete and its save.
            using var _ = await _sessionLocks.AcquireAsync(bucket.SessionId, HttpContext.RequestAborted);

            // Apply new filter to all frames.
            foreach (var photo in bucket.Photos)
            {
                photo.RawFilter = newFilter;
            }

            // Resolve the channel that the new filter would land in.
            var targetChannelId = await _channelCatalog.ResolveOrCreateChannelIdAsync(
                bucket.Session!.TelescopeId, newFilter, bucket.PhotoType, HttpContext.RequestAborted);

            // When the channel stays the same, only the frames' raw filters change. No bucket
            // moves and no files move.
            if (targetChannelId == bucket.ChannelId)
            {
                await _db.SaveChangesAsync();
                await BroadcastBucketsChangedAsync();
                return NoContent();
            }

            // Channel changes. If a sibling bucket already exists at the target
            // channel (e.g. the user just defined a Ha alias), we merge into it
            // instead of renaming — otherwise the unique index would collide.
            var sibling = await _db.PhotoBuckets
                .Include(b => b.Session!).ThenInclude(s => s!.Telescope)
                .Include(b => b.Session!).ThenInclude(s => s!.SpaceObject)
                .FirstOrDefaultAsync(b =>
                    b.Id != bucket.Id &&
                    b.SessionId == bucket.SessionId &&
                    b.PhotoType == bucket.PhotoType &&
                    b.ChannelId == targetChannelId &&
                    b.ExposureSeconds == bucket.ExposureSeconds &&
                    b.Temperature == bucket.Temperature &&
                    b.Gain == bucket.Gain);

            // Merging is required because renaming this bucket to the target channel would
            // duplicate the sibling's session/type/channel/exposure/temperature/gain key.
            if (sibling != null)
            {
                // Move frames into the sibling, delete the current bucket.
                foreach (var photo in bucket.Photos)
                {
                    photo.PhotoBucketId = sibling.Id;
                    // The navigation is set as well as the foreign key because RelocatePhotoFile
                    // below reads photo.PhotoBucket. The new path must come from the sibling's
                    // session and channel, not from the bucket that is about to be deleted.
                    photo.PhotoBucket = sibling;
                }

                // Widen the sibling's time span to cover both buckets. For example, a sibling
                // covering 22:10–23:00 merged with a bucket covering 21:40–22:30 ends up covering
                // 21:40–23:00. A null bound on either side is treated as "no value", never as an
                // extreme.
                if (bucket.StartedAt.HasValue && (sibling.StartedAt == null || bucket.StartedAt < sibling.StartedAt))
                    sibling.StartedAt = bucket.StartedAt;
                if (bucket.EndedAt.HasValue && (sibling.EndedAt == null || bucket.EndedAt > sibling.EndedAt))
                    sibling.EndedAt = bucket.EndedAt;
                // Don't clobber an existing calibration pointer on the sibling.
                sibling.DefaultDarkBucketId ??= bucket.DefaultDarkBucketId;
                sibling.DefaultFlatBucketId ??= bucket.DefaultFlatBucketId;

                // Re-point any references to `bucket` at the merged sibling.
                await RepointBucketReferencesAsync(bucket.Id, sibling.Id);

                // This removal comes only after every frame and reference has been moved to the
                // sibling, so that saving does not delete rows that still point at this bucket.
                _db.PhotoBuckets.Remove(bucket);
            }
            else
            {
                // A manually set filter is no longer the one read from the file header, so the
                // FITS flag is cleared.
                bucket.ChannelId = targetChannelId;
                bucket.Filter = newFilter;
                bucket.IsFilterFromFits = false;
            }

            // Move files on disk for all affected frames.
            foreach (var photo in bucket.Photos)
            {
                // A file that fails to move is only logged. The database change is still saved, so
                // the stored bucket can differ from the file's location on disk.
                try { _downloadService.RelocatePhotoFile(photo); }
                catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id); }
            }

            await _db.SaveChangesAsync();
            await BroadcastBucketsChangedAsync();
            return NoContent();
        }

        // "auto" -> null (revert to auto); otherwise validate the id.
        private async Task<(Guid? Id, IActionResult? Error)> ParseChannelOverrideAsync(string? channel)
        {
            // "auto" is matched case-insensitively, so "AUTO" also means revert to auto and
            // returns no id.
            if (string.Equals(channel, "auto", StringComparison.OrdinalIgnoreCase))
                return ((Guid?)null, null);
            // A null or non-Guid value fails here and is answered with 400, not 404.
            if (!Guid.TryParse(channel, out var cid))
                return (null, BadRequest(new { error = "Invalid channel '" + channel + "'." }));

            // Only channels marked valid can be pinned. A Guid that exists but is not selectable
            // is rejected the same way as an unknown one.
            var ok = await _db.Channels.AnyAsync(c => c.Id == cid && c.IsValid);
            if (!ok)
                return (null, BadRequest(new { error = "Unknown or non-selectable channel." }));

            return (cid, null);
        }

        // Manual single-frame: pin the photo's channel, then split it out of its
        // bucket only if the resolved channel differs. The frame lands in a
        // bucket whose channel is the resolved one — no filter rewrite.
        private async Task<IActionResult> SetPhotoChannelInternal(Guid id, Guid? manualChannelId)
        {
            var photo = await _db.Photos
                .Include(p => p.PhotoBucket!)
                .ThenInclude(b => b!.Session!)
                .ThenInclude(s => s!.Telescope)
                .Include(p => p.PhotoBucket!)
                .ThenInclude(b => b!.Session!)
                .ThenInclude(s => s!.SpaceObject)
                .FirstOrDefaultAsync(p => p.Id == id);

            if (photo == null) return NotFound();
            var bucket = photo.PhotoBucket;
            if (bucket == null) return NotFound();
            // Dark and bias buckets carry no channel, so pinning one is rejected before anything
            // changes.
            if (bucket.PhotoType == PhotoType.Dark || bucket.PhotoType == PhotoType.Bias)
                return BadRequest(new { error = "Dark/Bias frames have no channel." });

            photo.ManualChannelId = manualChannelId;

            // A manual channel always wins. Null means resolving from the frame's own raw filter
            // again.
            var targetChannelId = manualChannelId
                ?? await _channelCatalog.ResolveOrCreateChannelIdAsync(
                    bucket.Session!.TelescopeId, photo.RawFilter, bucket.PhotoType, HttpContext.RequestAborted);

            if (targetChannelId == bucket.ChannelId)
            {
                await _db.SaveChangesAsync();
                await BroadcastBucketsChangedAsync();
                return NoContent();
            }

            var targetBucket = await _db.PhotoBuckets
                .FirstOrDefaultAsync(b => b.SessionId == bucket.SessionId &&
                                          b.PhotoType == bucket.PhotoType &&
                                          b.ChannelId == targetChannelId &&
                                          b.ExposureSeconds == bucket.ExposureSeconds &&
                                          b.Temperature == bucket.Temperature &&
                                          b.Gain == bucket.Gain);

            if (targetBucket == null)
            {
                targetBucket = new PhotoBucket
                {
                    SessionId = bucket.SessionId,
                    PhotoType = bucket.PhotoType,
                    ChannelId = targetChannelId,
                    Filter = photo.RawFilter ?? bucket.Filter,
                    ExposureSeconds = bucket.ExposureSeconds,
                    Temperature = bucket.Temperature,
                    Gain = bucket.Gain,
                    StartedAt = photo.CapturedAt,
                    EndedAt = photo.CapturedAt
                };
                _db.PhotoBuckets.Add(targetBucket);
                // The new bucket is saved before the photo is pointed at it, so it exists as its
                // own row before the move is saved.
                await _db.SaveChangesAsync();
            }
            // targetBucket may have been loaded without its Session. Attaching the already-loaded
            // session lets the path built during relocation resolve the telescope and space
            // object.
            targetBucket.Session = bucket.Session;

            photo.PhotoBucketId = targetBucket.Id;
            photo.PhotoBucket = targetBucket;

            try { _downloadService.RelocatePhotoFile(photo); }
            catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id); }

            // Save the bucket move BEFORE removing the vacated source bucket.
            await _db.SaveChangesAsync();

            // Safe cleanup now — only after the move is persisted, so a failed save
            // can never strand a photo in a deleted bucket.
            var remaining = await _db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
            // The source bucket is removed only when nothing is left in it. Zero means this photo
            // was its last frame.
            if (remaining == 0)
            {
                await RepointBucketReferencesAsync(bucket.Id, targetBucket.Id);
                _db.PhotoBuckets.Remove(bucket);
                await _db.SaveChangesAsync();
            }

            await BroadcastBucketsChangedAsync();
            return NoContent();
        }

        // Pin whole bucket to a channel (or revert to auto), moving every frame.
        private async Task<IActionResult> SetBucketChannelInternal(Guid bucketId, Guid? manualChannelId)
        {
            var bucket = await _db.PhotoBuckets
                .Include(b => b.Photos)
                .Include(b => b.Session!).ThenInclude(s => s!.Telescope)
                .Include(b => b.Session!).ThenInclude(s => s!.SpaceObject)
                .FirstOrDefaultAsync(b => b.Id == bucketId);

            if (bucket == null) return NotFound();
            if (bucket.PhotoType == PhotoType.Dark || bucket.PhotoType == PhotoType.Bias)
                return BadRequest(new { error = "Dark/Bias frames have no channel." });

            using var _ = await _sessionLocks.AcquireAsync(bucket.SessionId, HttpContext.RequestAborted);

            foreach (var photo in bucket.Photos)
                photo.ManualChannelId = manualChannelId;

            // A manual pin leaves the raw filters untouched. MoveBucketToChannelAsync moves the
            // whole bucket to the chosen channel.
            if (manualChannelId.HasValue)
            {
                // Hard pin: every frame to the chosen channel. No filter rewrite.
                await MoveBucketToChannelAsync(bucket, manualChannelId.Value);
            }
            else
            {
                // Revert to auto: resolve each frame independently from its own filter;
                // a frame whose channel differs from its bucket's is split out.
                foreach (var photo in bucket.Photos.ToList())
                {
                    // Each frame is resolved on its own. Frames whose filter still maps to the
                    // bucket's channel stay where they are.
                    var tcid = await _channelCatalog.ResolveOrCreateChannelIdAsync(
                        bucket.Session!.TelescopeId, photo.RawFilter, bucket.PhotoType, HttpContext.RequestAborted);
                    if (tcid == bucket.ChannelId) continue;

                    var target = await _db.PhotoBuckets
                        .FirstOrDefaultAsync(b => b.SessionId == bucket.SessionId &&
                                                  b.PhotoType == bucket.PhotoType &&
                                                  b.ChannelId == tcid &&
                                                  b.ExposureSeconds == bucket.ExposureSeconds &&
                                                  b.Temperature == bucket.Temperature &&
                                                  b.Gain == bucket.Gain);
                    // A target created earlier in this loop is found by this query on a later
                    // pass, because it was saved right after being added.
                    if (target == null)
                    {
                        target = new PhotoBucket
                        {
                            SessionId = bucket.SessionId,
                            PhotoType = bucket.PhotoType,
                            ChannelId = tcid,
                            Filter = photo.RawFilter ?? bucket.Filter,
                            ExposureSeconds = bucket.ExposureSeconds,
                            Temperature = bucket.Temperature,
                            Gain = bucket.Gain,
                            StartedAt = photo.CapturedAt,
                            EndedAt = photo.CapturedAt
                        };
                        _db.PhotoBuckets.Add(target);
                        // The save happens inside the loop so that a second frame resolving to the
                        // same channel reuses this bucket instead of creating a duplicate.
                        await _db.SaveChangesAsync();
                    }
                    target.Session = bucket.Session;
                    photo.PhotoBucketId = target.Id;
                    photo.PhotoBucket = target;
                }

                // The frame moves are saved before any file is touched.
                await _db.SaveChangesAsync();

                // Relocate every frame of the session.
                var moved = await _db.Photos
                    .Include(p => p.PhotoBucket!).ThenInclude(b => b!.Session!).ThenInclude(s => s!.Telescope)
                    .Include(p => p.PhotoBucket!).ThenInclude(b => b!.Session!).ThenInclude(s => s!.SpaceObject)
                    .Where(p => p.PhotoBucket!.SessionId == bucket.SessionId)
                    .ToListAsync();
                foreach (var photo in moved)
                {
                    try { _downloadService.RelocatePhotoFile(photo); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id); }
                }
                await _db.SaveChangesAsync();

                // The count is taken only after the moves are saved, so a failed save cannot leave
                // frames in a deleted bucket.
                var remaining = await _db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
                if (remaining == 0)
                {
                    _db.PhotoBuckets.Remove(bucket);
                    await _db.SaveChangesAsync();
                }
            }

            await BroadcastBucketsChangedAsync();
            return NoContent();
        }
    }
}
