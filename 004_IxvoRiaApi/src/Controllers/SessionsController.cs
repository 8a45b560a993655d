using IxvoRia.Api.DTOs;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using IxvoRia.Api.Hubs;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/sessions")]
public class SessionsController : ControllerBase
{
    private readonly IxvoRiaDbContext db;
    private readonly IFileDownloadService downloadService;
    private readonly IHubContext<IxvoRiaHub> hubContext;
    private readonly IStoragePathResolver pathResolver;
    private readonly ILogger<SessionsController> logger;
    // Optional so test harnesses constructing the controller directly keep
    // compiling — the DI container always supplies them in production.
    private readonly ProjectFrameAssessmentCoordinator? projectAssessments;
    private readonly ProjectCaptureAttributionCoordinator? projectAttribution;
    private readonly IProjectProgressInvalidator? projectProgress;

    public SessionsController(
        IxvoRiaDbContext db,
        IFileDownloadService downloadService,
        IHubContext<IxvoRiaHub> hubContext,
        IStoragePathResolver pathResolver,
        ILogger<SessionsController> logger,
        ProjectFrameAssessmentCoordinator? projectAssessments = null,
        ProjectCaptureAttributionCoordinator? projectAttribution = null,
        IProjectProgressInvalidator? projectProgress = null)
    {
        this.db = db;
        this.downloadService = downloadService;
        this.hubContext = hubContext;
        this.pathResolver = pathResolver;
        this.logger = logger;
        this.projectAssessments = projectAssessments;
        this.projectAttribution = projectAttribution;
        this.projectProgress = projectProgress;
    }

