using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Single deletion pipeline shared by the single-photo delete and the
/// bucket-level delete-all path, so that every step (project attribution,
/// master-file removal, empty bucket/session cleanup) runs in one place.
/// </summary>
public static class PhotoDeletion
{
    private static readonly ILogger NullLogger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>
    /// Deletes a photo's DB row + on-disk files (raw FITS, converted PNG,
    /// thumbnails). If the parent bucket and session become empty as a
    /// result, they're cleaned up too. Broadcasts <c>PhotoDeleted</c>
    /// (carrying the bucket/session flags) and, when the session goes,
    /// <c>SessionDeleted</c>, so every connected client can reconcile its
    /// list — healing lists that would otherwise show a thumbnail for the
    /// already-deleted photo.
    /// </summary>
    public static async Task<bool> DeletePhotoAsync(
        IxvoRiaDbContext db, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hub,
        ILogger logger, Guid id, IProjectSchedulerWakeSignal? projectWake = null,
        IProjectProgressInvalidator? projectProgress = null)
    {
        var photo = await db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null) return false;

        var bucket = photo.PhotoBucket;
        var session = bucket?.Session;
        // Read from the foreign key rather than the loaded navigation, so a photo with no bucket
        // gives null here and no PhotoDeleted event is broadcast for it.
        var bucketId = photo.PhotoBucketId;
        // Guid.Empty marks "no session", so attribution cleanup skips the project-session lookup.
        var sessionId = bucket?.SessionId ?? Guid.Empty;

        // Here the files go before the row, unlike the bucket path. A failed save leaves a row
        // whose files are gone.
        DeletePhotoFilesFromDisk(photo, pathResolver, logger);
        // Collect affected projects before the save, because the assessment removals ride on the
        // same SaveChangesAsync as the photo.
        var affectedProjects = await RemoveProjectAttributionAsync(db, [photo.Id], sessionId);

        db.Photos.Remove(photo);
        await db.SaveChangesAsync();

        // Runs only after the photo row is saved, since it counts the remaining photos in the
        // database.
        var (bucketDeleted, sessionDeleted) = await DeleteBucketIfEmptyAsync(db, pathResolver, hub, bucket, session);

        if (bucketId.HasValue)
        {
            await hub.Clients.Group("all").SendAsync("PhotoDeleted",
                new PhotoDeletedEvent(photo.Id, bucketId.Value, sessionId, bucketDeleted, sessionDeleted));
        }

        logger.LogInformation(
            "Deleted photo {Id} (bucketDeleted={B}, sessionDeleted={S})",
            photo.Id, bucketDeleted, sessionDeleted);

        // Progress is invalidated after the save and the broadcasts. An invalidator, when
        // supplied, takes precedence, and the wake signal is used only as the fallback.
        foreach (var pid in affectedProjects)
        {
            if (projectProgress is not null)
                await projectProgress.InvalidateAsync(pid);
            else
                projectWake?.Wake(pid, ProjectSchedulerWakeReason.ProgressChanged);
        }

