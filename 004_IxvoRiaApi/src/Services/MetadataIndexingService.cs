/*
 * These methods decide which telescope a session's frames belong to, using the controller plus the
 * focal length and camera reported for them, and move data when that answer changes.
 * ResolveTelescopeAsync matches, adopts or creates a telescope row. RelinkSessionAsync points a
 * whole session at one telescope and relocates its files. SplitPhotoToSiblingSessionAsync moves
 * one photo into a session that FindOrCreateSiblingSessionAsync finds or creates. Rows are saved
 * before files are relocated or hub events are sent, and relocation gets photos reloaded with
 * their bucket, session and telescope navigations.
 */
using System.Runtime.CompilerServices;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp;

namespace IxvoRia.Api.Services;

public partial class MetadataIndexingService : BackgroundService
{
    /// <summary>
    /// Resolves the telescope for a (controller, reported focal, reported
    /// camera) identity, adopting or creating a row when nothing matches.
    ///
    /// Matching order:
    ///   1. an existing telescope on the controller whose identity matches
    ///      (SameIdentity, within the focal tolerance).
    ///   2. the session's currently assigned telescope, when it sits on the
    ///      same controller and its identity is still unknown — the
    ///      reported focal / camera are stamped onto it, and a name equal
    ///      to the controller name is refreshed (a user rename is kept).
    ///   3. a new telescope (named via BuildTelescopeName).
    ///
    /// Emits a telescope-changed notification after every save.
    /// </summary>
    private async Task<Telescope> ResolveTelescopeAsync(
        IxvoRiaDbContext db,
        Guid controllerId,
        int? focal,
        string? camera,
        Session session,
        int tolerancePercent,
        CancellationToken ct)
    {
        // Loads every telescope on this controller with its controller. Identity matching then
        // runs in memory through SameIdentity, and the controller name is needed later for the
        // rename check.
        var existing = await db.Telescopes
            .Include(t => t.TelescopeController)
            .Where(t => t.TelescopeControllerId == controllerId)
            .ToListAsync(ct);

        // The first telescope that SameIdentity accepts within tolerancePercent is returned as-is,
        // with no save and no notification.
        Telescope? match = existing.FirstOrDefault(t =>
            SameIdentity(t.FocalLength, t.CameraModel, focal, camera, tolerancePercent));

        if (match != null)
        {
            return match;
        }

        // Adoption is only tried when the session already has a telescope assigned; otherwise a
        // new telescope is created.
        if (session.TelescopeId is Guid curId)
        {
            // The loaded list holds only this controller's telescopes, so a telescope assigned on
            // another controller is fetched from the database and then rejected by the controller
            // check.
            var current = existing.FirstOrDefault(t => t.Id == curId)
                          ?? await db.Telescopes
                              .Include(t => t.TelescopeController)
                              .FirstOrDefaultAsync(t => t.Id == curId, ct);

            // Only a telescope whose focal length and camera are both unknown is adopted. If
            // either is already set it is left alone and a new telescope is created.
            if (current != null
                && current.TelescopeControllerId == controllerId
                && current.FocalLength == null
                && current.CameraModel == null)
            {
                // focal and camera may be null themselves, in which case the adopted telescope
                // stays partly unknown.
                current.FocalLength = focal;
                current.CameraModel = camera;
                var controllerName = current.TelescopeController?.Name;
                // Ordinal comparison: a telescope still named exactly like its controller, such as
                // "Rig A", is renamed with BuildTelescopeName("Rig A", focal). Any other name
                // counts as a user rename and is kept.
                if (controllerName != null
                    && string.Equals(current.Name, controllerName, StringComparison.Ordinal))
                {
                    current.Name = BuildTelescopeName(controllerName, focal);
                }
                // The save comes before the change notification, so listeners see the stamped
                // focal and camera.
                await db.SaveChangesAsync(ct);
                await EmitTelescopeChangedAsync(db, current.Id, ct);

                _logger.LogInformation(
                    "Phase 5: adopted assumed telescope {Telescope} '{Name}' → {Focal}mm / {Camera}",
                    current.Id, current.Name, focal, camera ?? "(no camera)");
                return current;
            }
        }

        // Only the controller name is projected. It is null when no controller row has this id and
        // is passed on as-is to BuildTelescopeName.
        var lookupName = await db.TelescopeControllers
            .Where(c => c.Id == controllerId)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(ct);

        var created = new Telescope
        {
            TelescopeControllerId = controllerId,
            FocalLength = focal,
            CameraModel = camera,
            Name = BuildTelescopeName(lookupName, focal)
        };

        // The alias comes from the generated name and is checked against the database for
        // uniqueness before the insert.
        var alias = ToAlias(created.Name);
        created.Alias = await UniqueAliasAsync(db, alias, ct);

        db.Telescopes.Add(created);
        await db.SaveChangesAsync(ct);

        await EmitTelescopeChangedAsync(db, created.Id, ct);

        _logger.LogInformation(
            "Phase 5: created telescope {Telescope} '{Name}' on controller {Controller} ({Focal}mm / {Camera})",
            created.Id, created.Name, controllerId, focal, camera ?? "(no camera)");
        return created;
    }

