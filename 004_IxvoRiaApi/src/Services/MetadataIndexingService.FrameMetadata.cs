using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Analysis;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

public partial class MetadataIndexingService : BackgroundService
{
    /// <summary>
    /// Last step of the pattern-split pass: when no photo and no assignment/default reference
    /// points at this bucket any more, remove it rather than leave an empty source bucket behind.
    /// </summary>
    private async Task DeleteBucketIfEmptyAndUnreferencedAsync(
        IxvoRiaDbContext db, Guid bucketId, CancellationToken ct)
    {
        // A bucket is removed only when nothing references it. Any photo, light entry slot, bias
        // assignment, session default or bucket default keeps it.
        if (await db.Photos.AnyAsync(p => p.PhotoBucketId == bucketId, ct)) return;
        if (await db.StackLightEntries.AnyAsync(e =>
                e.LightBucketId == bucketId || e.FlatBucketId == bucketId
                || e.DarkBucketId == bucketId, ct))
            return;
        if (await db.StackBiasAssignments.AnyAsync(a => a.BiasBucketId == bucketId, ct)) return;
        if (await db.Sessions.AnyAsync(s => s.DefaultBiasBucketId == bucketId, ct)) return;
        if (await db.PhotoBuckets.AnyAsync(
                b => b.DefaultDarkBucketId == bucketId || b.DefaultFlatBucketId == bucketId, ct))
            return;
        // The bucket may already be gone, for example removed by an earlier pass, in which case
        // there is nothing to do.
        var bucket = await db.PhotoBuckets.FindAsync([bucketId], ct);
        if (bucket is null) return;
        db.PhotoBuckets.Remove(bucket);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Phase 5: deleted empty source bucket {Id} after split", bucketId);
    }