    /// <summary>
    /// Channel info keyed by channel id, used to map the buckets of the supplied sessions.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, ChannelInfo>> BuildChannelLookupAsync(
        IEnumerable<Session> sessions,
        CancellationToken ct = default) =>
        db.LoadChannelInfoMapAsync(ct);

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] Guid? spaceObjectId, [FromQuery] SessionStatus? status)
    {
        var query = db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets)
                .ThenInclude(b => b.Photos)
            .AsQueryable();

        if (spaceObjectId.HasValue)
            query = query.Where(s => s.SpaceObjectId == spaceObjectId.Value);
        if (status.HasValue)
            query = query.Where(s => s.Status == status.Value);

        var sessions = await query.OrderByDescending(s => s.StartedAt).ToListAsync();
        var channels = await BuildChannelLookupAsync(sessions);

        return Ok(sessions.Select(s => MapSession(s, channels)).ToList());
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var session = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets)
                .ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (session is null) return NotFound();

        var channels = await BuildChannelLookupAsync(new[] { session });

        return Ok(MapSession(
            session,
            channels,
            await LoadBiasBookmarkAsync(session.DefaultBiasBucketId),
            await LoadSessionBiasAssignmentsAsync(session.Id)));
    }

    [HttpPost("{id:guid}/complete")]
    public async Task<IActionResult> Complete(Guid id, [FromBody] CompleteSessionRequest? request)
    {
        var session = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets)
                .ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (session is null) return NotFound();
        // A session inside a collaboration is each member's own: no member
        // may act for another, as a collaborator or as the host.
        if (CollaborationLockGuard.IsLocked(session))
            return CollaborationLockGuard.LockedResult();
        // Completing twice is rejected so the first CompletedAt is not overwritten.
        if (session.Status == SessionStatus.Completed)
            return BadRequest(new { error = "Session is already completed" });

        session.Status = SessionStatus.Completed;
        session.CompletedAt = DateTimeOffset.UtcNow;
        if (request?.Notes is not null)
            session.Notes = request.Notes;

        // Saved before the broadcast so clients that refetch on the event read the new state.
        await db.SaveChangesAsync();

        await hubContext.Clients.Group("all").SendAsync("SessionUpdated",
            new SessionUpdatedEvent(session.Id, session.Status.ToString(), session.CompletedAt));

        var channels = await BuildChannelLookupAsync(new[] { session });

        return Ok(MapSession(session, channels));
    }

    /// <summary>
    /// Reverse of /complete. Clears CompletedAt and puts the session
    /// back to Shooting so the watcher can drain anything that
    /// landed while it was closed and the UI keeps treating it as
    /// live until the operator marks it complete again. Idempotent
    /// on an already-Shooting session — returns BadRequest so the UI
    /// can silently swallow the noop.
    /// </summary>
    [HttpPost("{id:guid}/resume")]
    public async Task<IActionResult> Resume(Guid id)
    {
        var session = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets)
                .ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (session is null) return NotFound();
        // A session inside a collaboration is each member's own: no member
        // may act for another, as a collaborator or as the host.
        if (CollaborationLockGuard.IsLocked(session))
            return CollaborationLockGuard.LockedResult();
        // Resume is only allowed on a session that is not already Shooting.
        if (session.Status == SessionStatus.Shooting)
            return BadRequest(new { error = "Session is already active." });

        session.Status = SessionStatus.Shooting;
        // CompletedAt is cleared so a resumed session is not reported as finished.
        session.CompletedAt = null;

        await db.SaveChangesAsync();

        await hubContext.Clients.Group("all").SendAsync("SessionUpdated",
            new SessionUpdatedEvent(session.Id, session.Status.ToString(), session.CompletedAt));

        logger.LogInformation("Resumed session {Id}", id);

        var channels = await BuildChannelLookupAsync(new[] { session });

        return Ok(MapSession(session, channels));
    }

    /// <summary>
    /// Merges an independently-created source session into the target session the
    /// user dropped it onto: the source's capture buckets (matched by photo type,
    /// channel, exposure, temperature and gain) fold into matching target buckets, its
    /// unmatched buckets move over, then the now-empty source session is removed.
    /// </summary>
    [HttpPost("{id:guid}/merge")]
    public async Task<IActionResult> Merge(Guid id, [FromBody] MergeSessionRequest request)
    {
        var target = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == id);
        if (target is null) return NotFound();

        var source = await db.Sessions
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == request.SourceSessionId);
        if (source is null) return NotFound(new { error = "Source session not found." });

        if (source.Id == target.Id)
            return BadRequest(new { error = "Cannot merge a session into itself." });
        if (source.TelescopeId != target.TelescopeId)
            return BadRequest(new { error = "Sessions must belong to the same telescope." });
        if (CollaborationLockGuard.IsLocked(target)) return CollaborationLockGuard.LockedResult();
        if (CollaborationLockGuard.IsLocked(source)) return CollaborationLockGuard.LockedResult();

        var photosToRelocate = new List<Photo>();

        // ToList snapshots the collection because matched source buckets are removed from the
        // context while the loop runs.
        foreach (var srcBucket in source.PhotoBuckets.ToList())
        {
            // A source bucket folds into a target bucket only when all five capture settings are
            // equal; any difference moves it over as a separate bucket.
            var tgtBucket = target.PhotoBuckets.FirstOrDefault(b =>
                b.PhotoType == srcBucket.PhotoType
                && b.ChannelId == srcBucket.ChannelId
                && b.ExposureSeconds == srcBucket.ExposureSeconds
                && b.Temperature == srcBucket.Temperature
                && b.Gain == srcBucket.Gain);

            if (tgtBucket is not null)
            {
                // The photos are repointed before their old bucket is removed, so they survive the
                // bucket's deletion.
                foreach (var photo in srcBucket.Photos.ToList())
                {
                    photo.PhotoBucketId = tgtBucket.Id;
                    photo.PhotoBucket = tgtBucket;
                    photosToRelocate.Add(photo);
                }

                // The merged time span is widened to cover both buckets. For example, target
                // 22:00–23:00 and source 21:30–22:40 give 21:30–23:00.
                if (srcBucket.StartedAt is not null &&
                    (tgtBucket.StartedAt is null || srcBucket.StartedAt < tgtBucket.StartedAt))
                    tgtBucket.StartedAt = srcBucket.StartedAt;
                if (srcBucket.EndedAt is not null &&
                    (tgtBucket.EndedAt is null || srcBucket.EndedAt > tgtBucket.EndedAt))
                    tgtBucket.EndedAt = srcBucket.EndedAt;

                // A dark or flat bookmark already set on the target wins; the source's bookmark
                // only fills an empty slot.
                tgtBucket.DefaultDarkBucketId ??= srcBucket.DefaultDarkBucketId;
                tgtBucket.DefaultFlatBucketId ??= srcBucket.DefaultFlatBucketId;

                db.PhotoBuckets.Remove(srcBucket);
            }
            else
            {
                srcBucket.SessionId = target.Id;
                srcBucket.Session = target;
                foreach (var photo in srcBucket.Photos)
                {
                    photo.PhotoBucket = srcBucket;
                    photosToRelocate.Add(photo);
                }
            }
        }

        // The merged session starts at the earlier of the two start times.
        if (source.StartedAt < target.StartedAt)
            target.StartedAt = source.StartedAt;

        target.DefaultBiasBucketId ??= source.DefaultBiasBucketId;

        // The source's project holds relink to the surviving target. A target
        // the surviving session already holds is not added a second time.
        var sourceProjectLinks = await db.ProjectSessions
            .Where(x => x.SessionId == source.Id)
            .ToListAsync();
        var targetTargets = (await db.ProjectSessions
            .Where(x => x.SessionId == target.Id)
            .Select(x => x.TargetId)
            .ToListAsync()).ToHashSet();
        foreach (var link in sourceProjectLinks)
        {
            // HashSet.Add returns false for a target the survivor already holds, so each target
            // gets at most one link row.
            if (targetTargets.Add(link.TargetId))
            {
                db.ProjectSessions.Add(new Models.Projects.ProjectSession
                {
                    ProjectId = link.ProjectId,
                    TargetId = link.TargetId,
                    SessionId = target.Id,
                    FirstExecutionId = link.FirstExecutionId,
                    LinkedAt = link.LinkedAt,
                });
            }
            // The source session's row goes no matter what — it's deleted
            // just below.
            db.ProjectSessions.Remove(link);
        }

        db.Sessions.Remove(source);

        // Files are moved before the save and each failure is only logged, so one photo that
        // cannot be moved does not roll back the whole merge.
        foreach (var photo in photosToRelocate)
        {
            try { downloadService.RelocatePhotoFile(photo); }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Relocate failed for photo {Id}", photo.Id);
            }
        }

        await db.SaveChangesAsync();

        // Distinct guards against the same photo being added to the list more than once.
        var movedPhotoIds = photosToRelocate
            .Select(p => p.Id)
            .Distinct()
            .ToArray();
        // The relocated photos changed session, and the source session's
        // grouping is gone.
        if (projectAttribution is not null)
            await projectAttribution.ReconcileAfterMetadataAsync(movedPhotoIds, HttpContext.RequestAborted);
        if (projectAssessments is not null)
            await projectAssessments.EvaluatePhotosAsync(movedPhotoIds, HttpContext.RequestAborted);
        if (projectProgress is not null)
            await projectProgress.InvalidateSessionAsync(target.Id, HttpContext.RequestAborted);

        await hubContext.Clients.Group("all")
            .SendAsync("SessionDeleted", new SessionDeletedEvent(source.Id));

        await hubContext.Clients.Group("all")
            .SendAsync("SessionUpdated", new SessionUpdatedEvent(target.Id, target.Status.ToString(), target.CompletedAt));

        logger.LogInformation("Merged session {SourceId} into {TargetId}", source.Id, target.Id);

        // Reloaded from the database so the response reflects the saved bucket and photo layout
        // rather than the tracked objects edited above.
        var updated = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets)
                .ThenInclude(b => b.Photos)
            .FirstAsync(s => s.Id == id);

        var channels = await BuildChannelLookupAsync(new[] { updated });

        return Ok(MapSession(updated, channels));
    }

    [HttpPost("{id:guid}/reindex")]
    public async Task<IActionResult> Reindex(Guid id, CancellationToken ct)
    {
        var session = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (session is null) return NotFound();
        if (CollaborationLockGuard.IsLocked(session)) return CollaborationLockGuard.LockedResult();

        // Reset every photo's metadata status so the indexer picks it up again
        foreach (var photo in session.PhotoBuckets.SelectMany(b => b.Photos))
        {
            // Only photos not already at None are written, so untouched rows do not produce
            // updates.
            if (photo.MetadataStatus != MetadataStatus.None)
                photo.MetadataStatus = MetadataStatus.None;
        }

        session.ReindexRequestedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        // Assessments run after the save so they see the reset metadata status.
        if (projectAssessments is not null)
            await projectAssessments.EvaluatePhotosAsync(
                session.PhotoBuckets.SelectMany(b => b.Photos).Select(p => p.Id), ct);

        logger.LogInformation("Reindex requested for session {Id}", id);

        var channels = await BuildChannelLookupAsync(new[] { session }, ct);

        return Ok(MapSession(session, channels));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(
        Guid id,
        [FromQuery] string stackMode,
        [FromServices] ITaskQueue taskQueue)
    {
        var session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == id);
        if (session is null)
            return NotFound(new { error = "That session no longer exists." });
        // A session inside a collaboration is each member's own: no member
        // may act for another, as a collaborator or as the host.
        if (CollaborationLockGuard.IsLocked(session))
            return CollaborationLockGuard.LockedResult();

        // Soft-delete everything first so the UI responds instantly regardless
        // of how much bulk data has to go; the files are removed in the background.
        var photoIds = await db.Photos
            .Where(p => p.PhotoBucket != null && p.PhotoBucket.SessionId == id
                                              && p.PhotoBucket.PhotoType != PhotoType.Bias
                                              && p.Metadata != null
                                              && p.Metadata.RaDegrees != null
                                              && p.Metadata.DecDegrees != null)
            .OrderByDescending(p => p.PhotoBucket!.PhotoType == PhotoType.Light)
            .ThenByDescending(p => p.StarCount ?? -1)
            .ThenByDescending(p => p.CapturedAt)
            .ThenBy(p => p.Id)
            .Select(p => p.Id)
            .ToListAsync();

        // Stacks that read one of this session's buckets.
        var photoBuckets = await db.Stacks
            .Where(s => s.LightEntries.Any(e => e.LightBucket.SessionId == id))
            .Select(s => new { StackId = s.Id, s.Name })
            .ToListAsync();

        var now = DateTimeOffset.UtcNow;

        // These ExecuteUpdate calls run straight against the database and bypass the change
        // tracker, so each one takes effect on its own and none waits for SaveChangesAsync.
        await db.Photos
            .Where(p => p.PhotoBucket != null && p.PhotoBucket.SessionId == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.IsDeleted, true)
                .SetProperty(p => p.DeletedAt, now));

        await db.PhotoBuckets
            .Where(b => b.SessionId == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(b => b.IsDeleted, true)
                .SetProperty(b => b.DeletedAt, now));

        await db.Sessions
            .Where(x => x.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.DeletedAt, now));

        // Only "cascade" deletes those stacks; any other mode leaves them for the cleanup job,
        // which detaches this session's entries and keeps stacks that still have others.
        var stackIds = photoBuckets.Select(p => p.StackId).ToList();
        if (string.Equals(stackMode, "cascade", StringComparison.OrdinalIgnoreCase))
            await db.Stacks
                .Where(s => stackIds.Contains(s.Id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.IsDeleted, true)
                    .SetProperty(x => x.DeletedAt, now));

        // Project holds pinned to this session fall back to target-level — the
        // session no longer contributes, so its executions belong unpinned
        // under their targets again rather than vanishing.
        var penalty = await db.ProjectSessions
            .Where(x => x.SessionId == id)
            .Select(x => new { x.ProjectId, x.TargetId })
            .ToListAsync();

        await db.ProjectSessions
            .Where(x => x.SessionId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.SessionId, (Guid?)null));

        await db.SaveChangesAsync();

        await hubContext.Clients.Group("all")
            .SendAsync("SessionDeleted", new SessionDeletedEvent(id));

        // Progress is invalidated once per distinct project, even when several links share one.
        if (projectProgress is not null)
        {
            foreach (var channel in penalty.Select(x => x.ProjectId).Distinct())
                await projectProgress.InvalidateAsync(channel, HttpContext.RequestAborted);
        }

        // The files go in the EntityCleanup task, keyed "Session:<id>" as its recovery pass expects.
        await taskQueue.EnqueueAsync("EntityCleanup", "Deleting session",
            new CleanupJob("Session", id, stackMode), $"Session:{id}");

        // 202 tells the client that the rows are hidden now and the files are removed later by the
        // queued job.
        return Accepted();
    }

    /// <summary>
    /// Drag-and-drop upload from outside the configured network stack
    /// path. The UI streams the dragged files as multipart; we spool
    /// them under <c>{BasePath}/uploads/{uploadId}/</c> and enqueue an
    /// unpack job with a manual-upload payload pre-bound to the
    /// requested telescope + space object.
    ///
    /// {spaceObjectId, spaceObjectName} is optional. Send at most ONE:
    /// an existing id wins, a typed name is find-or-created at upload
    /// time so the background unpacker doesn't have to.
    /// </summary>
    [HttpPost("manual-upload")]
    [DisableRequestSizeLimit]
    public async Task<IActionResult> ManualUpload(
        [FromForm] Guid telescopeId,
        [FromForm] Guid? spaceObjectId,
        [FromForm] string? spaceObjectName,
        [FromServices] ITaskQueue taskQueue,
        CancellationToken ct)
    {
        var telescope = await db.Telescopes.FindAsync(new object[] { telescopeId }, ct);
        if (telescope is null)
            return BadRequest(new { error = "Telescope not found" });

        SpaceObject? explicitObject = null;
        // An explicit id takes precedence; a typed name is only looked at when no id was sent.
        if (spaceObjectId is Guid objectId)
        {
            explicitObject = await db.SpaceObjects.FindAsync(new object[] { objectId }, ct);
            if (explicitObject is null)
                return BadRequest(new { error = "Space object not found" });
        }
        else if (!string.IsNullOrWhiteSpace(spaceObjectName))
        {
            // Reuse an existing row when the name matches case-insensitively,
            // or create a fresh one.
            var name = spaceObjectName.Trim();
            // Matching compares both sides lowercased, so "M31" and "m31" resolve to the same row
            // instead of creating a duplicate.
            explicitObject = await db.SpaceObjects.FirstOrDefaultAsync(
                o => o.Name.ToLower() == name.ToLower(), ct);
            if (explicitObject is null)
            {
                explicitObject = new SpaceObject { Name = name };
                db.SpaceObjects.Add(explicitObject);
                // Saved at once so the new row has its Id for the manifest and the queued job, and
                // its CreatedAt for the event.
                await db.SaveChangesAsync(ct);
                await hubContext.Clients.Group("all")
                    .SendAsync("SpaceObjectCreated",
                        new SpaceObjectCreatedEvent(explicitObject.Id, explicitObject.Name,
                            null, null, explicitObject.CreatedAt, 0, 0), ct);
            }
        }

        // Checked only after a named object may already have been created, so a request without
        // files can still leave a new space object behind.
        var files = Request.Form.Files;
        if (files.Count == 0)
            return BadRequest(new { error = "No files uploaded" });

        var uploadId = Guid.NewGuid();
        // Spool under the configured storage base path so the unpacker can
        // walk the contents directly.
        var tempDir = Path.Combine(pathResolver.BasePath, "uploads", uploadId.ToString());
        Directory.CreateDirectory(tempDir);

        // Stream each part straight to disk under its bare file name.
        // No buffering — large uploads would otherwise spike memory
        // linearly with file count.
        try
        {
            foreach (var file in files)
            {
                // Path.GetFileName drops any directory part the client sent, so every part lands
                // directly inside tempDir.
                var safeName = Path.GetFileName(file.FileName);
                // Parts with no usable name or a leading dot are skipped. They still count in
                // files.Count, which is used in the job title and the response.
                if (string.IsNullOrEmpty(safeName) || safeName.StartsWith('.'))
                    continue;
                var target = Path.Combine(tempDir, safeName);
                // File.Create truncates an existing file, so two parts with the same bare name
                // leave only the last one on disk.
                await using var fs = System.IO.File.Create(target);
                await file.CopyToAsync(fs, ct);
            }

            // Manifest travels alongside the data so out-of-band drag-and-drop
            // uploads can be found and recovered later.
            var manifest = new UploadManifest(uploadId, telescopeId, explicitObject?.Id, null, DateTimeOffset.UtcNow);
            var manifestPath = Path.Combine(tempDir, "manifest.json");
            await System.IO.File.WriteAllTextAsync(
                manifestPath,
                System.Text.Json.JsonSerializer.Serialize(manifest),
                ct);
        }
        catch (Exception ex)
        {
            // Spool aborted (client disconnect, disk full, parser blew
            // up) — nuke the half-empty upload directory so it doesn't
            // linger as a phantom for the next reindex sweep.
            logger.LogWarning(ex, "Manual upload {UploadId}: spool failed; cleaning up", uploadId);
            // Cleanup failures are swallowed so the original spool exception is the one rethrown
            // to the caller.
            try { Directory.Delete(tempDir, recursive: true); } catch { /* best effort */ }
            throw;
        }

        // Enqueued only after every file and the manifest are on disk, so the unpacker never sees
        // a partly written directory.
        await taskQueue.EnqueueAsync(
            "UnpackArchive",
            $"Unpacking {files.Count} uploaded file(s)",
            new ManualUploadJob(
                UploadId: uploadId,
                TempDirAbs: tempDir,
                TelescopeId: telescopeId,
                SpaceObjectId: explicitObject?.Id,
                SpaceObjectName: null),
            correlationId: uploadId.ToString(),
            lane: null, ct: ct);

        logger.LogInformation("Manual upload {UploadId}: spooled {FileCount} file(s); queued for unpack",
            uploadId, files.Count);

        return Accepted(new { uploadId, fileCount = files.Count });
    }

    [HttpPost("{id:guid}/queue-download")]
    public async Task<IActionResult> QueueDownload(Guid id)
    {
        var session = await db.Sessions
            .Include(s => s.PhotoBuckets)
                .ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (session is null) return NotFound();
        if (CollaborationLockGuard.IsLocked(session)) return CollaborationLockGuard.LockedResult();

        var photos = session.PhotoBuckets
            .SelectMany(b => b.Photos)
            .Where(p => p.DownloadStatus == DownloadStatus.Pending || p.DownloadStatus == DownloadStatus.Failed)
            .ToList();

        foreach (var photo in photos)
        {
            photo.DownloadStatus = DownloadStatus.Queued;
            photo.ErrorMessage = null;
        }

        // Saved before enqueueing so the download worker finds each photo already marked Queued
        // with its old error cleared.
        await db.SaveChangesAsync();

        foreach (var photo in photos)
            downloadService.Enqueue(photo.Id);

        return Ok(new { queued = photos.Count });
    }

    /// <summary>
    /// Representative sky position for the session's target — the mount pointing of the
    /// light frame with the most stars. Absent while no light frame carries coordinates,
    /// which means the frames have not been downloaded and indexed yet.
    /// </summary>
    [HttpGet("{id:guid}/reference-coordinates")]
    public async Task<IActionResult> GetReferenceCoordinates(Guid id, CancellationToken ct)
    {
        // The session is checked separately so a missing session and a session with no usable
        // frame return different errors.
        if (!await db.Sessions.AnyAsync(s => s.Id == id, ct))
            return NotFound(new { error = "That session no longer exists." });

        var reference = await (
            from p in db.Photos
            where p.PhotoBucket != null
                && p.PhotoBucket.SessionId == id
                && p.PhotoBucket.PhotoType == PhotoType.Light
                && p.Metadata != null
                && p.Metadata.RaDegrees != null
                && p.Metadata.DecDegrees != null
            orderby (p.StarCount ?? -1) descending, p.CapturedAt descending, p.Id
            select new
            {
                p.Id,
                p.FileName,
                p.StarCount,
                p.CapturedAt,
                Ra = p.Metadata!.RaDegrees!.Value,
                Dec = p.Metadata!.DecDegrees!.Value,
            }).FirstOrDefaultAsync(ct);

        if (reference is null)
        {
            return NotFound(new
            {
                error = "No light frame in this session carries coordinates. They appear once the frames have been "
                    + "downloaded and indexed."
            });
        }

        // RA is stored in degrees and returned in hours, at 15 degrees per hour. For example, 180°
        // becomes 12h. Dec stays in degrees.
        return Ok(new SessionReferenceCoordinatesDto(
            reference.Id, reference.FileName, reference.Ra / 15.0, reference.Dec,
            reference.StarCount, reference.CapturedAt));
    }

    [HttpGet("{id:guid}/photo-buckets")]
    public async Task<IActionResult> GetPhotoBuckets(Guid id)
    {
        var session = await db.Sessions.FindAsync(id);
        if (session is null) return NotFound();

        var buckets = await db.PhotoBuckets
            .Include(b => b.Photos)
                .ThenInclude(p => p.Metadata)
            .Where(b => b.SessionId == id)
            .OrderBy(b => b.PhotoType)
            .ThenBy(b => b.Filter)
            .ToListAsync();

        // Resolve every dark/flat bookmark the session's buckets point at in
        // one round trip instead of N — several lights can share a bookmark.
        var bookmarkIds = buckets
            .SelectMany(b => new Guid?[] { b.DefaultDarkBucketId, b.DefaultFlatBucketId })
            .Where(static a => a.HasValue)
            .Select(static c => c!.Value)
            .Distinct()
            .ToList();

        // An empty id list skips the query entirely and uses an empty map.
        var bookmarkBuckets = bookmarkIds.Count == 0
            ? new Dictionary<Guid, PhotoBucket>()
            : await db.PhotoBuckets
                .Include(b => b.Photos)
                .Include(b => b.Session)
                    .ThenInclude(s => s!.Telescope)
                .Where(b => bookmarkIds.Contains(b.Id))
                .ToDictionaryAsync(static b => b.Id);

        var channels = await db.LoadChannelInfoMapAsync();

        var result = buckets.Select(b => SessionViewMapper.MapBucket(b, session.TelescopeId, bookmarkBuckets, channels, pathResolver)).ToList();

        return Ok(result);
    }

    [HttpPut("{id:guid}/default-bias")]
    public async Task<IActionResult> SetDefaultBias(Guid id, [FromBody] SetDefaultBiasRequest request)
    {
        var session = await db.Sessions.FindAsync(id);
        if (session is null) return NotFound();
        // A session inside a collaboration is each member's own: no member
        // may act for another, as a collaborator or as the host.
        if (CollaborationLockGuard.IsLocked(session))
            return CollaborationLockGuard.LockedResult();

        // A null id clears the default bias; any other id must point at an existing bucket of type
        // Bias.
        if (request.BiasBucketId is not null)
        {
            var bucket = await db.PhotoBuckets.FindAsync(request.BiasBucketId);
            if (bucket is null) return BadRequest(new { error = "Bias bucket not found" });
            if (bucket.PhotoType != PhotoType.Bias)
                return BadRequest(new { error = "Specified bucket is not of type Bias" });
        }

        session.DefaultBiasBucketId = request.BiasBucketId;
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Set or clear the per-session bias override scoped to a single light-frame gain.
    /// Send <c>bucketId = null</c> to clear; any other id upserts the row matching
    /// (sessionId, gain).
    /// </summary>
    [HttpPut("{id:guid}/bias-assignment")]
    public async Task<IActionResult> SetBiasForGain(Guid id, [FromBody] SetSessionBiasForGainRequest request)
    {
        var session = await db.Sessions.FindAsync(id);
        if (session is null) return NotFound();
        // A session inside a collaboration is each member's own: no member
        // may act for another, as a collaborator or as the host.
        if (CollaborationLockGuard.IsLocked(session))
            return CollaborationLockGuard.LockedResult();

        // At most one assignment is expected for each session and gain pair; this lookup decides
        // between updating that row and adding a new one.
        var existing = await db.SessionBiasAssignments
            .FirstOrDefaultAsync(a => a.SessionId == id && a.Gain == request.Gain);

        // Clearing a gain that has no row still returns NoContent, so clearing twice is harmless.
        if (request.BucketId is null)
        {
            if (existing is not null)
            {
                db.SessionBiasAssignments.Remove(existing);
                await db.SaveChangesAsync();
            }
            return NoContent();
        }

        var bias = await db.PhotoBuckets.FindAsync(request.BucketId.Value);
        if (bias is null) return BadRequest(new { error = "Bias bucket not found" });
        if (bias.PhotoType != PhotoType.Bias)
            return BadRequest(new { error = "Specified bucket is not of type Bias" });

        if (existing is not null)
        {
            existing.BiasBucketId = request.BucketId.Value;
        }
        else
        {
            db.SessionBiasAssignments.Add(new SessionBiasAssignment
            {
                SessionId = id,
                Gain = request.Gain,
                BiasBucketId = request.BucketId.Value,
            });
        }

        await db.SaveChangesAsync();
        return NoContent();
    }

    private async Task<List<SessionBiasAssignmentDto>> LoadSessionBiasAssignmentsAsync(Guid sessionId)
    {
        var rows = await db.SessionBiasAssignments
            .Include(a => a.BiasBucket).ThenInclude(b => b!.Photos)
            .Include(a => a.BiasBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.Telescope)
            .Where(a => a.SessionId == sessionId)
            .ToListAsync();

        // With no rows, the channel map is never loaded.
        if (rows.Count == 0) return [];

        var channels = await db.LoadChannelInfoMapAsync();
        return rows.Select(a => new SessionBiasAssignmentDto(
            a.Id,
            a.Gain,
            MapBookmarkFromBucket(a.BiasBucket, channels.ChannelFor(a.BiasBucket)!))).ToList();
    }

    private static SessionResponse MapSession(
        Session s,
        IReadOnlyDictionary<Guid, ChannelInfo> channels,
        CalibrationBookmark? biasBm = null,
        List<SessionBiasAssignmentDto>? biasAssignments = null)
    {
        return SessionViewMapper.MapSession(s, channels, biasBm, biasAssignments);
    }

    /// <summary>
    /// Resolve a bias import-bookmark by id and map to a <see cref="CalibrationBookmark"/>.
    /// Returns null when the id is null or the bucket no longer exists.
    /// </summary>
    private async Task<CalibrationBookmark?> LoadBiasBookmarkAsync(Guid? bucketId)
    {
        // Returns null both when no bias is set and when the bookmarked bucket has since been
        // removed.
        if (bucketId is null) return null;

        var bucket = await db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session)
                .ThenInclude(s => s!.Telescope)
            .FirstOrDefaultAsync(b => b.Id == bucketId.Value);

        if (bucket is null) return null;

        var channels = await db.LoadChannelInfoMapAsync();

        return MapBookmarkFromBucket(bucket, channels.ChannelFor(bucket));
    }

    /// <summary>
    /// Build a <see cref="CalibrationBookmark"/> for one calibration bucket using the
    /// parent session's telescope.
    /// </summary>
    private CalibrationBookmark MapBookmarkFromBucket(PhotoBucket b, ChannelInfo? channel)
        => SessionViewMapper.MapBookmarkFromBucket(b, channel, pathResolver);
}