    /// <summary>
    /// Re-points a session's telescope to <paramref name="target"/>,
    /// re-homes the session's light/flat channels, relocates its
    /// downloaded files, and emits <c>SessionTelescopeResolved</c> so UI
    /// subscribers pick up the new name.
    /// </summary>
    private async Task RelinkSessionAsync(
        IxvoRiaDbContext db,
        Session session,
        Telescope target,
        CancellationToken ct)
    {
        // The telescope link is saved first, so the relocation query below loads each photo's
        // session already pointing at the new telescope.
        session.TelescopeId = target.Id;
        await db.SaveChangesAsync(ct);

        // Gathers the distinct raw filter strings of Light and Flat photos only. Other photo types
        // and photos without a RawFilter do not affect channel re-homing.
        var distinctChannels = await db.Photos
            .Where(p =>
                p.PhotoBucket != null &&
                p.PhotoBucket.SessionId == session.Id &&
                (p.PhotoBucket.PhotoType == PhotoType.Light ||
                 p.PhotoBucket.PhotoType == PhotoType.Flat) &&
                p.RawFilter != null)
            .Select(p => p.RawFilter!)
            .Distinct()
            .ToListAsync(ct);

        await EnqueueChannelRehomesAsync(db, target.Id, distinctChannels, ct);

        // Only photos marked Downloaded that have a LocalPath are relocated. The three include
        // chains load the session's telescope, controller and space object for RelocatePhotoFile.
        var photosToRelocate = await db.Photos
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
                    .ThenInclude(s => s!.Telescope)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
                    .ThenInclude(s => s!.TelescopeController)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
                    .ThenInclude(s => s!.SpaceObject)
            .Where(p =>
                p.PhotoBucket != null &&
                p.PhotoBucket.SessionId == session.Id &&
                p.LocalPath != null &&
                p.DownloadStatus == DownloadStatus.Downloaded)
            .ToListAsync(ct);
        int moved = 0;
        // Each photo has its own try/catch, so one failed move is logged and the remaining photos
        // are still processed.
        foreach (var photo in photosToRelocate)
        {
            try
            {
                if (_fileDownloadService.RelocatePhotoFile(photo)) moved++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Phase 5 re-link relocate failed for photo {Id}", photo.Id);
            }
        }
        // A true result from RelocatePhotoFile counts as a moved photo. The context is saved only
        // when at least one photo moved.
        if (moved > 0) await db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Phase 5: re-linked session {Session} → telescope {Telescope} ('{Name}'); {Moved} file(s) relocated",
            session.Id, target.Id, target.Name, moved);