        return true;
    }

    public enum Outcome { NotFound, StackConflict, Deleted }

    public sealed record BucketDeleteResult(Outcome Outcome, IReadOnlyList<string>? BlockingStacks = null);

    /// <summary>
    /// Deletes a bucket and all of its photos (DB + disk, incl. master).
    /// Refuses while any stack still references the bucket. Broadcasts
    /// <c>PhotoBucketDeleted</c> and, when the session goes,
    /// <c>SessionDeleted</c> so connected clients reconcile without a
    /// refresh. Caller is responsible for authz.
    /// </summary>
    public static async Task<BucketDeleteResult> DeleteBucketAsync(
        IxvoRiaDbContext db, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hub,
        ILogger logger, Guid bucketId, IProjectSchedulerWakeSignal? projectWake = null,
        IProjectProgressInvalidator? projectProgress = null)
    {
        var bucket = await db.PhotoBuckets
            .Include(b => b.Session)
            .Include(b => b.Photos)
            .FirstOrDefaultAsync(b => b.Id == bucketId);

        if (bucket == null)
            return new BucketDeleteResult(Outcome.NotFound);

        // A bucket that is still a light source for any stack is never deleted. The distinct stack
        // names are returned so the caller can show what blocks it.
        var lightStacks = await db.StackLightEntries
            .Where(e => e.LightBucketId == bucketId)
            .Select(e => e.Stack.Name)
            .Distinct()
            .ToListAsync();
        if (lightStacks.Count > 0)
            return new BucketDeleteResult(Outcome.StackConflict, lightStacks);

        var session = bucket.Session;
        var sessionId = bucket.SessionId;
        // The photo ids are materialized before the bucket is removed, so the list survives the
        // save that deletes them.
        var affectedProjects = await RemoveProjectAttributionAsync(db, bucket.Photos.Select(x => x.Id).ToArray(), sessionId);

        // DB first, then disk: a crash between the two leaves FK-consistent
        // rows (orphaned files are harmless), which is the safer order.
        db.PhotoBuckets.Remove(bucket);
        await db.SaveChangesAsync();

        // bucket.Photos is still the list loaded at the start, so it is used for the file paths
        // even after the rows are gone.
        foreach (var photo in bucket.Photos)
            DeletePhotoFilesFromDisk(photo, pathResolver, logger);
        DeleteMasterFileFromDisk(bucket, pathResolver, logger);

        // Session cleanup runs after the bucket row is saved, because it counts the buckets left
        // in the session.
        var sessionDeleted = await DeleteSessionIfEmptyAsync(db, hub, session);

        await hub.Clients.Group("all").SendAsync("PhotoBucketDeleted",
            new PhotoBucketDeletedEvent(bucketId, sessionId, sessionDeleted));

        logger.LogInformation("Deleted bucket {BucketId} with {Count} photo(s) (sessionDeleted={S})",
            bucketId, bucket.Photos.Count, sessionDeleted);

        foreach (var pid in affectedProjects)
        {
            if (projectProgress is not null)
                await projectProgress.InvalidateAsync(pid);
            else
                projectWake?.Wake(pid, ProjectSchedulerWakeReason.ProgressChanged);
        }

        return new BucketDeleteResult(Outcome.Deleted);
    }

    private static async Task<IReadOnlyList<Guid>> RemoveProjectAttributionAsync(
        IxvoRiaDbContext db,
        IReadOnlyCollection<Guid> photoIds,
        Guid sessionId)
    {
        // An empty bucket affects no project. Returning here also skips both queries.
        if (photoIds.Count == 0)
            return [];

        var assessments = await db.ProjectFrameAssessments
            .Where(x => photoIds.Contains(x.PhotoId))
            .ToListAsync();
        // Every project linked to the session is counted as affected, even with no assessment for
        // these photos, since its session content changed.
        var sessionProjectIds = sessionId == Guid.Empty
            ? Array.Empty<Guid>()
            : await db.ProjectSessions
                  .Where(x => x.SessionId == sessionId)
                  .Select(x => x.ProjectId)
                  .ToArrayAsync();
        var affectedProjects = assessments
            .Select(x => x.ProjectId)
            .Concat(sessionProjectIds)
            .Distinct()
            .Order()
            .ToArray();
        // Only staged here. The caller's SaveChangesAsync commits the removal.
        db.ProjectFrameAssessments.RemoveRange(assessments);
        return affectedProjects;
    }

    private static void DeletePhotoFilesFromDisk(
        Models.Photo photo, IStoragePathResolver pathResolver, ILogger logger)
    {
        foreach (var relative in new[] { photo.LocalPath, photo.ThumbnailPath })
        {
            if (string.IsNullOrEmpty(relative)) continue;

            var abs = pathResolver.ToAbsolute(relative);
            // A missing file or a path that cannot be resolved counts as already deleted. Delete
            // failures are only logged, so the row deletion still proceeds.
            if (abs == null || !File.Exists(abs)) continue;

            try { File.Delete(abs); }
            catch (Exception ex) { logger.LogWarning(ex, "Failed to delete {Path}", abs); }
        }
    }

    private static void DeleteMasterFileFromDisk(
        Models.PhotoBucket bucket, IStoragePathResolver pathResolver, ILogger logger)
    {
        if (string.IsNullOrEmpty(bucket.MasterPath)) return;

        var abs = pathResolver.ToAbsolute(bucket.MasterPath);
        if (abs == null) return;

        try
        {
            if (File.Exists(abs)) File.Delete(abs);
            // The master thumbnail sits beside the master under the same name plus ".thumb.jpg".
            // Example: "m.fits" gives "m.fits.thumb.jpg".
            var thumbAbs = abs + ".thumb.jpg";
            if (File.Exists(thumbAbs)) File.Delete(thumbAbs);
        }
        catch (Exception ex) { logger.LogWarning(ex, "Failed to delete master {Path}", abs); }
    }

    /// <summary>
    /// If a bucket is empty after its photos were removed, drop it. Then, if
    /// its session is also empty, drop that too. Returns flags for each.
    /// </summary>
    private static async Task<(bool bucketDeleted, bool sessionDeleted)> DeleteBucketIfEmptyAsync(
        IxvoRiaDbContext db, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hub,
        Models.PhotoBucket? bucket, Models.Session? session)
    {
        if (bucket == null) return (false, false);

        var remaining = await db.Photos.CountAsync(p => p.PhotoBucketId == bucket.Id);
        if (remaining > 0) return (false, false);

        // Master delete failures here are discarded silently through the null logger.
        DeleteMasterFileFromDisk(bucket, pathResolver, NullLogger);
        db.PhotoBuckets.Remove(bucket);
        await db.SaveChangesAsync();

        var sessionDeleted = await DeleteSessionIfEmptyAsync(db, hub, session);
        return (true, sessionDeleted);
    }

    private static async Task<bool> DeleteSessionIfEmptyAsync(
        IxvoRiaDbContext db, IHubContext<IxvoRiaHub> hub, Models.Session? session)
    {
        if (session == null) return false;

        var remaining = await db.PhotoBuckets.CountAsync(b => b.SessionId == session.Id);
        if (remaining > 0) return false;

        // Project links are removed together with the session in one save, so no ProjectSessions
        // row points at a deleted session.
        var projectSessions = await db.ProjectSessions.Where(x => x.SessionId == session.Id).ToListAsync();
        db.ProjectSessions.RemoveRange(projectSessions);
        db.Sessions.Remove(session);
        await db.SaveChangesAsync();

        // SessionDeleted is sent separately from the photo and bucket events, which also carry the
        // session flag.
        await hub.Clients.Group("all").SendAsync("SessionDeleted",
            new SessionDeletedEvent(session.Id));

        return true;
    }
}
