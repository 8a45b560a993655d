/*
 * Checks each photo in an indexing batch against the bucket it sits in and moves it to the bucket
 * that matches its temperature, gain, filter channel and exposure. In a first pass, blank bucket
 * temperature and gain values are filled in place, and photos that no longer fit are marked with
 * per-photo channel and exposure overrides. A second pass picks a temperature band from existing
 * sibling buckets, groups the marked photos by target key, and then reuses or creates a bucket per
 * group and repoints each photo. Stale stack-entry rows are then removed and emptied old buckets
 * with no references are deleted. Nothing is saved here; every edit stays pending in the passed
 * context for the caller, and foldersChangedBucketIds collects every bucket id touched along the
 * way.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

public partial class MetadataIndexingService : BackgroundService
{
    /// <summary>Reassign photos to the bucket matching their parsed metadata (temperature, gain,
    /// filter channel and exposure). Empty bucket temperature/gain values are filled in place;
    /// photos that don't fit their current bucket are moved to a matching sibling bucket (created
    /// if needed). Stack entries that still point at the old bucket are removed and buckets left
    /// empty and unreferenced are deleted. Returns true when anything changed.</summary>
    private async Task<bool> ReassignBucketsAsync(
        AppDbContext db,
        List<Photo> photos,
        Dictionary<Guid, string> fitsFilters,
        Dictionary<Guid, double> fitsExposures,
        HashSet<Guid> foldersChangedBucketIds,
        CancellationToken ct)
    {
        // Tolerance in degrees Celsius that is handed to TemperatureBucketing when fitting a photo
        // to a bucket or choosing a band.
        var tempTolerance = stackerOptions.Value.TemperatureToleranceCelsius;

        // Temperatures parsed in this batch win over the stored values (they may not be saved yet).
        var batchTemps = photos
            .Where(p => p.Temperature.HasValue)
            .ToDictionary(p => p.Id, p => p.Temperature!.Value);
        // Distinct ids of the buckets the batch photos currently sit in; member temperatures are
        // loaded only for these buckets.
        var memberTempIds = photos
            .Where(p => p.PhotoBucketId.HasValue)
            .Select(p => p.PhotoBucketId!.Value).Distinct().ToList();
        // Maps bucket id to photo id to temperature, describing each bucket's current membership
        // for the fit test below.
        var memberTemps = new Dictionary<Guid, Dictionary<Guid, int>>();
        if (memberTempIds.Count > 0)
        {
            // Loads every stored member of those buckets that has a temperature, not only the
            // batch photos, so a photo is judged against the whole bucket.
            var memberTempRows = await db.Photos
                .Where(p => p.PhotoBucketId.HasValue &&
                            memberTempIds.Contains(p.PhotoBucketId.Value) &&
                            p.Temperature != null)
                .Select(p => new
                {
                    p.Id, BucketId = p.PhotoBucketId!.Value, Temp = p.Temperature!.Value
                })
                .ToListAsync(ct);
            foreach (var row in memberTempRows)
            {
                if (!memberTemps.TryGetValue(row.BucketId, out var mt))
                    memberTemps[row.BucketId] = mt = [];
                // If a batch photo appears in the loaded rows, its freshly parsed temperature
                // replaces the stored one.
                mt[row.Id] = batchTemps.TryGetValue(row.Id, out var batchTemp) ? batchTemp : row.Temp;
            }
            // Adds batch photos whose temperature is known in memory but not yet stored, so they
            // still count as bucket members even though the query above could not see them.
            foreach (var photo in photos)
            {
                if (photo.PhotoBucketId != null && photo.Temperature != null)
                {
                    if (!memberTemps.TryGetValue(photo.PhotoBucketId.Value, out var mt))
                        memberTemps[photo.PhotoBucketId.Value] = mt = new Dictionary<Guid, int>();
                    mt[photo.Id] = photo.Temperature.Value;
                }
            }
        }

        // Temperatures of the other members of a bucket, leaving out the photo being checked.
        IEnumerable<int> OtherMemberTemps(Guid bucketId, Guid photoId) =>
            memberTemps.TryGetValue(bucketId, out var temps)
                ? temps.Where(kv => kv.Key != photoId).Select(kv => kv.Value)
                : [];

        // Per-photo overrides gathered in the first pass and read back when the target bucket key
        // is built; a photo without an entry keeps its bucket's current value for that field.
        var toMove = new List<Photo>();
        var tempTargetOverrides = new Dictionary<Guid, int>();
        var filterUpdates = new Dictionary<Guid, string>();
        var channelOverrides = new Dictionary<Guid, Guid?>();
        var exposureOverrides = new Dictionary<Guid, double>();
        var tempFilled = 0;
        var gainFilled = 0;
        var filterFilled = 0;

        foreach (var photo in photos)
        {
            // Photos without a loaded bucket, in an externally managed bucket, or flagged to
            // suppress indexer overrides are left where they are.
            if (photo.PhotoBucketId == null || photo.PhotoBucket == null || photo.PhotoBucket.IsExternallyManaged || photo.SuppressIndexerOverrides)
                continue;

            var needsMove = false;

            // Re-bucket by temperature; flats and bias frames are not temperature-sorted
            if (photo.Temperature != null && photo.PhotoBucket.PhotoType != PhotoType.Flat &&
                photo.PhotoBucket.PhotoType != PhotoType.Bias)
            {
                // The bucket has no temperature yet; unless AdoptSoleBucketTempAsync reports true,
                // which marks the photo for a move, the photo's value is written onto the bucket
                // itself.
                if (photo.PhotoBucket.Temperature == null)
                {
                    if (await AdoptSoleBucketTempAsync(db, photo.PhotoBucket, photo.PhotoBucket.ChannelId, photo.Temperature.Value, photo.PhotoBucket.Gain, ct))
                    {
                        needsMove = true;
                    }
                    else
                    {
                        // Once filled, later batch photos in the same bucket take the else-if
                        // branch and are tested against the members' temperatures.
                        photo.PhotoBucket.Temperature = photo.Temperature.Value;
                        foldersChangedBucketIds.Add(photo.PhotoBucket.Id);
                        tempFilled++;
                    }
                }
                else if (!TemperatureBucketing.Fits(OtherMemberTemps(photo.PhotoBucket.Id, photo.Id), photo.Temperature.Value, tempTolerance))
                {
                    needsMove = true;
                }
            }

            // Fill gain in place if photo has one and the bucket doesn't yet.
            // Once a gain is set, moves only happen when the photo's value
            // differs from the bucket's fixed gain.
            if (photo.Gain != null)
            {
                // Same pattern as the temperature fill, with the bucket's current temperature and
                // the photo's gain passed instead.
                if (photo.PhotoBucket.Gain == null)
                {
                    if (await AdoptSoleBucketTempAsync(db, photo.PhotoBucket, photo.PhotoBucket.ChannelId, photo.PhotoBucket.Temperature, photo.Gain.Value, ct))
                    {
                        needsMove = true;
                    }
                    else
                    {
                        photo.PhotoBucket.Gain = photo.Gain.Value;
                        foldersChangedBucketIds.Add(photo.PhotoBucket.Id);
                        gainFilled++;
                    }
                }
                else if (photo.PhotoBucket.Gain.Value != photo.Gain.Value)
                {
                    needsMove = true;
                }
            }

            // Filter and channel resolution applies only to light and flat buckets; dark and bias
            // buckets keep their channel.
            if (photo.PhotoBucket.PhotoType == PhotoType.Light || photo.PhotoBucket.PhotoType == PhotoType.Flat)
            {
                // Fill in a more accurate filter name from FITS when current value is a raw letter
                string? resolvedFilter = null;
                // A filter read from the FITS header is always taken over anything parsed from the
                // file name.
                if (fitsFilters.TryGetValue(photo.Id, out var fitsF))
                {
                    resolvedFilter = fitsF;
                }
                else
                {
                    var candidate = photo.RawFilter ?? photo.PhotoBucket.Filter;
                    var isBlank = string.IsNullOrEmpty(candidate) || string.Equals(candidate, "None", StringComparison.OrdinalIgnoreCase);
                    // The file name is parsed again only when the current name is not blank or
                    // "None", the bucket's filter did not come from FITS, and FilterScore rates it
                    // below 100.
                    if (!isBlank && !photo.PhotoBucket.IsFilterFromFits && FilenameParserService.FilterScore(candidate) < 100)
                        resolvedFilter = filenameParser.ParseFilterAndExposure(photo.FileName).Filter;
                }
                // A resolved name that only differs in letter case from the current RawFilter is
                // not counted as a change.
                if (resolvedFilter is not null &&
                    !string.Equals(resolvedFilter, photo.RawFilter,
                        StringComparison.OrdinalIgnoreCase))
                {
                    photo.RawFilter = resolvedFilter;
                    filterUpdates[photo.Id] = resolvedFilter;
                    filterFilled++;
                }

                // Determine the channel this photo SHOULD be in.
                Guid? resolvedChannelId = null;
                // A manual channel bypasses resolution entirely and is passed to
                // ResolveTargetChannelId below.
                if (photo.ManualChannelId == null)
                {
                    // OSC buckets use only an explicit mapping for the telescope and filter, while
                    // mono buckets may get a new channel created for the filter and photo type.
                    resolvedChannelId = photo.PhotoBucket.IsOsc
                        ? await channelResolver.ResolveExplicitMappingAsync(
                            photo.PhotoBucket.Session.TelescopeId, photo.RawFilter, ct)
                        : await channelResolver.ResolveOrCreateChannelIdAsync(
                            photo.PhotoBucket.Session.TelescopeId,
                            photo.RawFilter, photo.PhotoBucket.PhotoType, ct);
                }
                // Combines the manual choice, the OSC flag, the resolver's OSC channel id and the
                // resolved id into the single channel the photo should end up in.
                var targetChannelId = ResolveTargetChannelId(
                    photo.ManualChannelId, photo.PhotoBucket.IsOsc, channelResolver.OscChannelId, resolvedChannelId);

                // Only move when the target differs from the current bucket.
                if (targetChannelId != photo.PhotoBucket.ChannelId)
                {
                    needsMove = true;
                    // The target channel, which may be null, is stored so the grouping key and the
                    // sibling search use it instead of the bucket's channel.
                    channelOverrides[photo.Id] = targetChannelId;
                }
            }

            // Exposure override: detect exposure mismatches between photo and bucket.
            if (!photo.SuppressIndexerOverrides && photo.PhotoBucket.PhotoType != PhotoType.Flat)
            {
                // A FITS exposure is preferred; otherwise the exposure is parsed from the file
                // name.
                var exposureSec = fitsExposures.TryGetValue(photo.Id, out var fitsExposure)
                    ? fitsExposure
                    : filenameParser.ParseFilterAndExposure(photo.FileName).ExposureSeconds;
                // A parsed exposure of zero or less is ignored, and differences up to 0.001 s
                // count as equal: 300.0005 s in a 300 s bucket stays, while 180 s in a 300 s
                // bucket is moved.
                if (exposureSec > 0 && Math.Abs(exposureSec - photo.PhotoBucket.ExposureSeconds) > 0.001)
                {
                    needsMove = true;
                    exposureOverrides[photo.Id] = exposureSec;
                }
            }

            if (needsMove)
            {
                toMove.Add(photo);
            }
        }

        // Filled values count as changes even when no photo has to move.
        var changed = tempFilled > 0 || gainFilled > 0 || filterFilled > 0 || toMove.Count > 0;
        if (changed)
            logger.LogInformation("ReassignBucketsAsync: photos={Photos} tempFilled={TempFilled} gainFilled={GainFilled} filterFilled={FilterFilled} toMove={ToMove}",
                photos.Count, tempFilled, gainFilled, filterFilled, toMove.Count);

        // Without moves, the in-place fills are the only edits, so the sibling, stack and deletion
        // work is skipped.
        if (toMove.Count == 0)
            return changed;

        // Pick the temperature band of an existing sibling bucket the photo fits into.
        foreach (var photo in toMove)
        {
            var bucket = photo.PhotoBucket;
            if (bucket.PhotoType == PhotoType.Bias || bucket.PhotoType == PhotoType.Flat || photo.Temperature == null)
                continue;

            var targetChannelId = channelOverrides.TryGetValue(photo.Id, out var channel) ? channel : bucket.ChannelId;
            var targetExposure = exposureOverrides.TryGetValue(photo.Id, out var exposure) ? exposure : bucket.ExposureSeconds;
            // The photo's gain wins over the bucket's, matching the gain used in the grouping key.
            var targetGain = photo.Gain ?? bucket.Gain;

            // Siblings must share the session, type, target channel, exposure and gain, and
            // already have a temperature; their photos are included for SelectBand.
            var siblings = await db.PhotoBuckets
                .Where(b => b.Id != bucket.Id
                         && b.SessionId == bucket.SessionId
                         && b.PhotoType == bucket.PhotoType
                         && b.ChannelId == targetChannelId
                         && b.ExposureSeconds == targetExposure
                         && b.Gain == targetGain
                         && b.Temperature != null)
                .Include(b => b.Photos)
                .ToListAsync(ct);

            var band = TemperatureBucketing.SelectBand(siblings, photo.Temperature.Value, tempTolerance);
            // When SelectBand returns a bucket with a temperature, that value becomes the photo's
            // target: a photo at -9 joins a -10 sibling instead of creating a new -9 bucket.
            if (band?.Temperature is int bandTemp)
                tempTargetOverrides[photo.Id] = bandTemp;
        }

        // Photos with an identical target key land in one group and therefore in one bucket.
        // Temperature comes from the band override, else flat and bias keep their bucket's value,
        // else the photo's own temperature, falling back to the bucket's.
        var groups = toMove
            .GroupBy(p => new BucketKey(
                p.PhotoBucket.SessionId,
                p.PhotoBucket.PhotoType,
                channelOverrides.TryGetValue(p.Id, out var c) ? c : p.PhotoBucket.ChannelId,
                exposureOverrides.TryGetValue(p.Id, out var e) ? e : p.PhotoBucket.ExposureSeconds,
                tempTargetOverrides.TryGetValue(p.Id, out var temp)
                    ? temp
                    : p.PhotoBucket.PhotoType is PhotoType.Flat or PhotoType.Bias
                        ? p.PhotoBucket.Temperature
                        : p.Temperature ?? p.PhotoBucket.Temperature,
                p.Gain ?? p.PhotoBucket.Gain));

        // Records the buckets created during this call, keyed by their target key.
        var createdBuckets = new Dictionary<BucketKey, PhotoBucket>();
        foreach (var group in groups)
        {
            var key = group.Key;

            if (!createdBuckets.TryGetValue(key, out var existing))
            {
                // Looks up a stored bucket that matches all six key fields exactly, including null
                // channel, temperature or gain.
                existing = await db.PhotoBuckets
                    .FirstOrDefaultAsync(b => b.SessionId == key.SessionId
                                           && b.PhotoType == key.PhotoType
                                           && b.ChannelId == key.ChannelId
                                           && b.ExposureSeconds == key.ExposureSeconds
                                           && b.Temperature == key.Temperature
                                           && b.Gain == key.Gain, ct);
            }

            if (existing == null)
            {
                var dates = group.Where(p => p.CapturedAt.HasValue).Select(p => p.CapturedAt!.Value).ToList();
                // The new bucket is marked as having its filter from FITS only if it has a channel
                // and every photo in the group had a FITS filter.
                var isFilterFromFits = key.ChannelId.HasValue && group.All(p => fitsFilters.ContainsKey(p.Id));
                // Filter falls back to "None" when no photo has one, and IsOsc is set only when
                // every photo came from an OSC bucket.
                existing = new PhotoBucket
                {
                    SessionId = key.SessionId,
                    PhotoType = key.PhotoType,
                    ChannelId = key.ChannelId,
                    // Inherit the filter name from the first photo with one
                    Filter = group.Select(p => p.RawFilter).FirstOrDefault(f => !string.IsNullOrEmpty(f)) ?? "None",
                    IsOsc = group.All(p => p.PhotoBucket.IsOsc),
                    IsFilterFromFits = isFilterFromFits,
                    ExposureSeconds = key.ExposureSeconds,
                    Temperature = key.Temperature,
                    Gain = key.Gain,
                    StartedAt = dates.Count > 0 ? dates.Min() : null,
                    EndedAt = dates.Count > 0 ? dates.Max() : null,
                };
                db.PhotoBuckets.Add(existing);
                createdBuckets[key] = existing;
                logger.LogInformation("Created bucket {PhotoType}/channel={Channel}/{Exp}s/temp={Temp}/gain={Gain} for reassignment",
                    key.PhotoType, key.ChannelId, key.ExposureSeconds, key.Temperature, key.Gain);
            }
            else
            {
                // An existing target bucket has its start and end widened to cover the capture
                // times of the arriving photos.
                foreach (var p in group.Where(p => p.CapturedAt.HasValue))
                {
                    if (existing.StartedAt == null || p.CapturedAt < existing.StartedAt)
                        existing.StartedAt = p.CapturedAt;
                    if (existing.EndedAt == null || p.CapturedAt > existing.EndedAt)
                        existing.EndedAt = p.CapturedAt;
                }
            }

            foreach (var p in group)
            {
                logger.LogDebug("Reassigning photo {Id} from bucket temp={OldTemp}/gain={OldGain} to temp={NewTemp}/gain={NewGain}",
                    p.Id, p.PhotoBucket.Temperature, p.PhotoBucket.Gain, key.Temperature, key.Gain);
                // Default flat and dark links are copied from the photo's old bucket only where
                // the target has none, so the first photo in the group with a link sets it.
                existing.DefaultFlatBucketId ??= p.PhotoBucket.DefaultFlatBucketId;
                existing.DefaultDarkBucketId ??= p.PhotoBucket.DefaultDarkBucketId;
                // Both the old and the target bucket are recorded as changed.
                foldersChangedBucketIds.Add(p.PhotoBucket.Id);
                foldersChangedBucketIds.Add(existing.Id);
                // Only the foreign key is changed here; the code below still reads each moved
                // photo's PhotoBucket navigation as its old bucket.
                p.PhotoBucketId = existing.Id;
            }
        }

        logger.LogInformation("Reassigned {Count} photo(s) to correct temperature/gain/filter bucket(s)", toMove.Count);

        // Stack entries that still point at the photo's old light bucket are stale.
        var movedPhotoIds = toMove.Select(p => p.Id).ToHashSet();
        // Loads the stack-entry links of the moved photos together with their entries so each link
        // can be checked against the photo's new bucket.
        var entryPhotos = await db.StackLightEntryPhotos
            .Include(ep => ep.StackLightEntry)
            .Where(ep => movedPhotoIds.Contains(ep.PhotoId))
            .ToListAsync(ct);
        var movedById = toMove.ToDictionary(p => p.Id);
        var removedEntries = 0;
        foreach (var entryPhoto in entryPhotos)
        {
            // A link is kept only if its entry's light bucket equals the photo's new bucket id.
            if (movedById.TryGetValue(entryPhoto.PhotoId, out var moved) &&
                entryPhoto.StackLightEntry.LightBucketId != moved.PhotoBucketId)
            {
                db.StackLightEntryPhotos.Remove(entryPhoto);
                removedEntries++;
            }
        }
        if (removedEntries > 0)
            logger.LogInformation("Removed {Count} stale StackLightEntryPhoto row(s) after rebucket", removedEntries);

        // Delete old buckets that are now empty and no longer referenced.
        var oldBucketIds = toMove.Select(p => p.PhotoBucket.Id).Distinct().ToList();
        foreach (var bucketId in oldBucketIds)
        {
            // Tracked photos reflect the in-memory reassignments, and the database count, which
            // excludes moved photos, covers members that are not loaded. Both counts must be zero
            // before the bucket is treated as empty.
            var trackedCount = db.ChangeTracker.Entries<Photo>().Count(en => en.Entity.PhotoBucketId == bucketId);
            var remainingCount = await db.Photos
                .Where(p => p.PhotoBucketId == bucketId)
                .Where(p => !toMove.Select(m => m.Id).Contains(p.Id))
                .CountAsync(ct);
            if (trackedCount + remainingCount != 0)
                continue;

            // Any stack entry, bias assignment, session default or bucket default still pointing
            // at the bucket keeps it alive.
            if (await db.StackLightEntries.AnyAsync(en => en.LightBucketId == bucketId || en.FlatBucketId == bucketId || en.DarkBucketId == bucketId, ct))
                continue;
            if (await db.StackBiasAssignments.AnyAsync(a => a.BiasBucketId == bucketId, ct))
                continue;
            if (await db.Sessions.AnyAsync(s => s.DefaultBiasBucketId == bucketId, ct))
                continue;
            if (await db.PhotoBuckets.AnyAsync(b => b.DefaultDarkBucketId == bucketId || b.DefaultFlatBucketId == bucketId, ct))
                continue;

            // FindAsync returns the tracked instance if one exists and only queries the database
            // otherwise.
            var emptyBucket = await db.PhotoBuckets.FindAsync(new object[] { bucketId }, ct);
            if (emptyBucket != null)
            {
                db.PhotoBuckets.Remove(emptyBucket);
                logger.LogInformation("Deleted empty bucket {Id} after temperature reassignment", bucketId);
            }
        }

        // At least one photo moved, so the result is true regardless of how many buckets were
        // deleted.
        return true;
    }
}
