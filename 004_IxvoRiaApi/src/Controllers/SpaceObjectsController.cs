using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// API controller for space object management — a research journal,
/// keyed by catalog name (M57, NGC 7293, VY Canis Majoris, …).
/// </summary>
[ApiController]
[Route("api/space-objects")]
public class SpaceObjectsController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly ProjectFrameAssessmentCoordinator? _projectAssessments;

    /// <summary>
    /// The assessment coordinator is optional and defaults to null, so the controller can be
    /// constructed when that service is not registered.
    /// </summary>
    public SpaceObjectsController(
        IxvoRiaDbContext db,
        ProjectFrameAssessmentCoordinator? projectAssessments = null)
    {
        _db = db;
        _projectAssessments = projectAssessments;
    }

    /// <summary>
    /// Gets all space objects with summary info (session count, photo count).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // The counts are computed in SQL through the projection, and EF Core ignores Include when
        // the query ends in a Select. Targets with no sessions report 0 and 0.
        var objects = await _db.SpaceObjects
            .Include(o => o.Sessions).ThenInclude(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .OrderBy(o => o.Name)
            .Select(o => new SpaceObjectResponse(
                o.Id,
                o.Name,
                o.CommonName,
                o.Description,
                o.CreatedAt,
                o.Sessions.Count,
                o.Sessions.SelectMany(s => s.PhotoBuckets).SelectMany(b => b.Photos).Count()
            ))
            .ToListAsync();

        return Ok(objects);
    }

    /// <summary>
    /// Gets a space object's cover photo — the oldest downloaded photo across all of the
    /// target's sessions. Streams the underlying file.
    /// </summary>
    [HttpGet("{id:guid}/cover")]
    public async Task<IActionResult> GetCover(Guid id, [FromServices] IStoragePathResolver pathResolver)
    {
        // The oldest downloaded photo wins, ordered by CapturedAt. Rows with a null or blank
        // LocalPath are skipped in the query.
        var photo = await _db.SpaceObjects
            .Where(o => o.Id == id)
            .SelectMany(o => o.Sessions)
            .SelectMany(s => s.PhotoBuckets)
            .SelectMany(b => b.Photos)
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded && !string.IsNullOrWhiteSpace(p.LocalPath))
            .OrderBy(p => p.CapturedAt)
            .FirstOrDefaultAsync();

        if (photo is null) return NotFound();
        var filePath = pathResolver.ToAbsolute(photo.LocalPath);
        // If the chosen file is gone from disk, the result is 404; the endpoint does not fall back
        // to the next-oldest photo.
        if (!System.IO.File.Exists(filePath)) return NotFound();

        // The FileStreamResult owns this stream and disposes it after the response is written.
        var stream = System.IO.File.OpenRead(filePath!);
        var ext = System.IO.Path.GetExtension(filePath!).ToLowerInvariant();
        // The extension is lowercased first, so ".FITS" and ".fits" map to the same type. Unknown
        // extensions are served as a generic binary.
        var contentType = ext switch
        {
            ".fit" or ".fits" or ".fts" => "image/fits",
            ".dng" => "image/x-adobe-dng",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
        // Range processing lets clients fetch large FITS files in parts or resume a download.
        return File(stream, contentType, enableRangeProcessing: true);
    }

    /// <summary>
    /// Gets a single space object by ID.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        // Here the whole session/bucket/photo graph is loaded into memory just to count photos, so
        // the cost grows with the target's photo count.
        var obj = await _db.SpaceObjects
            .Include(o => o.Sessions).ThenInclude(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(o => o.Id == id);

        if (obj is null) return NotFound();

        return Ok(new SpaceObjectResponse(
            obj.Id, obj.Name, obj.CommonName, obj.Description, obj.CreatedAt,
            obj.Sessions.Count,
            obj.Sessions.SelectMany(s => s.PhotoBuckets).SelectMany(b => b.Photos).Count()
        ));
    }

    /// <summary>
    /// Creates a new space object (target). Name is the catalog identifier and must be unique.
    /// </summary>
    /// <param name="request">Target definition (name, common name, description).</param>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateSpaceObjectRequest request)
    {
        // ToLower is applied on both sides, so names differing only in case collide: "m57"
        // conflicts with an existing "M57".
        var exists = await _db.SpaceObjects.AnyAsync(o => o.Name.ToLower() == request.Name.ToLower());
        if (exists) return Conflict(new { error = $"Space object '{request.Name}' already exists" });

        var obj = new SpaceObject
        {
            Name = request.Name,
            CommonName = request.CommonName,
            Description = request.Description
        };

        _db.SpaceObjects.Add(obj);
        await _db.SaveChangesAsync();

        return CreatedAtAction(nameof(GetById), new { id = obj.Id },
            new SpaceObjectResponse(obj.Id, obj.Name, obj.CommonName, obj.Description, obj.CreatedAt, 0, 0));
    }

    /// <summary>
    /// Updates an existing space object.
    /// </summary>
    /// <param name="id">Target ID.</param>
    /// <param name="request">Updated fields.</param>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateSpaceObjectRequest request)
    {
        var obj = await _db.SpaceObjects.FindAsync(id);
        if (obj is null) return NotFound();

        // The target's own id is excluded, so renaming it to a different casing of its current
        // name is allowed.
        var duplicate = await _db.SpaceObjects
            .AnyAsync(o => o.Name.ToLower() == request.Name.ToLower() && o.Id != id);
        if (duplicate) return Conflict(new { error = $"Space object '{request.Name}' already exists" });

        obj.Name = request.Name;
        obj.CommonName = request.CommonName;
        obj.Description = request.Description;

        await _db.SaveChangesAsync();
        // The session and photo counts in this response are always 0; they are not recomputed
        // after an update.
        return Ok(new SpaceObjectResponse(obj.Id, obj.Name, obj.CommonName, obj.Description, obj.CreatedAt, 0, 0));
    }

    /// <summary>
    /// Tombstones a space object along with its sessions and all photo data. Underlying
    /// files stay on disk.
    /// </summary>
    /// <param name="id">Target ID.</param>
    /// <param name="stackMode">
    /// Optional. How to handle <see cref="Stack"/> rows that reference this target:
    /// <c>cascade</c> tombstones them (mirrors the target delete); <c>keep</c> leaves them
    /// untouched. When null and stacks reference the target, the request fails with 409.
    /// </param>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(
        Guid id,
        [FromQuery] string? stackMode,
        [FromServices] IHubContext<IxvoRia.Api.Hubs.IxvoRiaHub> hub,
        [FromServices] IxvoRia.Api.Services.ITaskQueue taskQueue)
    {
        var obj = await _db.SpaceObjects.FindAsync(id);
        if (obj is null) return NotFound();

        // Refuse to cascade-delete while any downstream task is still queued or running.
        // Stopping in-flight work is the user's job; wiping rows under a live worker leaves
        // orphan files and dangling status the operator can't act on.
        var blockers = taskQueue.SnapshotActive()
            .Where(t => t.SpaceObjectId == id)
            .Select(t => new { taskId = t.Id, type = t.Type.ToString(), state = t.State.ToString() })
            .ToList();
        if (blockers.Count > 0)
        {
            // The response lists each blocking task's id, type and state so the caller knows what
            // to cancel.
            return Conflict(new
            {
                error = "space object has in-flight tasks; cancel them first",
                count = blockers.Count,
                tasks = blockers
            });
        }

        // Locate every Stack still pointing at this target. Since the "Stack move/copy"
        // workflow can duplicate LightStackEntry rows whose Session belongs to a different
        // target, we enumerate against the live entry set rather than the spaceObjectId
        // column on the Stack (which doesn't exist) or against the FK on entries (which
        // doesn't reveal "other-target" references).
        var referencingStacks = await _db.Stacks
            .Include(s => s.LightEntries).ThenInclude(e => e.LightBucket).ThenInclude(b => b.Session)
            .Where(s => s.LightEntries.Any(e => e.LightBucket.Session.SpaceObjectId == id))
            .ToListAsync();

        // Matching is case-insensitive, so "Cascade" and "KEEP" are accepted. Any other value
        // counts the same as no value.
        bool isCascade = string.Equals(stackMode, "cascade", StringComparison.OrdinalIgnoreCase);
        bool isKeep = string.Equals(stackMode, "keep", StringComparison.OrdinalIgnoreCase);

        // With no referencing stacks the mode is irrelevant, so any stackMode value, including an
        // unknown one, goes through to the delete.
        if (referencingStacks.Count > 0 && !isCascade && !isKeep)
        {
            return Conflict(new
            {
                error = "space object has stacks that reference it; pass stackMode=cascade or stackMode=keep",
                count = referencingStacks.Count
            });
        }

        // One timestamp is shared by every tombstone written below, so rows removed in this
        // request all carry the same DeletedAt.
        var now = DateTimeOffset.UtcNow;
        // Only this target's buckets + photos go; entry rows belonging to other targets
        // (cross-target copies) stay because their source buckets are still alive.
        await _db.Photos.Where(p => p.PhotoBucket!.Session.SpaceObjectId == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.IsDeleted, true)
                .SetProperty(p => p.DeletedAt, now));
        await _db.PhotoBuckets.Where(b => b.Session.SpaceObjectId == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(b => b.IsDeleted, true)
                .SetProperty(b => b.DeletedAt, now));
        await _db.Sessions.Where(x => x.SpaceObjectId == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.DeletedAt, now));
        await _db.SpaceObjects.Where(o => o.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(o => o.IsDeleted, true)
                .SetProperty(o => o.DeletedAt, now));

        // For cascade mode: tombstone every stack that has *any* entry pointing at this
        // target's buckets, not just stacks whose `spaceObjectId` matches. A cross-target
        // copy whose source bucket just got deleted is otherwise left with a dangling
        // LightBucket FK. For keep mode, additionally strip just this target's entries
        // out of those stacks (the entries' source buckets are about to vanish) and
        // leave the rest of the stack untouched so its entries from other targets keep
        // contributing to its stack-level counts.
        if (isCascade)
        {
            // This runs after the target's rows are tombstoned. The filter follows
            // LightBucket.Session.SpaceObjectId, which the tombstone flags leave unchanged, so it
            // still finds this target's entries.
            var entryStackIds = await _db.StackLightEntries
                .Where(e => e.LightBucket.Session.SpaceObjectId == id)
                .Select(e => e.StackId)
                .Distinct()
                .ToListAsync();
            if (entryStackIds.Count > 0)
            {
                await _db.Stacks.Where(x => entryStackIds.Contains(x.Id))
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(x => x.IsDeleted, true)
                        .SetProperty(x => x.DeletedAt, now));
            }
        }
        else if (isKeep)
        {
            // Unlike everything else in this method, keep mode hard-deletes these entry rows
            // instead of tombstoning them. They are loaded into the change tracker first, and
            // SaveChanges runs only when there is something to remove.
            var doomedEntries = await _db.StackLightEntries
                .Where(e => e.LightBucket.Session.SpaceObjectId == id)
                .ToListAsync();
            if (doomedEntries.Count > 0)
            {
                _db.StackLightEntries.RemoveRange(doomedEntries);
                await _db.SaveChangesAsync();
            }
        }

        // Notifications go out only after all database writes have finished. A hub failure is
        // swallowed, so the client still gets 204 for a delete that has already happened.
        try
        {
            await hub.Clients.All.SendAsync("EntityChanged", new { entity = "object", action = "deleted", id });
            await hub.Clients.All.SendAsync("EntityChanged", new { entity = "session", action = "deleted" });
            await hub.Clients.All.SendAsync("EntityChanged", new { entity = "photoBucket", action = "deleted" });
            await hub.Clients.All.SendAsync("EntityChanged", new { entity = "photo", action = "deleted" });
            // The count comes from referencingStacks, which was read before the tombstones were
            // written. It uses the same entry predicate as the cascade query.
            if (isCascade && referencingStacks.Count > 0)
            {
                await hub.Clients.All.SendAsync("EntityChanged", new
                {
                    entity = "stack",
                    action = "deleted",
                    count = referencingStacks.Count
                });
            }
        }
        catch { /* fire-and-forget */ }

        return NoContent();
    }

    /// <summary>
    /// Gets sessions for a specific space object.
    /// </summary>
    [HttpGet("{id:guid}/sessions")]
    public async Task<IActionResult> GetSessions(Guid id)
    {
        var obj = await _db.SpaceObjects.FindAsync(id);
        if (obj is null) return NotFound();

        // Newest sessions come first. The per-bucket and per-session counts are computed in memory
        // from the included photos.
        var sessions = await _db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .Where(s => s.SpaceObjectId == id)
            .OrderByDescending(s => s.StartedAt)
            .ToListAsync();

        // The channel map is loaded once per request and reused for every bucket below.
        var channels = await _db.LoadChannelInfoMapAsync();
        var result = sessions.Select(s => new SessionResponse(
            s.Id, s.SpaceObjectId, obj.Name, s.TelescopeId, s.Telescope?.Name,
            s.TelescopeControllerId,
            IsUnknownTelescope: !s.TelescopeId.HasValue,
            s.Status, s.StartedAt, s.CompletedAt, s.Notes,
            s.PhotoBuckets.SelectMany(b => b.Photos).Count(),
            s.PhotoBuckets.SelectMany(b => b.Photos).Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
            s.PhotoBuckets.SelectMany(b => b.Photos).Count(p => p.IsApproved),
            s.PhotoBuckets.Select(b => new PhotoBucketSummary(
                b.Id, b.PhotoType.ToString(), b.Filter, b.ExposureSeconds, b.Temperature, b.Gain,
                b.TargetPhotos, b.Photos.Count,
                b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
                b.Photos.Count(p => p.IsApproved),
                channels.ChannelFor(b))).ToList(),
            null, // Bookmark
            new List<SessionBiasAssignmentDto>(),
            false))
            .ToList();

        return Ok(result);
    }

    /// <summary>
    /// Gets stacks for a specific space object.
    /// </summary>
    [HttpGet("{id:guid}/stacks")]
    public async Task<IActionResult> GetStacks(Guid id)
    {
        var obj = await _db.SpaceObjects.FindAsync(id);
        if (obj is null) return NotFound();

        // A stack belongs to a target when at least one of its entries' source buckets
        // traces back to one of this target's sessions.
        var stacks = await _db.Stacks
            .Include(s => s.LightEntries)
                .ThenInclude(e => e.LightBucket)
                    .ThenInclude(b => b.Session)
                        .ThenInclude(s => s!.Telescope)
            .Include(s => s.BiasAssignments)
            .Where(s => s.LightEntries.Any(e => e.LightBucket.Session.SpaceObjectId == id))
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();

        // A stack counts as missing bias when it has no bias assignments at all, or when any
        // assignment has no bias bucket. Dark and flat are flagged per entry: one entry without
        // them marks the whole stack.
        var result = stacks.Select(s => new StackListItem(
            s.Id, s.Name, s.CreatedAt,
            s.LightEntries.Count,
            MissingDarks: s.LightEntries.Any(e => e.DarkBucketId == null),
            MissingBias: s.BiasAssignments.Count == 0 || s.BiasAssignments.Any(a => a.BiasBucketId == null),
            MissingFlats: s.LightEntries.Any(e => e.FlatBucketId == null),
            // Telescope for the stat column: first entry's session, which is "the
            // session that fed this stack" in the typical case. Cross-target copies may
            // disagree but the column is purely informational.
            TelescopeName: s.LightEntries.FirstOrDefault()?.LightBucket?.Session?.Telescope?.Name,
            ProcessingStatus: s.ProcessingStatus
        ));

        return Ok(result);
    }

    /// <summary>
    /// Gets processed photos for a space object.
    /// </summary>
    [HttpGet("{id:guid}/processed-photos")]
    public async Task<IActionResult> GetProcessedPhotos(Guid id)
    {
        var obj = await _db.SpaceObjects.FindAsync(id);
        if (obj is null) return NotFound();

        // SpaceObject is included because each response carries the target's name. Featured and
        // non-featured photos are returned together, newest upload first.
        var photos = await _db.ProcessedPhotos
            .Include(p => p.SpaceObject)
            .Where(p => p.SpaceObjectId == id)
            .OrderByDescending(p => p.UploadedAt)
            .ToListAsync();

        return Ok(photos.Select(p => new ProcessedPhotoResponse(
            p.Id, p.SpaceObjectId, p.SpaceObject.Name,
            p.FileName, p.FileSizeBytes, p.Width, p.Height,
            p.UploadedAt, p.Description, p.IsFeatured
        )));
    }
}
