/*
 * Deletes photo buckets, sessions, space objects, imaging projects and stacks together with their
 * dependent rows, on-disk files and, on request, controller-side originals. The public Cleanup
 * methods call one another downward: space object to projects and sessions, session to buckets,
 * bucket to photos and stacks. Each one loads its root with IgnoreQueryFilters so soft-deleted
 * rows are included, clears children and references first, and removes its own row last. File
 * deletions are best-effort and only logged on failure. Bucket, session, space object and stack
 * removals are broadcast to the SignalR group "all", and cascade flags let nested calls leave
 * removal of a parent to the caller.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Single, central place responsible for removing entities together with all
/// dependent rows and on-disk artifacts (FITS, thumbnails, PNG previews).
/// </summary>
public sealed partial class HierarchicalDeletionService
{
    /// <summary>
    /// Every query, bulk update and SaveChangesAsync in these methods goes through this one
    /// context, so a save commits whatever nested calls left tracked.
    /// </summary>
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly SmbWatcherService _smbWatcher;
    private readonly ControllerFileDeletionService _controllerDeletion;
    private readonly ILogger<HierarchicalDeletionService> _logger;
    /// <summary>
    /// Optional dependency; the constructor default leaves it null when none is supplied.
    /// </summary>
    private readonly IxvoRia.Api.Services.Projects.IProjectProgressInvalidator? _projectProgress;

    public HierarchicalDeletionService(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        IHubContext<IxvoRiaHub> hub,
        SmbWatcherService smbWatcher,
        ControllerFileDeletionService controllerDeletion,
        ILogger<HierarchicalDeletionService> logger,
        IxvoRia.Api.Services.Projects.IProjectProgressInvalidator? projectProgress = null)
    {
        _db = db;
        _pathResolver = pathResolver;
        _hub = hub;
        _smbWatcher = smbWatcher;
        _controllerDeletion = controllerDeletion;
        _logger = logger;
        _projectProgress = projectProgress;
    }

    /// <summary>
    /// Canonical path of a share's preview JPEG on the shared volume.
    /// </summary>
    private string SharePreviewPath(string token) =>
        Path.Combine(_pathResolver.BasePath, ".share-previews", token + ".jpg");

    /// <summary>
    /// Returns silently on a null or empty path or a missing file. A delete exception is logged as
    /// a warning and never rethrown, so one locked file cannot abort a cleanup.
    /// </summary>
    private void TryDeleteAbs(string? abs)
    {
        if (string.IsNullOrEmpty(abs)) return;
        try { if (File.Exists(abs)) File.Delete(abs); }
        catch (Exception ex) { _logger.LogWarning(ex, "Cleanup: failed to delete file {Path}", abs); }
    }

    /// <summary>
    /// The stored path is resolved against the storage base by the resolver, and TryDeleteAbs
    /// handles an empty or null result.
    /// </summary>
    private void TryDeleteRel(string? rel)
    {
        var abs = _pathResolver.ToAbsolute(rel);
        TryDeleteAbs(abs);
    }

    /// <summary>
    /// Sends to every connection in the "all" group. Callers await it only after their own
    /// SaveChangesAsync, so clients hear of rows that are already gone.
    /// </summary>
    private Task EmitAsync(string method, object payload) =>
        _hub.Clients.Group("all").SendAsync(method, payload);

    /// <summary>
    /// Best-effort delete of the controller-side FITS originals for the given photos,
    /// grouped by controller. Non-blocking: on any failure (controller offline, busy, …)
    /// we log and continue — the local DB + artifacts are still removed.
    /// </summary>
    private async Task TryDeleteFromControllerAsync(IReadOnlyCollection<Photo> photos)
    {
        try
        {
            // Photos with a blank SourcePath, a path containing "://", or no bucket, session or
            // controller id are dropped. The controller id is reached through PhotoBucket.Session,
            // so callers must have those navigations loaded.
            var targets = photos
                .Where(p => !string.IsNullOrWhiteSpace(p.SourcePath) && !p.SourcePath!.Contains("://"))
                .Select(p => new { Path = p.SourcePath!, ControllerId = p.PhotoBucket?.Session?.TelescopeControllerId })
                .Where(x => x.ControllerId.HasValue);

            // One DeleteAsync call per controller, with duplicate paths removed. For example,
            // three photos on controller 1 sharing two paths and one photo on controller 2 produce
            // two calls, with two paths and one path.
            foreach (var g in targets.GroupBy(x => x.ControllerId!.Value))
            {
                var paths = g.Select(x => x.Path).Distinct().ToList();
                await _controllerDeletion.DeleteAsync(g.Key, paths);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cleanup: controller-side delete failed; local cleanup continues");
        }
    }

    /// <summary>
    /// Counts photos with query filters ignored, so soft-deleted photos still keep the bucket
    /// alive.
    /// </summary>
    private async Task DeleteBucketIfEmptyAsync(Guid bucketId)
    {
        var remaining = await _db.Photos.IgnoreQueryFilters()
            .CountAsync(p => p.PhotoBucketId == bucketId);
        if (remaining > 0) return;

        // A bucket still referenced as light input of a stack is kept even when it has no photos.
        var feedsStack = await _db.StackLightEntries.IgnoreQueryFilters()
            .AnyAsync(e => e.LightBucketId == bucketId);
        if (feedsStack)
        {
            _logger.LogDebug("Bucket {BucketId} is empty but still feeds a stack — leaving it for an explicit delete.", bucketId);
            return;
        }

        _logger.LogInformation("Bucket {BucketId} has no photos left — removing it", bucketId);
        // stackMode null is harmless here because no light entries exist. Controller deletion is
        // off since no photos remain, and the cascade may remove the session too.
        await CleanupBucketAsync(bucketId, stackMode: null, deleteFromController: false, cascadeEmptySession: true);
    }

    private async Task DeleteSessionIfEmptyAsync(Guid sessionId)
    {
        // Guid.Empty means there is no session to check.
        if (sessionId == Guid.Empty) return;

        var remaining = await _db.PhotoBuckets.IgnoreQueryFilters()
            .CountAsync(b => b.SessionId == sessionId);
        if (remaining > 0) return;

        var session = await _db.Sessions.IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.Id == sessionId);
        if (session == null) return;

        // A session referenced by a collaboration session row is kept even when it has no buckets.
        var hasConsolidation = await _db.CollaborationSessions.IgnoreQueryFilters()
            .AnyAsync(c => c.SessionId == sessionId);
        if (hasConsolidation)
        {
            _logger.LogDebug("Session {SessionId} is empty but linked to a collaboration project — keeping it.", sessionId);
            return;
        }

        // These bulk deletes run immediately in the database, outside the change tracker, so log
        // and project-link rows are gone before the session row is removed.
        await _db.CollaborationAutoUploadLogs.IgnoreQueryFilters()
            .Where(l => l.SessionId == sessionId)
            .ExecuteDeleteAsync();

        await _db.ProjectSessions
            .Where(x => x.SessionId == sessionId)
            .ExecuteDeleteAsync();

        _logger.LogInformation("Session {SessionId} has no buckets left — removing it", sessionId);
        _db.Sessions.Remove(session);
        await _db.SaveChangesAsync();

        await EmitAsync("SessionDeleted", new SessionDeletedEvent(sessionId));
    }

    /// <summary>
    /// Removes a bucket and every Photo it owns. Also clears any dark/flat/bias bucket
    /// references that pointed at it, removes its calibration master image, cascades
    /// empty Session afterwards if requested.
    /// </summary>
    public async Task CleanupBucketAsync(Guid id, string? stackMode, bool deleteFromController = false, bool cascadeEmptySession = true)
    {
        // Session is included so TryDeleteFromControllerAsync can resolve each photo's controller
        // id through the bucket.
        var bucket = await _db.PhotoBuckets.IgnoreQueryFilters()
            .Include(b => b.Photos)
            .Include(b => b.Session)
            .FirstOrDefaultAsync(b => b.Id == id);
        if (bucket == null) return;

        // The controller is asked once for the whole bucket, so each per-photo cleanup passes
        // false. Photo ids are copied to a list first because the Photos collection can change
        // while photos are removed. cascadeEmptyParents is false because this method removes the
        // bucket, and the session if asked, itself.
        if (deleteFromController) await TryDeleteFromControllerAsync(bucket.Photos.ToList());
        foreach (var pid in bucket.Photos.Select(p => p.Id).ToList())
        {
            await CleanupPhotoAsync(pid, deleteFromController: false, cascadeEmptyParents: false);
        }

        // Stacks that consume this bucket: either delete them ("cascade") or detach
        // the bucket's light entries and delete only stacks left without any.
        var lightStackIds = await _db.StackLightEntries.IgnoreQueryFilters()
            .Where(e => e.LightBucketId == id)
            .Select(e => e.StackId)
            .Distinct()
            .ToListAsync();
        // The comparison is case-insensitive, so "Cascade" also cascades. A null or any other
        // value takes the detach branch.
        if (lightStackIds.Count > 0)
        {
            if (StringComparer.OrdinalIgnoreCase.Compare(stackMode, "cascade") == 0)
            {
                // Caller asked to delete the stacks too → full per-stack cascade.
                foreach (var sid in lightStackIds) await CleanupStackAsync(sid);
            }
            else
            {
                // "detach" — or anything else.
                if (string.IsNullOrEmpty(stackMode))
                    _logger.LogWarning(
                        "CleanupBucketAsync({BucketId}): stackMode unset with {Count} light entr(ies); detaching.",
                        id, lightStackIds.Count);
                // Detach removes all of this bucket's light entries and saves, then deletes only
                // stacks with no entries left. For example, stack S fed by buckets A and B
                // survives deleting A, while stack T fed only by A is removed.
                var outstanding = await _db.StackLightEntries.IgnoreQueryFilters()
                    .Where(e => e.LightBucketId == id)
                    .ToListAsync();
                _db.StackLightEntries.RemoveRange(outstanding);
                await _db.SaveChangesAsync();
                foreach (var sid in lightStackIds)
                {
                    var remaining = await _db.StackLightEntries.IgnoreQueryFilters()
                        .CountAsync(e => e.StackId == sid);
                    if (remaining == 0)
                        await CleanupStackAsync(sid);
                }
            }
        }

        // Clear references to this bucket from other buckets and sessions.
        await _db.PhotoBuckets.IgnoreQueryFilters()
            .Where(b => b.DefaultDarkBucketId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.DefaultDarkBucketId, (Guid?)null));
        await _db.PhotoBuckets.IgnoreQueryFilters()
            .Where(b => b.DefaultFlatBucketId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.DefaultFlatBucketId, (Guid?)null));
        await _db.PhotoBuckets.IgnoreQueryFilters()
            .Where(b => b.MasterBiasBucketId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.MasterBiasBucketId, (Guid?)null));
        await _db.Sessions.IgnoreQueryFilters()
            .Where(s => s.DefaultBiasBucketId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.DefaultBiasBucketId, (Guid?)null));

        // The master file and a sibling thumbnail are deleted. A master at path P also has P +
        // ".thumb.jpg" removed, computed from the absolute path.
        if (!string.IsNullOrEmpty(bucket.MasterPath))
        {
            TryDeleteRel(bucket.MasterPath);
            var abs = _pathResolver.ToAbsolute(bucket.MasterPath);
            if (abs != null) TryDeleteAbs(abs + ".thumb.jpg");
        }

        // The session id is read before removal, for the event and the empty-session check.
        var sessionId = bucket.SessionId;
        _db.PhotoBuckets.Remove(bucket);
        await _db.SaveChangesAsync();

        // SessionDeleted is always false in this event; if the cascade then removes the session, a
        // separate SessionDeleted event follows.
        await EmitAsync("PhotoBucketDeleted", new PhotoBucketDeletedEvent(id, sessionId, SessionDeleted: false));

        if (cascadeEmptySession)
            await DeleteSessionIfEmptyAsync(sessionId);
    }

    /// <summary>
    /// Removes a Session and everything that hangs off it.
    /// </summary>
    public async Task CleanupSessionAsync(Guid id, string? stackMode)
    {
        var session = await _db.Sessions.IgnoreQueryFilters()
            .Include(s => s.PhotoBuckets)
            .FirstOrDefaultAsync(s => s.Id == id);
        if (session == null) return;

        // Buckets are cleaned with cascadeEmptySession false because this method removes the
        // session itself after the loop. Otherwise the last bucket would trigger a second removal
        // and a second event. Controller originals are never deleted on this path.
        foreach (var bid in session.PhotoBuckets.Select(b => b.Id).ToList())
        {
            await CleanupBucketAsync(bid, stackMode, deleteFromController: false, cascadeEmptySession: false);
        }

        await _db.CollaborationAutoUploadLogs.IgnoreQueryFilters()
            .Where(l => l.SessionId == id)
            .ExecuteDeleteAsync();

        await _db.ProjectSessions
            .Where(x => x.SessionId == id)
            .ExecuteDeleteAsync();

        // The session entity loaded at the start is still tracked, so Remove and save delete its
        // row after its buckets are gone.
        _db.Sessions.Remove(session);
        await _db.SaveChangesAsync();

        await EmitAsync("SessionDeleted", new SessionDeletedEvent(id));
    }

    /// <summary>
    /// Removes a space object, its soft-deleted projects, sessions, processed
    /// photos and on-disk files. <paramref name="ct"/> applies to the project cleanup.
    /// </summary>
    public async Task CleanupSpaceObjectAsync(Guid id, string? stackMode, CancellationToken ct = default)
    {
        var obj = await _db.SpaceObjects.IgnoreQueryFilters()
            .Include(o => o.Sessions)
            .FirstOrDefaultAsync(o => o.Id == id);
        if (obj == null) return;

        // Projects associés à l'objet (soft-deleted préalablement par l'endpoint parent).
        // On les supprime physiquement ici pour que, si l'objet est hard-supprimé,
        // aucun projet ne reste orphelin.
        var projectObjectIds = await _db.ImagingProjects
            .IgnoreQueryFilters()
            .Where(x => x.IsDeleted && x.Targets.Any(t => t.SpaceObjectId == id))
            .Select(x => x.Id)
            .ToListAsync(ct);
        foreach (var pid in projectObjectIds)
            await CleanupProjectAsync(pid, ct);

        // Cleanup sessions (and their buckets/photos/stacks).
        foreach (var sid in obj.Sessions.Select(s => s.Id).ToList())
            await CleanupSessionAsync(sid, stackMode);

        // For each processed photo linked to the object, its FITS, full-resolution PNG, HD PNG and
        // thumbnail files are deleted.
        var processed = await _db.ProcessedPhotos
            .IgnoreQueryFilters()
            .Where(p => p.SpaceObjectId == id)
            .ToListAsync();
        foreach (var p in processed)
        {
            TryDeleteRel(p.FitsPath);
            TryDeleteRel(p.FullResPngPath);
            TryDeleteRel(p.HdPngPath);
            TryDeleteRel(p.ThumbnailPath);
        }

        // CollaborationProject.TargetSpaceObjectId has no FK constraint — clear it manually.
        await _db.CollaborationProjects
            .Where(p => p.TargetSpaceObjectId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.TargetSpaceObjectId, (Guid?)null));

        // The object is read again without includes after the nested cleanups and their saves. If
        // the row is no longer found, nothing is removed and no event is sent.
        obj = await _db.SpaceObjects.IgnoreQueryFilters()
            .FirstOrDefaultAsync(o => o.Id == id);
        if (obj == null) return;
        _db.SpaceObjects.Remove(obj);
        await _db.SaveChangesAsync();
        await EmitAsync("SpaceObjectDeleted", new SpaceObjectDeletedEvent(id));
    }

    /// <summary>
    /// Hard-deletes a soft-deleted Imaging Project and its direct dependent rows,
    /// after waiting until none of its executions is still active.
    /// </summary>
    public async Task CleanupProjectAsync(Guid id, CancellationToken ct)
    {
        // Only IsDeleted is projected, so no project entity is tracked before the bulk deletes.
        var project = await _db.ImagingProjects.IgnoreQueryFilters()
            .Where(x => x.Id == id)
            .Select(x => new { x.IsDeleted })
            .FirstOrDefaultAsync(ct);
        if (project is null) return;
        if (!project.IsDeleted)
        {
            _logger.LogWarning("Cleanup refused to hard-delete visible Project {ProjectId}; soft deletion is required first", id);
            return;
        }

        // Wait for active executions to finish before deleting.
        while (await _db.ProjectExecutions.AnyAsync(x =>
                   x.ProjectId == id &&
                   x.Status != ProjectExecutionStatus.Succeeded &&
                   x.Status != ProjectExecutionStatus.Failed &&
                   x.Status != ProjectExecutionStatus.Canceled &&
                   x.Status != ProjectExecutionStatus.Preempted, ct))
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            _db.ChangeTracker.Clear();
        }

        // Children go before parents. Intents and execution goals are matched through Execution,
        // and constraints, channel goals and mosaic panels through Target. If executions or
        // targets were deleted first, these filters would no longer match their rows.
        await _db.ProjectSessions.Where(x => x.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectFrameAssessments.Where(x => x.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectCaptureIntents.Where(x => x.Execution.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectExecutionGoals.Where(x => x.Execution.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectExecutions.Where(x => x.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectConstraints.Where(x => x.Target.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectChannelGoals.Where(x => x.Target.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectMosaicPanels.Where(x => x.Target.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectTelescopeAssignments.Where(x => x.ProjectId == id).ExecuteDeleteAsync(ct);
        await _db.ProjectTargets.Where(x => x.ProjectId == id).ExecuteDeleteAsync(ct);
        // The project row goes last, and no hub event is sent for projects.
        await _db.ImagingProjects.IgnoreQueryFilters().Where(x => x.Id == id).ExecuteDeleteAsync(ct);
        _logger.LogInformation("Cleanup: Project {ProjectId} accounting and definition rows removed", id);
    }

    /// <summary>
    /// Removes a stack's result file, work directory, processed-photo files and share previews,
    /// then the stack row, and emits StackDeleted. Result photos are loaded with their shares so
    /// their preview files can be found.
    /// </summary>
    public async Task CleanupStackAsync(Guid id)
    {
        var stack = await _db.Stacks.IgnoreQueryFilters()
            .Include(s => s.ResultPhotos).ThenInclude(p => p.Shares)
            .Include(s => s.ProcessedPhotos)
            .Include(s => s.Shares)
            .FirstOrDefaultAsync(s => s.Id == id);
        if (stack == null) return;

        // The work directory is removed by SirilProcessingService.CleanUpStackWorkDir under the
        // storage base path.
        TryDeleteRel(stack.ResultPath);
        // Remove the stack's work directory as well.
        SirilProcessingService.CleanUpStackWorkDir(_pathResolver.BasePath, id, _logger, false);

        foreach (var p in stack.ProcessedPhotos)
        {
            TryDeleteRel(p.FitsPath);
            TryDeleteRel(p.FullResPngPath);
            TryDeleteRel(p.HdPngPath);
            TryDeleteRel(p.ThumbnailPath);
        }

        // Preview files are found from share tokens: BasePath/.share-previews/<token>.jpg, for
        // shares on the stack itself and on each of its result photos.
        foreach (var s in stack.Shares)
            TryDeleteAbs(SharePreviewPath(s.Token));
        foreach (var p in stack.ResultPhotos)
        {
            foreach (var s in p.Shares)
                TryDeleteAbs(SharePreviewPath(s.Token));
        }

        // Only the stack entity is removed through the context here; its files were deleted before
        // the save.
        _db.Stacks.Remove(stack);
        await _db.SaveChangesAsync();

        await EmitAsync("StackDeleted", new StackDeletedEvent(id));
    }
}