    /// <summary>
    /// Pre-create Channel Rehome Request rows for every distinct filter other than
    /// no-filter that this telescope doesn't already have a request for.
    /// </summary>
    private static async Task EnqueueChannelRehomesAsync(
        IxvoRiaDbContext db,
        Guid telescopeId,
        IReadOnlyCollection<string> filters,
        CancellationToken ct)
    {
        // Filters are deduplicated exactly as spelled. Values that differ only in case each get
        // their own request.
        var wanted = filters.Where(f => !ChannelResolver.IsNoFilter(f)).Distinct().ToList();
        if (wanted.Count == 0) return;

        var existing = await db.ChannelRehomeRequests
            .Where(r => r.TelescopeId == telescopeId && wanted.Contains(r.FilterName))
            .Select(r => r.FilterName)
            .ToListAsync(ct);
        var existingSet = existing.ToHashSet();

        var now = DateTimeOffset.UtcNow;
        var added = false;
        foreach (var filter in wanted)
        {
            if (existingSet.Contains(filter)) continue;  // already pending/done — never clobber
            db.ChannelRehomeRequests.Add(new ChannelRehomeRequest
            {
                TelescopeId = telescopeId,
                FilterName = filter,
                RequestedAt = now,
            });
            added = true;
        }

        // The database is only written when at least one new request was added.
        if (added) await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Fill any identity field on the Telescope record that's still NULL but
    /// is supplied by the just-indexed frame's FITS data. Values already set
    /// are never overwritten; this only writes when the existing value is null
    /// and the FITS-supplied value is not. Emits a TelescopeChanged broadcast
    /// when anything was filled in so other connected clients see the new
    /// identity field without a manual refresh.
    /// </summary>
    private async Task FillTelescopeIdentityIfNullAsync(
        IxvoRiaDbContext db,
        Telescope scope,
        PhotoMetadata meta,
        CancellationToken ct)
    {
        var changed = false;
        // Each field is filled only if the scope lacks it and the header supplies it. Existing
        // values are never replaced.
        if (scope.FocalLength is null && meta.FocalLengthMm is { } fl)  { scope.FocalLength = fl; changed = true; }
        if (scope.CameraModel is null && meta.CameraModel is { } cam)   { scope.CameraModel = cam; changed = true; }
        if (scope.PixelSize is null && meta.PixelSizeMicrons is { } px) { scope.PixelSize = px;    changed = true; }

        if (!changed) return;

        await db.SaveChangesAsync(ct);
        // The broadcast follows the save so clients reloading the telescope see the filled fields.
        await EmitTelescopeChangedAsync(db, scope.Id, ct);
    }

    private async Task EmitTelescopeChangedAsync(IxvoRiaDbContext db, Guid telescopeId, CancellationToken ct)
    {
        // The telescope is reloaded with its controller because the change event is built from
        // both.
        var telescope = await db.Telescopes
            .Include(t => t.TelescopeController)
            .FirstOrDefaultAsync(t => t.Id == telescopeId, ct);
        if (telescope is null) return;
        // A telescope deleted in the meantime is skipped above, so no event is sent for it.
        await _hubContext.Clients.Group("all").SendAsync("TelescopeChanged", telescope.ToChangedEvent(_driverRegistry), ct);
    }

    /// <summary>
    /// Construct a display name from the .NET controller name (driver-provided) and the FITS
    /// focal length. Examples:
    ///   ("Celestron CoverCap", 600)    → "Celestron CoverCap 600mm"
    ///   ("Celestron CoverCap", null)   → "Celestron CoverCap"
    ///   (null,                  450)   → "450mm"
    ///   (null,                  null)  → "Telescope" (defensive fallback)
    /// </summary>
    internal static string BuildTelescopeName(string? controllerName, int? focal)
    {
        // Whitespace-only controller names count as missing.
        var name = string.IsNullOrWhiteSpace(controllerName) ? null : controllerName.Trim();
        var focalText = focal is { } mm ? $"{mm}mm" : null;
        return (name, focalText) switch
        {
            (null,    null)      => "Telescope",
            (var n,   null)      => n!,
            (null,    var f)     => f!,
            (var n,   var f)     => $"{n} {f}",
        };
    }

    /// <summary>
    /// Spaces become hyphens, anything outside a-z, 0-9 and '-' is dropped, and edge hyphens are
    /// trimmed. For example, "Celestron CoverCap 600mm" becomes "celestron-covercap-600mm".
    /// </summary>
    private static string ToAlias(string name) =>
        Regex.Replace(name.ToLowerInvariant().Replace(' ', '-'), @"[^a-z0-9\-]", "").Trim('-');

    /// <summary>
    /// Append a numeric suffix (-2, -3, …) until the candidate is free.
    /// </summary>
    private static async Task<string> UniqueAliasAsync(IxvoRiaDbContext db, string baseAlias, CancellationToken ct)
    {
        // ToAlias can strip a name down to nothing (e.g. all characters outside a-z0-9), so an
        // empty base becomes "telescope".
        string candidate = string.IsNullOrEmpty(baseAlias) ? "telescope" : baseAlias;
        // Pull every existing alias that starts with the candidate so we can
        // check membership against a small client-side set, instead of N+1
        // round-trips per suffix.
        var taken = await db.Telescopes
            .Where(t => t.Alias.StartsWith(candidate))
            .Select(t => t.Alias)
            .ToListAsync(ct);
        // Comparison is case-insensitive on the client side. Every alias sharing the prefix is
        // fetched, so each suffix test is a set lookup.
        var takenSet = taken
            .Select(a => a.ToLowerInvariant())
            .ToHashSet();

        if (!takenSet.Contains(candidate.ToLowerInvariant())) return candidate;

        // This ends at the first unused suffix, because the taken set is finite. For example, if
        // "scope" and "scope-2" exist, the result is "scope-3".
        for (int i = 2; ; i++)
        {
            var next = $"{candidate}-{i}";
            if (!takenSet.Contains(next.ToLowerInvariant())) return next;
        }
    }

    /// <summary>
    /// Measures star metrics for the quality filter. A frame that already carries
    /// a measurement is skipped outright.
    /// </summary>
    private void MeasureStarQuality(Photo photo, string? bayerPattern)
    {
        // Skip calibration frames — they are not pointed at stars.
        var type = photo.PhotoBucket?.PhotoType;
        if (type is PhotoType.Dark or PhotoType.Flat or PhotoType.Bias)
            return;
        // A failed measurement leaves StarCount null, so the frame is tried again on a later pass.
        if (photo.StarCount is not null) return;

        var absolutePath = _pathResolver.ToAbsolute(photo.LocalPath);
        if (string.IsNullOrEmpty(absolutePath) || !File.Exists(absolutePath)) return;

        try
        {
            var image = FitsReader.Read(absolutePath);
            var px = image.Pixels;
            if (px.Length == 0) return;

            int width = (int)(FitsReader.FindDoubleHeader(image.Headers, "NAXIS1") ?? 0);
            int height = (int)(FitsReader.FindDoubleHeader(image.Headers, "NAXIS2") ?? 0);
            // The product is computed in long so large headers cannot overflow. The check rejects
            // dimensions that would index past the pixel array.
            if (width <= 0 || height <= 0 || (long)width * height > px.Length) return;

            // Mosaic data (a Bayer pattern on a single-channel image) goes through the binned
            // path. Debayered RGB and mono frames are measured directly.
            var result = !string.IsNullOrEmpty(bayerPattern) && !image.IsRgb
                ? MeasureBinned(px, width, height)
                : StarMetrics.Measure(px, width, height);

            photo.StarCount = result.StarCount;
            photo.Fwhm = result.Fwhm;
            photo.Eccentricity = result.Eccentricity;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Star metrics failed for photo {Id}", photo.Id);
        }
    }

    /// <summary>
    /// Measures the star metrics of an uncalibrated single channel,
    /// superpixel-binning it by 2 first so not one alternating red/blue column
    /// of the OSC Bayer mosaic is ever taken as a star.
    /// </summary>
    private static StarMetrics.Result MeasureBinned(double[] img, int w, int h)
    {
        // Binning halves both dimensions. For example, 4000×3000 becomes 2000×1500.
        var (binned, binnedW, binnedH) = StarMetrics.Bin2x2(img, w, h);
        return StarMetrics.Measure(binned, binnedW, binnedH, binned2x2: true);
    }

    /// <summary>
    /// Honor the FITS OBJECT header where it disagrees with the path-implied target:
    /// for each frame with a populated header object, if its session's object is not
    /// that target, move the frame to a matching bucket in a session on the header's
    /// object.
    /// </summary>
    internal async Task<bool> ReattributeByObjectHeaderAsync(
        IxvoRiaDbContext db,
        List<Photo> photos,
        Dictionary<Guid, string> fitsObjects,
        HashSet<Guid> foldersChangedBucketIds,
        CancellationToken ct)
    {
        if (fitsObjects.Count == 0) return false;

        int moved = 0;
        var emptiedBucketIds = new HashSet<Guid>();
        foreach (var photo in photos)
        {
            // Only frames with a header object collected by the caller are considered.
            if (!fitsObjects.TryGetValue(photo.Id, out var headerObject)) continue;
            // Frames flagged by a manual move, split or catalog binding keep their assignment.
            if (photo.SuppressIndexerOverrides) continue;

            var bucket = photo.PhotoBucket;
            var session = bucket?.Session;
            if (bucket is null || session is null) continue;
            // Only light frames; externally managed buckets/sessions and collaboration
            // sessions keep their metadata.
            if (bucket.PhotoType != PhotoType.Light
                || bucket.IsExternallyManaged || session.IsExternallyManaged) continue;
            if (session.CollaborationProjectId is not null) continue;

            // Nothing to do when the session's target already matches the header.
            var currentName = session.SpaceObject?.Name;
            // The comparison trims the session name and ignores case. For example, " m31" matches
            // "M31".
            if (!string.IsNullOrWhiteSpace(currentName)
                && string.Equals(currentName.Trim(), headerObject, StringComparison.OrdinalIgnoreCase)) continue;

            var target = await db.SpaceObjects.FirstOrDefaultAsync(
                o => o.Name.ToLower() == headerObject.ToLower(), ct);
            if (target is null)
            {
                target = new SpaceObject { Name = headerObject };
                db.SpaceObjects.Add(target);
                // This is saved at once because the lookup above queries the database. A later
                // frame with the same header then finds this row instead of adding a duplicate.
                await db.SaveChangesAsync(ct);
                _logger.LogInformation("Created space object {Name} from a FITS OBJECT header", headerObject);
            }
            // The header name may match the existing object only after case differences. In that
            // case the session already points at it and nothing moves.
            if (session.SpaceObjectId == target.Id) continue;

            // A frame without its own capture time is placed by its current session's start.
            var capturedAt = photo.CapturedAt ?? session.StartedAt;
            var targetSession = await FindOrCreateSessionForObjectAsync(db, target, session, capturedAt, ct);
            var targetBucket = await FindOrCreateMatchingBucketAsync(db, targetSession, bucket, ct);
            // The search can land back on the frame's own bucket. In that case there is nothing to
            // move.
            if (targetBucket.Id == bucket.Id) continue;

            _logger.LogInformation(
                "Re-attributing {File}: FITS OBJECT '{Header}' overrides '{Current}' — moving to session {Session}",
                photo.FileName, headerObject, currentName ?? "(none)", targetSession.Id);

            emptiedBucketIds.Add(bucket.Id);
            // Both the source and destination buckets are reported to the caller as having changed
            // contents.
            foldersChangedBucketIds.Add(bucket.Id);
            foldersChangedBucketIds.Add(targetBucket.Id);
            photo.PhotoBucketId = targetBucket.Id;
            photo.PhotoBucket = targetBucket;
            moved++;
        }

        if (moved == 0) return false;

        // The moves must be saved before the cleanup below. Otherwise its photo queries would
        // still see frames in the old buckets.
        await db.SaveChangesAsync(ct);

        // Buckets a frame just left behind go too when empty and unreferenced,
        // and a session left childless goes with them.
        foreach (var bucketId in emptiedBucketIds)
            await RemoveBucketAndSessionIfEmptyAsync(db, bucketId, ct);

        _logger.LogInformation("Re-attributed {Count} frame(s) from their FITS OBJECT header", moved);
        return true;
    }

    /// <summary>
    /// Finds the earliest session of the target on the same telescope that started
    /// within the auto-grouping window around the frame, else creates a completed one
    /// carrying the source session's telescope and controller.
    /// </summary>
    private async Task<Session> FindOrCreateSessionForObjectAsync(
        IxvoRiaDbContext db, SpaceObject target, Session source, DateTimeOffset capturedAt, CancellationToken ct)
    {
        // The search window is symmetric. With 12 hours, a frame at 22:00 matches sessions
        // starting from 10:00 that day to 10:00 the next.
        var window = TimeSpan.FromHours(_settings.Value.SessionAutoGroupingHours);

        var session = await db.Sessions
            .Where(s => s.SpaceObjectId == target.Id && s.TelescopeId == source.TelescopeId
                && !s.IsExternallyManaged && s.CollaborationProjectId == null
                && s.StartedAt >= capturedAt - window && s.StartedAt <= capturedAt + window)
            .OrderBy(s => s.StartedAt)
            .FirstOrDefaultAsync(ct);
        if (session is not null) return session;

        var created = new Session
        {
            SpaceObjectId = target.Id,
            TelescopeId = source.TelescopeId,
            TelescopeControllerId = source.TelescopeControllerId,
            StartedAt = capturedAt,
            Status = SessionStatus.Completed,
        };
        db.Sessions.Add(created);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Created session {Id} for {Object} (re-attribution)", created.Id, target.Name);
        return created;
    }

    private async Task<PhotoBucket> FindOrCreateMatchingBucketAsync(
        IxvoRiaDbContext db, Session targetSession, PhotoBucket source, CancellationToken ct)
    {
        var bucket = await db.PhotoBuckets
            .Where(b => b.SessionId == targetSession.Id
                && b.PhotoType == source.PhotoType
                && b.ChannelId == source.ChannelId
                && b.ExposureSeconds == source.ExposureSeconds
                && b.Temperature == source.Temperature
                && b.Gain == source.Gain)
            .OrderBy(b => b.Id)
            .FirstOrDefaultAsync(ct);
        if (bucket is not null) return bucket;

        var created = new PhotoBucket
        {
            SessionId = targetSession.Id,
            PhotoType = source.PhotoType,
            Filter = source.Filter,
            ChannelId = source.ChannelId,
            ExposureSeconds = source.ExposureSeconds,
            Temperature = source.Temperature,
            Gain = source.Gain,
        };
        db.PhotoBuckets.Add(created);
        await db.SaveChangesAsync(ct);
        return created;
    }

    /// <summary>If the bucket has no photos left after a re-attribution and no light entry
    /// references it, remove it, and its session too when that has no buckets left and
    /// belongs to no collaboration project.</summary>
    private async Task RemoveBucketAndSessionIfEmptyAsync(IxvoRiaDbContext db, Guid bucketId, CancellationToken ct)
    {
        if (await db.Photos.AnyAsync(p => p.PhotoBucketId == bucketId, ct)) return;
        if (await db.StackLightEntries.AnyAsync(e => e.LightBucketId == bucketId, ct)) return;
        var bucket = await db.PhotoBuckets.FirstOrDefaultAsync(b => b.Id == bucketId, ct);
        if (bucket is null) return;

        // The session id is read before removal, because the bucket entity is detached afterwards.
        var sessionId = bucket.SessionId;
        db.PhotoBuckets.Remove(bucket);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Removed bucket {Id} left empty by re-attribution", bucketId);

        // The bucket removal has already been saved, so this count no longer includes it.
        if (await db.PhotoBuckets.AnyAsync(b => b.SessionId == sessionId, ct)) return;
        var session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        // Sessions tied to a collaboration project are kept even when empty.
        if (session is null || session.CollaborationProjectId is not null) return;
        db.Sessions.Remove(session);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Removed session {Id} left empty by re-attribution", sessionId);
    }

    private List<FitsReader.FitsHeader>? ReadFitsHeaders(Photo photo)
    {
        var absolutePath = _pathResolver.ToAbsolute(photo.LocalPath);
        // A missing file yields null headers, and every extractor then returns null.
        if (string.IsNullOrEmpty(absolutePath) || !File.Exists(absolutePath)) return null;
        try { return FitsReader.ReadHeadersOnly(absolutePath); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read FITS headers for photo {Id}", photo.Id);
            return null;
        }
    }

    private static PhotoMetadata BuildMetadata(
        Photo photo,
        Dictionary<Guid, StackMetadata> stackData,
        List<FitsReader.FitsHeader>? fitsHeaders)
    {
        var focalLength = ExtractFocalLength(fitsHeaders);
        var pixelSize = ExtractPixelSize(fitsHeaders);
        var (sensorW, sensorH) = ExtractSensorDimensions(fitsHeaders);
        var (ra, dec) = ExtractEquatorialCoords(fitsHeaders);
        var cameraRotationDegrees = ExtractCameraRotationDegrees(fitsHeaders);
        var fovRadius = AstrometryService.ComputeFovRadiusDegrees(focalLength, pixelSize, sensorW, sensorH);

        if (photo.StackId is { } stackId)
        {
            var stack = stackData.GetValueOrDefault(stackId);
            // A stack missing from the lookup gives zero exposure and integration rather than
            // failing.
            var integration = stack?.IntegrationTime ?? 0;
            // With per-filter statistics, the integration time for the frame's filter replaces the
            // stack total. Matching ignores case.
            if (stack?.FilterStats.Count > 0 && photo.Filter is not null)
            {
                var matching = stack.FilterStats.FirstOrDefault(f =>
                    string.Equals(f.Filter, photo.Filter, StringComparison.OrdinalIgnoreCase));
                if (matching is not null) integration = matching.IntegrationTimeSeconds;
            }

            return new PhotoMetadata
            {
                PhotoId = photo.Id,
                Filter = photo.Filter,
                MinExposureSeconds = stack?.MinExposure ?? 0,
                MaxExposureSeconds = stack?.MaxExposure ?? 0,
                IntegrationTimeSeconds = integration,
                Gain = ExtractGain(fitsHeaders),
                BayerPattern = ExtractBayerPattern(fitsHeaders),
                FocalLengthMm = focalLength,
                CameraModel = ExtractCameraModel(fitsHeaders),
                PixelSizeMicrons = pixelSize,
                RaDegrees = ra,
                DecDegrees = dec,
                SensorWidthPx = sensorW,
                SensorHeightPx = sensorH,
                FovRadiusDegrees = fovRadius,
                CameraRotationDegrees = cameraRotationDegrees,
            };
        }

        var bucket = photo.PhotoBucket;
        var exp = bucket?.ExposureSeconds ?? 0;
        // Only Light and Flat buckets contribute a filter. Other types leave Filter null.
        var isCalibOrFlat = bucket is not null && (bucket.PhotoType is PhotoType.Light or PhotoType.Flat);
        var cleanFilter = isCalibOrFlat ? bucket!.Filter : null;

        // Fall back to the FITS EXPOSURE header when the bucket has no exposure, and
        // take the FILTER header when the bucket's filter is "None".
        if (fitsHeaders is not null)
        {
            // An exposure of zero means the bucket has none. The EXPOSURE header is used only
            // then.
            if (exp == 0)
            {
                var expHeader = ExtractExposure(fitsHeaders);
                if (expHeader is { } e) exp = e;
            }
            // A bucket filter of "None" is replaced by a non-blank FILTER header, if present.
            if (isCalibOrFlat && string.Equals(cleanFilter, "None", StringComparison.OrdinalIgnoreCase))
            {
                var filterHeader = FitsReader.FindHeader(fitsHeaders, "FILTER");
                if (filterHeader is not null && !string.IsNullOrWhiteSpace(filterHeader.Value))
                    cleanFilter = filterHeader.Value;
            }
        }

        // min/max and the integration time all hold the bucket's exposure for this single frame.
        return new PhotoMetadata
        {
            PhotoId = photo.Id,
            Filter = cleanFilter,
            MinExposureSeconds = exp,
            MaxExposureSeconds = exp,
            IntegrationTimeSeconds = exp,
            Gain = ExtractGain(fitsHeaders),
            BayerPattern = ExtractBayerPattern(fitsHeaders),
            FocalLengthMm = focalLength,
            CameraModel = ExtractCameraModel(fitsHeaders),
            PixelSizeMicrons = pixelSize,
            RaDegrees = ra,
            DecDegrees = dec,
            SensorWidthPx = sensorW,
            SensorHeightPx = sensorH,
            FovRadiusDegrees = fovRadius,
            CameraRotationDegrees = cameraRotationDegrees,
        };
    }

    internal static double? ExtractCameraRotationDegrees(List<FitsReader.FitsHeader>? headers)
    {
        if (headers is null) return null;

        double? m11 = FitsReader.FindDoubleHeader(headers, "CD1_2");
        double? m12 = FitsReader.FindDoubleHeader(headers, "CD2_2");
        // The PC×CDELT product is used only when a CD term is absent. Either pair lets the matrix
        // path below run.
        if (m11 is null || m12 is null)
        {
            var pc11 = FitsReader.FindDoubleHeader(headers, "PC1_2");
            var pc21 = FitsReader.FindDoubleHeader(headers, "PC2_2");
            var delt1 = FitsReader.FindDoubleHeader(headers, "CDELT1");
            var delt2 = FitsReader.FindDoubleHeader(headers, "CDELT2");
            if (pc11 is not null && pc21 is not null && delt1 is not null && delt2 is not null)
            {
                m11 = delt1.Value * pc11.Value;
                m12 = delt2.Value * pc21.Value;
            }
        }

        if (m11 is not null && m12 is not null
            && double.IsFinite(m11.Value) && double.IsFinite(m12.Value)
            && (Math.Abs(m11.Value) + Math.Abs(m12.Value)) > 1e-12)
        {
            // The angle is atan2 of the two matrix terms, converted to degrees. For example, terms
            // 1 and 1 give 45, and 1 and -1 give 135.
            var rotation = Math.Atan2(m11.Value, m12.Value) * 180.0 / Math.PI;
            return NormalizeCameraRotation(rotation);
        }

        // CROTA2 is the last resort. It is reached only when no usable matrix pair exists, and a
        // non-finite value yields null.
        var crota2 = FitsReader.FindDoubleHeader(headers, "CROTA2");
        if (crota2 is null || !double.IsFinite(crota2.Value)) return null;
        return NormalizeCameraRotation(crota2.Value);
    }

    private static double NormalizeCameraRotation(double degrees)
    {
        // C# % keeps the dividend's sign, so a negative remainder is shifted up. The result is
        // always in [0, 180). For example, -30 gives 150, 190 gives 10, and 180 gives 0.
        degrees %= 180.0;
        if (degrees < 0) degrees += 180.0;
        return degrees;
    }
}