        // Sent to the "all" group so every subscriber can update the session's telescope name.
        await _hubContext.Clients.Group("all")
            .SendAsync("SessionTelescopeResolved",
                new SessionTelescopeResolvedEvent(session.Id, target.Id, target.Name), ct);
    }

    /// <summary>
    /// Moves <paramref name="photoId"/> out of <paramref name="sourceSessionId"/>
    /// into a sibling session on the target telescope, relocates its file,
    /// drops stale stacking entries and removes the old bucket when it is
    /// left empty and unreferenced.
    /// </summary>
    private async Task SplitPhotoToSiblingSessionAsync(
        Guid sourceSessionId,
        Guid photoId,
        Guid controllerId,
        Guid targetTelescopeId,
        CancellationToken ct)
    {
        // Uses its own scope and DbContext, so it loads everything by id and shares no tracked
        // entities with the caller.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var source = await db.Sessions.FindAsync([sourceSessionId], ct);
        var target = await db.Telescopes.FindAsync([targetTelescopeId], ct);
        // Returns without changes if the source session or the target telescope no longer exists.
        if (source == null || target == null) return;

        var sibling = await FindOrCreateSiblingSessionAsync(db, source, controllerId, target, ct);

        // The sibling search can return the source session itself when it already qualifies for
        // the target telescope; the photo then stays where it is.
        if (sibling.Id == sourceSessionId) return;

        // Both sessions are locked before buckets are touched. The lease is released when the
        // method exits. The sibling lookup or creation above runs before the lock is taken.
        using var lease = await _sessionLock.AcquireAllAsync(new[] { sourceSessionId, sibling.Id }, ct);

        // Detach the moved photo from its current bucket and move it
        // into a matching bucket (or create one for the sibling).
        var photo = await db.Photos
            .Include(p => p.PhotoBucket)
            .FirstOrDefaultAsync(p => p.Id == photoId, ct);
        var srcBucket = photo?.PhotoBucket;
        // Stops if the photo or its bucket is gone, or if the photo has already left the source
        // session, for example through an earlier split.
        if (photo == null || srcBucket == null) return;
        if (srcBucket.SessionId != sourceSessionId) return;

        // A bucket matches on session, type, channel, exposure, temperature and gain. Filter and
        // the OSC flags are copied into a new bucket but are not compared.
        var targetBucket = await db.PhotoBuckets.FirstOrDefaultAsync(b =>
            b.SessionId == sibling.Id &&
            b.PhotoType == srcBucket.PhotoType &&
            b.ChannelId == srcBucket.ChannelId &&
            b.ExposureSeconds == srcBucket.ExposureSeconds &&
            b.Temperature == srcBucket.Temperature &&
            b.Gain == srcBucket.Gain, ct);

        if (targetBucket == null)
        {
            targetBucket = new PhotoBucket
            {
                SessionId = sibling.Id,
                PhotoType = srcBucket.PhotoType,
                ChannelId = srcBucket.ChannelId,
                Filter = srcBucket.Filter,
                IsFilterFromFits = srcBucket.IsFilterFromFits,
                IsOsc = srcBucket.IsOsc,
                ExposureSeconds = srcBucket.ExposureSeconds,
                Temperature = srcBucket.Temperature,
                Gain = srcBucket.Gain,
                StartedAt = photo.CapturedAt,
                EndedAt = photo.CapturedAt
            };
            // The new bucket is saved before the photo is pointed at its Id.
            db.PhotoBuckets.Add(targetBucket);
            await db.SaveChangesAsync(ct);
        }
        else
        {
            // Extend bucket time bounds to include the moved photo.
            if (targetBucket.StartedAt == null ||
                photo.CapturedAt < targetBucket.StartedAt)
                targetBucket.StartedAt = photo.CapturedAt;
            // Example: a bucket spanning 22:00–23:00 that receives a photo captured at 23:30 keeps
            // its start and gets EndedAt 23:30.
            if (targetBucket.EndedAt == null ||
                photo.CapturedAt > targetBucket.EndedAt)
                targetBucket.EndedAt = photo.CapturedAt;
        }

        // The old bucket id is captured before the foreign key changes, for the cleanup at the
        // end.
        var oldBucketId = srcBucket.Id;

        photo.PhotoBucketId = targetBucket.Id;

        // This save also persists any StartedAt that FindOrCreateSiblingSessionAsync pulled
        // earlier on a matched sibling, because it is tracked by this same context.
        await db.SaveChangesAsync(ct);

        // Relocate the file on disk to match its new bucket.
        var photoForRelocate = await db.Photos
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
                    .ThenInclude(s => s!.Telescope)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
                    .ThenInclude(s => s!.TelescopeController)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b!.Session)
                    .ThenInclude(s => s!.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == photo.Id, ct);
        if (photoForRelocate != null)
        {
            try
            {
                // A failed relocation only logs a warning; the database move still stands.
                if (_fileDownloadService.RelocatePhotoFile(photoForRelocate))
                    await db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Phase 5 split relocate failed for photo {Id}", photo.Id);
            }
        }

        // Any stacking entry for this photo whose light bucket is not the photo's new bucket is
        // removed. Entries built on the old bucket can no longer refer to it.
        var staleEntryCandidates = await db.StackLightEntryPhotos
            .Include(ep => ep.StackLightEntry)
            .Where(ep => ep.PhotoId == photo.Id)
            .ToListAsync(ct);
        var droppedStale = 0;
        foreach (var candidate in staleEntryCandidates)
        {
            if (candidate.StackLightEntry.LightBucketId != photo.PhotoBucketId)
            {
                db.StackLightEntryPhotos.Remove(candidate);
                droppedStale++;
            }
        }
        if (droppedStale > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation(
                "Phase 5 split: removed {Count} stale StackLightEntryPhoto row(s)", droppedStale);
        }

        // Runs after the stale entries are removed, so references from them no longer keep the old
        // bucket alive.
        await DeleteBucketIfEmptyAndUnreferencedAsync(db, oldBucketId, ct);

        _logger.LogInformation(
            "Phase 5: split photo {Photo} out of session {Source} into sibling session {Sibling} for telescope {Telescope}",
            photo.Id, sourceSessionId, sibling.Id, target.Id);
    }

    /// <summary>
    /// Finds an existing Shooting session on the target telescope with the
    /// same <c>SpaceObjectId</c> whose <c>StartedAt</c> falls within the
    /// session-grouping window (±<c>AppSettings.SessionAutoGroupingHours</c>
    /// for sessions with an object, <c>CalibrationAutoGroupingHours</c> for
    /// calibration). If none is found, creates a new sibling session with
    /// the same <c>SpaceObjectId</c>.
    /// </summary>
    private async Task<Session> FindOrCreateSiblingSessionAsync(
        IxvoRiaDbContext db,
        Session source,
        Guid controllerId,
        Telescope target,
        CancellationToken ct)
    {
        // A session without a space object is treated as calibration and uses the calibration
        // grouping window.
        var isCalibration = source.SpaceObjectId == null;
        var groupingHours = isCalibration
            ? _settings.Value.CalibrationAutoGroupingHours
            : _settings.Value.SessionAutoGroupingHours;
        // Example: a source session started at 20:00 with 12 grouping hours gives a window from
        // 08:00 that day to 08:00 the next day.
        var windowStart = source.StartedAt.AddHours(-groupingHours);
        var windowEnd = source.StartedAt.AddHours(groupingHours);

        // Only Shooting sessions on the target telescope with the same space object qualify. The
        // one that started most recently within the window is chosen.
        var match = await db.Sessions
            .Where(s =>
                s.Status == SessionStatus.Shooting &&
                s.TelescopeId == target.Id &&
                s.SpaceObjectId == source.SpaceObjectId &&
                s.StartedAt >= windowStart &&
                s.StartedAt <= windowEnd)
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefaultAsync(ct);

        if (match != null)
        {
            // When the source started earlier, the matched session's start is moved back to the
            // source's start. The caller's next save persists this.
            if (source.StartedAt < match.StartedAt)
            {
                match.StartedAt = source.StartedAt;
            }
            return match;
        }

        var sibling = new Session
        {
            SpaceObjectId = source.SpaceObjectId,
            TelescopeId = target.Id,
            TelescopeControllerId = controllerId,
            StartedAt = source.StartedAt
        };
        // Saved before the event so the broadcast id refers to a stored session.
        db.Sessions.Add(sibling);
        await db.SaveChangesAsync(ct);

        // The space object is looked up only to put its id and name in the SessionCreated payload.
        // Calibration sessions send nulls.
        var so = source.SpaceObjectId != null
            ? await db.SpaceObjects.FindAsync([source.SpaceObjectId.Value], ct)
            : null;

        await _hubContext.Clients.Group("all")
            .SendAsync("SessionCreated",
                new SessionCreatedEvent(
                    sibling.Id,
                    so?.Id, so?.Name, sibling.TelescopeId, target.Name,
                    sibling.StartedAt), ct);

        _logger.LogInformation(
            "Phase 5: created sibling session {Sibling} for telescope {Telescope} (split from {Source})",
            sibling.Id, target.Id, source.Id);

        return sibling;
    }
}
