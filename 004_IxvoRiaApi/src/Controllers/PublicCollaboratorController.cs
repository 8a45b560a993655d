using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Collaborator endpoints for the public return link — no session, the
/// (<c>astroKey</c>, <c>returnToken</c>) pair is the credential. The return
/// link is the collaborator's own identity: reads, upload init, manifest
/// reconcile and device self-management live here. Every action is keyed by
/// the URL, and every resource is additionally checked against the owning
/// collaborator's scope.
///
/// This controller is an <b>anonymous-access exception</b>: a return link carries no
/// session, so the global authorization policy can never hold for these actions. The
/// (astroKey, returnToken) pair IS the scope credential here — every action resolves
/// its collaborator via <see cref="LoadAsync"/> and re-checks scope per resource with
/// <see cref="Owns"/>. Keep that per-action scope re-check intact; it is what makes the
/// anonymous surface safe.
/// </summary>
[ApiController]
[Route("api/collab/{astroKey}/me/{returnToken}")]
public class PublicCollaboratorController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _paths;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<PublicCollaboratorController> _logger;
    private readonly PhotoApprovalService? _photoApprovals;
    private readonly IProjectSchedulerWakeSignal? _projectWake;
    private readonly IProjectProgressInvalidator? _projectProgress;

    public PublicCollaboratorController(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        IHubContext<IxvoRiaHub> hubContext,
        ILogger<PublicCollaboratorController> logger,
        PhotoApprovalService? photoApprovals = null,
        IProjectSchedulerWakeSignal? projectWake = null,
        IProjectProgressInvalidator? projectProgress = null)
    {
        _db = db;
        _paths = pathResolver;
        _hub = hubContext;
        _logger = logger;
        _photoApprovals = photoApprovals;
        _projectWake = projectWake;
        _projectProgress = projectProgress;
    }

    [HttpGet]
    public async Task<IActionResult> Me(string astroKey, string returnToken, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();

        // Pending applicants see only the pending notice: sessions (which carry
        // photo counts) are withheld until approval. `ContributionAllowed` mirrors
        // `LoadScoped`'s gate; an Approved collaborator on a Visible project is fine.
        var contributionAllowed = ContributionAllowed(collab);
        // Pending applicants get an empty session list, but the project header, application status
        // and decline reason are still returned.
        var sessions = contributionAllowed
            ? await BuildSessionsAsync(collab, ct)
            : new List<SessionResponse>();

        var project = collab.CollaborationProject;
        return Ok(new CollaboratorMeDto(
            collab.DisplayName,
            collab.ContributorTelescope?.Name,
            project.ProjectName,
            project.HostDisplayName,
            project.TargetSpaceObject?.Name,
            sessions,
            collab.ApplicationStatus.ToString(),
            collab.ApplicationDeclineReason,
            collab.SubmissionStatus.ToString(),
            collab.ContributorType.ToString()));
    }

    /// <summary>Mirrors <c>CollaborationController.LoadScoped</c>'s scope gate: the
    /// collaborator may contribute to its own link's project iff the project is Visible
    /// or the collaborator has been Approved. Pending → 403.</summary>
    private static bool ContributionAllowed(Collaborator c) =>
        c.CollaborationProject.AccessMode == CollaborationAccessMode.Public
        || c.ApplicationStatus == ApplicationStatus.Approved;

    [HttpGet("sessions/{sessionId:guid}/buckets")]
    public async Task<IActionResult> Buckets(string astroKey, string returnToken, Guid sessionId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session == null || !Owns(collab, session.TelescopeId)) return Forbid403();

        // The read scope matches ownership: everything under the collaborator's
        // own session is shown.
        var buckets = await _db.PhotoBuckets
            .Include(b => b.Photos).ThenInclude(p => p.Metadata)
            .Where(b => b.SessionId == sessionId)
            .OrderBy(b => b.PhotoType).ThenBy(b => b.Filter)
            .ToListAsync(ct);

        // Bookmark refs on these buckets may point at buckets in other
        // collaborations' sessions, so bookmark resolution isn't confined to
        // what the collaborator owns.
        var bookmarkIds = buckets
            .SelectMany(b => new[] { b.DefaultDarkBucketId, b.DefaultFlatBucketId })
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .ToList();
        // An empty id list skips the database round trip. The mapper receives an empty lookup in
        // that case.
        var bookmarkBuckets = bookmarkIds.Count == 0
            ? new Dictionary<Guid, PhotoBucket>()
            : await _db.PhotoBuckets
                .Include(b => b.Photos)
                .Include(b => b.Session).ThenInclude(s => s!.Telescope)
                .Where(b => bookmarkIds.Contains(b.Id))
                .ToDictionaryAsync(b => b.Id, ct);

        var channels = await _db.LoadChannelInfoMapAsync();
        return Ok(buckets.Select(b => SessionViewMapper.MapBucket(
            b, session.TelescopeId, bookmarkBuckets, channels, _paths)).ToList());
    }

    /// <summary>Every bucket of this collaborator's own telescope, optionally narrowed
    /// by photo type and by channel (or, without a channel, by filter) — the picker's
    /// source when the collaborator chooses a calibration bucket. Read-only; the write
    /// scope stays the collaborator's own buckets.</summary>
    [HttpGet("calibration-candidates")]
    public async Task<IActionResult> CalibrationCandidates(string astroKey, string returnToken,
        [FromQuery] string? photoType, [FromQuery] string? filter, [FromQuery] Guid? channelId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        // A collaborator without a telescope owns nothing, so the answer is an empty list rather
        // than an error.
        if (collab.ContributorTelescopeId is not { } telescopeId)
            return Ok(Array.Empty<BucketPickerItem>());

        var query = _db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(b => b.Session).ThenInclude(s => s.Telescope)
            .Where(b => b.Session.TelescopeId == telescopeId);
        // A photo type that does not parse is ignored, not rejected, so the candidate list is
        // simply left unfiltered by type.
        if (!string.IsNullOrEmpty(photoType) && Enum.TryParse<PhotoType>(photoType, out var pt))
            query = query.Where(b => b.PhotoType == pt);
        // The channel takes precedence over the filter: when both are given, the filter string is
        // ignored.
        if (channelId is { } cid) query = query.Where(b => b.ChannelId == cid);
        else if (!string.IsNullOrEmpty(filter)) query = query.Where(b => b.Filter == filter);

        var buckets = await query.OrderByDescending(b => b.Session.StartedAt).ToListAsync(ct);
        var channels = await _db.LoadChannelInfoMapAsync();
        return Ok(buckets.Select(b => new BucketPickerItem(
            b.Id, b.PhotoType.ToString(), b.Filter, b.ExposureSeconds, b.Temperature, b.Gain,
            b.Photos.Count, b.Photos.Count(p => p.IsApproved),
            b.Session.SpaceObject?.Name, b.Session.StartedAt.ToString("yyyy-MM-dd"),
            b.Session.Telescope?.Name ?? "Unknown telescope",
            b.StartedAt ?? b.Session.StartedAt, b.EndedAt,
            b.Session.TelescopeId, b.ChannelId, channels.ChannelFor(b))).ToList());
    }

    /// <summary>The photos of an own bucket, ordered by file name.</summary>
    [HttpGet("buckets/{bucketId:guid}/photos")]
    public async Task<IActionResult> BucketPhotos(string astroKey, string returnToken, Guid bucketId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Session)
            .Include(b => b.Photos)
            .FirstOrDefaultAsync(b => b.Id == bucketId, ct);
        if (bucket == null || !Owns(collab, bucket.Session.TelescopeId)) return Forbid403();

        return Ok(bucket.Photos
            .OrderBy(p => p.FileName)
            .Select(p => PhotosController.MapPhotoResponse(p))
            .ToList());
    }

    /// <summary>Set (or clear) the default dark of an own Light bucket. The dark
    /// bucket must be the collaborator's own as well.</summary>
    [HttpPut("buckets/{bucketId:guid}/default-dark")]
    public async Task<IActionResult> SetDefaultDark(string astroKey, string returnToken, Guid bucketId,
        [FromBody] SetDefaultDarkBucketRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var bucket = await OwnBucketAsync(collab, bucketId, ct);
        if (bucket == null) return Forbid403();
        if (bucket.PhotoType != PhotoType.Light)
            return BadRequest(new { error = "Can only set default dark on Light buckets" });

        // A null DarkBucketId clears the default without any further checks. A non-null one must
        // be owned and of type Dark.
        if (request.DarkBucketId is { } darkBucketId)
        {
            var dark = await OwnBucketAsync(collab, darkBucketId, ct);
            if (dark == null) return Forbid403();
            if (dark.PhotoType != PhotoType.Dark)
                return BadRequest(new { error = "Specified bucket is not of type Dark" });
        }

        bucket.DefaultDarkBucketId = request.DarkBucketId;
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>Set (or clear) the default flat of an own Light bucket. The flat
    /// bucket must be the collaborator's own as well.</summary>
    [HttpPut("buckets/{bucketId:guid}/default-flat")]
    public async Task<IActionResult> SetDefaultFlat(string astroKey, string returnToken, Guid bucketId,
        [FromBody] SetDefaultFlatBucketRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var bucket = await OwnBucketAsync(collab, bucketId, ct);
        if (bucket == null) return Forbid403();
        if (bucket.PhotoType != PhotoType.Light)
            return BadRequest(new { error = "Can only set default flat on Light buckets" });

        // A null FlatBucketId clears the default. A non-null one must be owned and of type Flat.
        if (request.FlatBucketId is { } flatBucketId)
        {
            var flat = await OwnBucketAsync(collab, flatBucketId, ct);
            if (flat == null) return Forbid403();
            if (flat.PhotoType != PhotoType.Flat)
                return BadRequest(new { error = "Specified bucket is not of type Flat" });
        }

        bucket.DefaultFlatBucketId = request.FlatBucketId;
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>Read-only thumbnail view for an own photo. A thumbnail that is still
    /// being generated answers 202 so the browser can poll.</summary>
    [HttpGet("photos/{photoId:guid}/thumbnail")]
    public async Task<IActionResult> Thumbnail(string astroKey, string returnToken, Guid photoId, CancellationToken ct)
    {
        var (photo, fail) = await OwnPhotoAsync(astroKey, returnToken, photoId, ct);
        if (fail != null) return fail;
        // The 202 comes before any file check, so the client can poll while generation is under
        // way. Every other non-Generated state, or a missing file, is a 404.
        if (photo!.ThumbnailStatus == ThumbnailStatus.Generating) return StatusCode(202, new { status = "generating" });
        var abs = _paths.ToAbsolute(photo.ThumbnailPath);
        if (photo.ThumbnailStatus != ThumbnailStatus.Generated || string.IsNullOrEmpty(abs) || !System.IO.File.Exists(abs))
            return NotFound();
        // The FileStream is handed to the result, which disposes it after the response is written.
        // FileShare.Read lets concurrent downloads of the same file proceed.
        return File(new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.Read), "image/jpeg");
    }

    /// <summary>Read-only FITS download for an own photo.</summary>
    [HttpGet("photos/{photoId:guid}/fits")]
    public async Task<IActionResult> Fits(string astroKey, string returnToken, Guid photoId, CancellationToken ct)
    {
        var (photo, fail) = await OwnPhotoAsync(astroKey, returnToken, photoId, ct);
        if (fail != null) return fail;
        if (photo!.DownloadStatus != DownloadStatus.Downloaded || string.IsNullOrEmpty(photo.LocalPath))
            return BadRequest(new { error = "Photo has not been downloaded yet" });
        var abs = _paths.ToAbsolute(photo.LocalPath);
        if (!System.IO.File.Exists(abs)) return NotFound(new { error = "Local file not found" });
        return File(new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.Read),
            "application/fits", photo.FileName, enableRangeProcessing: true);
    }

    // ─── Filter mapping suggestions (Track B) ──────────────────────────

    [HttpGet("filter-mappings")]
    public async Task<IActionResult> GetFilterMappings(string astroKey, string returnToken, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        if (collab.ContributorTelescopeId is not { } telescopeId)
            return Ok(Array.Empty<FilterMappingRow>());

        var photoFilters = await _db.Photos.AsNoTracking()
            .Where(p => p.PhotoBucket.Session.TelescopeId == telescopeId && p.RawFilter != null && p.RawFilter != "")
            .Select(p => p.RawFilter!)
            .Distinct()
            .ToListAsync(ct);
        // No-filter names are dropped, so they never appear as rows to map. The same exclusion
        // applies in the broadcast and the rehome enqueue.
        var bucketFilters = photoFilters.Where(f => !ChannelResolver.IsNoFilter(f)).ToList();

        var mappings = (await _db.TelescopeFilterMappings.AsNoTracking()
            .Where(m => m.TelescopeId == telescopeId)
            .Select(m => new { m.FilterName, Code = m.Channel.Code })
            .ToListAsync(ct))
            .ToDictionary(x => x.FilterName, x => x.Code);

        // Ordinal ordering keeps the row order stable and case-sensitive, independent of server
        // culture.
        var rows = bucketFilters.OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => new FilterMappingRow(
                f,
                mappings.TryGetValue(f, out var code) ? code : null,
                ChannelSuggestionEngine.Suggest(f)))
            .ToList();
        return Ok(rows);
    }

    [HttpPut("filter-mappings/{filter}")]
    public async Task<IActionResult> SaveFilterMapping(string astroKey, string returnToken, string filter, [FromBody] SaveFilterMappingRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        if (string.IsNullOrEmpty(filter)) return BadRequest(new { error = "Filter name cannot be empty." });
        if (collab.ContributorTelescopeId is not { } telescopeId) return Forbid403();

        Guid? newChannelId = null;
        // A null ChannelCode means "remove the mapping". A non-null code must name a valid
        // channel, otherwise 400.
        if (request.ChannelCode != null)
        {
            newChannelId = await _db.Channels
                .Where(c => c.IsValid && c.Code == request.ChannelCode)
                .Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct);
            if (newChannelId == null) return BadRequest(new { error = $"Unknown channel code '{request.ChannelCode}'." });
        }

        var existing = await _db.TelescopeFilterMappings
            .FirstOrDefaultAsync(m => m.TelescopeId == telescopeId && m.FilterName == filter, ct);

        // Only touch the row (timestamp + rehome) when the channel actually differs —
        // a no-op Save must not bump UpdatedAt. Mirrors the operational
        // FilterMappingController.
        var now = DateTimeOffset.UtcNow;
        var changed = false;
        // No existing row and no channel is a no-op: nothing is added, and no rehome is queued.
        if (existing == null)
        {
            if (newChannelId != null)
            {
                _db.TelescopeFilterMappings.Add(new TelescopeFilterMapping
                {
                    TelescopeId = telescopeId, FilterName = filter, ChannelId = newChannelId.Value,
                    CreatedAt = now, UpdatedAt = now,
                });
                changed = true;
            }
        }
        else if (newChannelId == null)
        {
            _db.TelescopeFilterMappings.Remove(existing);
            changed = true;
        }
        else if (existing.ChannelId != newChannelId.Value)
        {
            existing.ChannelId = newChannelId.Value;
            existing.UpdatedAt = now;
            changed = true;
        }

        await _db.SaveChangesAsync(ct);
        // The rehome is queued only on a real change, after the mapping is saved. The broadcast is
        // sent every time, so clients refresh even on a no-op save.
        if (changed) await EnqueueChannelRehomeAsync(telescopeId, filter, ct);
        await BroadcastFilterMappingsChangedAsync(telescopeId, ct);
        return NoContent();
    }

    private async Task EnqueueChannelRehomeAsync(Guid telescopeId, string filter, CancellationToken ct)
    {
        // No-filter names never get a rehome request.
        if (ChannelResolver.IsNoFilter(filter)) return;
        // At most one pending request per telescope and filter. A second change before processing
        // reuses the queued one.
        var exists = await _db.ChannelRehomeRequests.AnyAsync(r => r.TelescopeId == telescopeId && r.FilterName == filter, ct);
        if (exists) return;
        _db.ChannelRehomeRequests.Add(new ChannelRehomeRequest { TelescopeId = telescopeId, FilterName = filter, RequestedAt = DateTimeOffset.UtcNow });
        await _db.SaveChangesAsync(ct);
    }

    private async Task BroadcastFilterMappingsChangedAsync(Guid telescopeId, CancellationToken ct)
    {
        var bucketFilters = (await _db.Photos.AsNoTracking()
            .Where(p => p.PhotoBucket.Session.TelescopeId == telescopeId && p.RawFilter != null && p.RawFilter != "")
            .Select(p => p.RawFilter!).Distinct().ToListAsync(ct))
            .Where(f => !ChannelResolver.IsNoFilter(f))
            .ToList();

        var mapped = (await _db.TelescopeFilterMappings.AsNoTracking()
            .Where(m => m.TelescopeId == telescopeId)
            .Select(m => m.FilterName).ToListAsync(ct))
            .ToHashSet();

        var unmapped = bucketFilters
            .Where(f => !mapped.Contains(f))
            .OrderBy(f => f)
            .ToList();
        // Sent to the "all" group. The payload lists filters still without a mapping, ordered, for
        // this telescope only.
        await _hub.Clients.Group("all").SendAsync("FilterMappingsChanged", new { telescopeId, unmapped }, ct);
    }

    /// <summary>
    /// "I'm done for now" — flips the in-progress session Completed. The
    /// collaborator keeps the same return link, so they can come back to start
    /// a new session or submit data. Returns 400 if the session is already
    /// Completed so the FE doesn't quietly lose finished-at metadata.
    /// </summary>
    [HttpPost("sessions/{sessionId:guid}/complete")]
    public async Task<IActionResult> CompleteSession(string astroKey, string returnToken, Guid sessionId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session == null || !Owns(collab, session.TelescopeId)) return Forbid403();
        // Finishing twice is refused, so the first CompletedAt is never overwritten.
        if (session.Status == SessionStatus.Completed)
            return BadRequest(new { error = "Session is already finished." });

        session.Status = SessionStatus.Completed;
        session.CompletedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        await _hub.Clients.Group("all")
            .SendAsync("SessionUpdated", new SessionUpdatedEvent(session.Id, session.Status.ToString(), session.CompletedAt), ct);
        _logger.LogInformation("Collaborator {Collaborator} finished session {Session}", collab.Id, session.Id);
        return NoContent();
    }

    /// <summary>
    /// Marks the collaborator's data as submitted once every own session (bar
    /// Audition sandboxes) is finished. Returns 400 when there is nothing to submit
    /// or a session is still open. After submitting, the link stays readable but
    /// further writes are refused.
    /// </summary>
    [HttpPost("submit")]
    public async Task<IActionResult> SubmitData(string astroKey, string returnToken, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        // The collaborator owns every session under its own telescope (minus
        // Audition sandboxes) — so the completion check covers all of them.
        var auditionSessionIds = await _db.CollaborationSessions
            .Where(cs => cs.CollaboratorId == collab.Id && cs.Type == CollaborationSessionType.Audition)
            .Select(cs => cs.SessionId)
            .ToListAsync(ct);
        var sessionStatuses = collab.ContributorTelescopeId is { } ownTelescopeId
            ? await _db.Sessions
                .Where(s => s.TelescopeId == ownTelescopeId && !auditionSessionIds.Contains(s.Id))
                .Select(s => s.Status)
                .ToListAsync(ct)
            : new List<SessionStatus>();

        // A collaborator without a telescope lands here too, because their status list is empty.
        if (sessionStatuses.Count == 0)
            return BadRequest(new { error = "There's nothing to submit yet — upload and finish a session first." });
        if (sessionStatuses.Any(s => s != SessionStatus.Completed))
            return BadRequest(new { error = "Finish all your sessions before submitting." });

        // Once saved, WriteGuard refuses every later write with the DataSubmitted 403. Read
        // endpoints and Leave do not call WriteGuard and keep working.
        collab.SubmissionStatus = SubmissionStatus.Submitted;
        collab.SubmittedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);

        // Integrated submit: the contributor's externally managed sessions and
        // buckets become ordinary owned records.
        if (collab.ContributorType == ContributorType.Integrated
            && collab.ContributorTelescopeId is { } tid)
        {
            var sessionIds = await _db.Sessions.Where(s => s.TelescopeId == tid).Select(s => s.Id).ToListAsync(ct);
            // Session ids are read before the flags are cleared, so the bucket update also covers
            // buckets of sessions that were already not externally managed. Both updates are
            // ExecuteUpdate calls that bypass the change tracker and run after the submit has been
            // saved.
            await _db.Sessions.Where(s => s.TelescopeId == tid && s.IsExternallyManaged)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsExternallyManaged, false), ct);
            await _db.PhotoBuckets.Where(b => sessionIds.Contains(b.SessionId) && b.IsExternallyManaged)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsExternallyManaged, false), ct);
        }

        _logger.LogInformation("Collaborator {Collaborator} submitted their data", collab.Id);
        return NoContent();
    }

    /// <summary>
    /// Collaborator departure: "Leave collaboration" marks the collaborator
    /// inactive, after which any further use of the link returns 410. No restore.
    /// Idempotent.
    /// </summary>
    [HttpPost("leave")]
    public async Task<IActionResult> Leave(string astroKey, string returnToken, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        // Leave skips WriteGuard, so pending and submitted collaborators can leave as well. A
        // repeat call cannot reach this point, because LoadAsync only matches active collaborators
        // and already answers 410. An earlier leave therefore yields 410, not 204.
        if (collab.IsActive)
        {
            collab.IsActive = false;
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Collaborator {Collaborator} left the collaboration", collab.Id);
        }
        return NoContent();
    }

    /// <summary>Set (or clear) this collaborator's own session's bias
    /// assignment for one gain. Same validation as the host method, but
    /// scoped to sessions of the collaborator's own telescope
    /// (<see cref="Owns"/>) — the bias bucket must be the collaborator's
    /// own as well.</summary>
    [HttpPut("sessions/{sessionId:guid}/bias-assignment")]
    public async Task<IActionResult> SetBiasForGain(string astroKey, string returnToken, Guid sessionId,
        [FromBody] SetSessionBiasForGainRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session == null || !Owns(collab, session.TelescopeId)) return Forbid403();

        // Assignments are keyed by session and gain: at most one bias bucket per gain per session.
        var existing = await _db.SessionBiasAssignments.FirstOrDefaultAsync(
            a => a.SessionId == sessionId && a.Gain == request.Gain, ct);

        // A null bucket clears the assignment for that gain. Clearing a gain with no assignment
        // still answers 204.
        if (request.BucketId == null)
        {
            if (existing != null) { _db.SessionBiasAssignments.Remove(existing); await _db.SaveChangesAsync(ct); }
            return NoContent();
        }

        var bucket = await OwnBucketAsync(collab, request.BucketId.Value, ct);
        if (bucket == null) return Forbid403();
        if (bucket.PhotoType != PhotoType.Bias)
            return BadRequest(new { error = "Specified bucket is not of type Bias" });

        if (existing != null)
            existing.BiasBucketId = request.BucketId.Value;
        else
            _db.SessionBiasAssignments.Add(new SessionBiasAssignment
            {
                SessionId = sessionId,
                Gain = request.Gain,
                BiasBucketId = request.BucketId.Value,
            });
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>Set the per-bucket target photo count. Only Light/Dataset
    /// buckets are meaningful targets; setting on others is harmless but
    /// won't surface in the collaborator's UI. Null clears the target.</summary>
    [HttpPatch("buckets/{bucketId:guid}/target")]
    public async Task<IActionResult> SetBucketTarget(string astroKey, string returnToken, Guid bucketId,
        [FromBody] SetBucketTargetRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var bucket = await OwnBucketAsync(collab, bucketId, ct);
        if (bucket == null) return Forbid403();
        // Zero is allowed as a target; only negative values are rejected. Null clears the target.
        if (request.TargetPhotos != null && request.TargetPhotos.Value < 0)
            return BadRequest(new { error = "Target must be non-negative" });
        bucket.TargetPhotos = request.TargetPhotos;
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>Approve/decline one photo of the collaborator's own.</summary>
    [HttpPatch("photos/{photoId:guid}/approval")]
    public async Task<IActionResult> SetPhotoApproval(string astroKey, string returnToken, Guid photoId,
        [FromBody] SetPhotoApprovalRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var photo = await _db.Photos.Include(p => p.PhotoBucket).ThenInclude(b => b.Session)
            .FirstOrDefaultAsync(p => p.Id == photoId, ct);
        if (photo?.PhotoBucket == null || !Owns(collab, photo.PhotoBucket.Session.TelescopeId)) return Forbid403();

        // The approval service is optional in the constructor. Without it, this endpoint throws
        // instead of answering.
        var approvals = _photoApprovals ?? throw new InvalidOperationException("Photo approval services are not registered.");
        await approvals.SetApprovalAsync(photo, request.IsApproved, ct);
        return NoContent();
    }

    /// <summary>Photo removal. Collaborators have no session, so the return link's
    /// own scope is the authz: the photo must sit in a session of the collaborator's own
    /// telescope. Same shared deletion pipeline as the host endpoint.</summary>
    [HttpDelete("photos/{photoId:guid}")]
    public async Task<IActionResult> DeletePhoto(string astroKey, string returnToken, Guid photoId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var photo = await _db.Photos.Include(p => p.PhotoBucket).ThenInclude(b => b.Session)
            .FirstOrDefaultAsync(p => p.Id == photoId, ct);
        if (photo?.PhotoBucket == null || !Owns(collab, photo.PhotoBucket.Session.TelescopeId)) return Forbid403();

        // The ownership check runs before the shared pipeline, which receives only the photo id.
        await PhotoDeletion.DeletePhotoAsync(_db, _paths, _hub, _logger, photoId, _projectWake, _projectProgress);
        return NoContent();
    }

    /// <summary>Wipes an own-session bucket through the shared deletion
    /// pipeline. A bucket still used by the host's stacks answers 409.</summary>
    [HttpDelete("buckets/{bucketId:guid}")]
    public async Task<IActionResult> DeleteBucket(string astroKey, string returnToken, Guid bucketId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        var bucket = await OwnBucketAsync(collab, bucketId, ct);
        if (bucket == null) return Forbid403();

        var result = await PhotoDeletion.DeleteBucketAsync(_db, _paths, _hub, _logger, bucketId, _projectWake, _projectProgress);
        // On a stack conflict nothing is deleted. The blocking stack names are listed so the host
        // knows what to change.
        if (result.Outcome == PhotoDeletion.Outcome.StackConflict)
            return Conflict(new
            {
                error = "This bucket is used by the host's stack(s): " + string.Join(", ", result.BlockingStacks)
                    + ". Ask the host to remove it from those stacks first.",
            });
        return NoContent();
    }

    /// <summary>Creates or updates a session for this collaborator's telescope. Identified by
    /// (telescopeId, ExternalId) — matching value upserts; a new value creates.
    /// Status and SpaceObject come from the payload; an unknown object name is
    /// created.</summary>
    [HttpPost("sessions")]
    public async Task<IActionResult> UpsertSession(string astroKey, string returnToken,
        [FromBody] UpsertSessionRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        // Session, bucket, upload and reconcile writes are for Integrated contributors only. Other
        // contributor types get 403 even with a valid link.
        if (collab.ContributorType != ContributorType.Integrated) return Forbid403();
        if (collab.ContributorTelescopeId is not { } telescopeId) return Forbid403();
        if (string.IsNullOrWhiteSpace(request.ExternalId))
            return BadRequest(new { error = "ExternalId is required." });

        Guid? spaceObjectId = null;
        if (!string.IsNullOrWhiteSpace(request.ObjectName))
        {
            var name = request.ObjectName.Trim();
            // Object names are matched case-insensitively after trimming. A new object keeps the
            // trimmed spelling as given.
            var obj = await _db.SpaceObjects.FirstOrDefaultAsync(o => o.Name.ToLower() == name.ToLower(), ct);
            if (obj == null)
            {
                obj = new SpaceObject { Name = name };
                _db.SpaceObjects.Add(obj);
                // The object is saved at once so its id is available for the session. If the
                // session save later fails, the new object still remains.
                await _db.SaveChangesAsync(ct);
            }
            spaceObjectId = obj.Id;
        }

        // A status that does not parse falls back to NotCompleted, not an error.
        var status = Enum.TryParse<SessionStatus>(request.Status, out var parsedStatus)
            ? parsedStatus : SessionStatus.NotCompleted;

        // ExternalId is unique only per telescope, so the same external id on another telescope
        // never matches this lookup.
        var session = await _db.Sessions.FirstOrDefaultAsync(
            s => s.TelescopeId == telescopeId && s.ExternalId == request.ExternalId, ct);
        var created = session == null;
        if (session == null)
        {
            session = new Session
            {
                TelescopeId = telescopeId,
                SpaceObjectId = spaceObjectId,
                ExternalId = request.ExternalId,
                IsExternallyManaged = true,
                CollaborationProjectId = collab.CollaborationProjectId,
                Status = status,
                StartedAt = DateTimeOffset.UtcNow,
                CompletedAt = status == SessionStatus.Completed ? DateTimeOffset.UtcNow : null,
            };
            _db.Sessions.Add(session);
        }
        else
        {
            // An update with no object name clears the session's space object.
            session.SpaceObjectId = spaceObjectId;
            session.Status = status;
            // CompletedAt keeps its first value across repeated Completed upserts. Any other
            // status clears it. Example: Completed, then Completed again, keeps the first time;
            // NotCompleted then sets it to null.
            session.CompletedAt = status == SessionStatus.Completed
                ? session.CompletedAt ?? DateTimeOffset.UtcNow
                : null;
        }
        await _db.SaveChangesAsync(ct);
        // The collaboration change is broadcast only when a session is created. Updates stay
        // silent.
        if (created)
        {
            await _hub.Clients.Group("all").SendAsync("CollaborationChanged",
                new CollaborationChangedEvent(collab.CollaborationProjectId), ct);
        }
        return Ok(new UpsertSessionResponse(session.Id));
    }

    /// <summary>Creates or updates a capture bucket in an own session, keyed (sessionId, ExternalId).
    /// PhotoType + Filter come from the payload verbatim — no classification
    /// inference here. Already-uploaded photos are never orphaned by a bucket
    /// update: they keep their own PhotoBucketId.</summary>
    [HttpPost("sessions/{sessionId:guid}/buckets")]
    public async Task<IActionResult> UpsertBucket(string astroKey, string returnToken, Guid sessionId,
        [FromBody] UpsertBucketRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        if (collab.ContributorType != ContributorType.Integrated) return Forbid403();
        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session == null || !Owns(collab, session.TelescopeId)) return Forbid403();
        if (string.IsNullOrWhiteSpace(request.ExternalId))
            return BadRequest(new { error = "ExternalId is required." });
        if (!Enum.TryParse<PhotoType>(request.PhotoType, out var pt))
            return BadRequest(new { error = "Invalid PhotoType." });

        // Channel code beats the raw filter for referential identity;
        // an unknown code is a client bug.
        Guid? channelId = null;
        if (request.ChannelCode != null)
        {
            channelId = await _db.Channels
                .Where(c => c.IsValid && c.Code == request.ChannelCode)
                .Select(c => (Guid?)c.Id)
                .FirstOrDefaultAsync(ct);
            if (channelId == null)
                return BadRequest(new { error = $"Unknown channel code '{request.ChannelCode}'." });
        }

        // Buckets are keyed by session and ExternalId, so the same external id in another session
        // creates a separate bucket.
        var bucket = await _db.PhotoBuckets.FirstOrDefaultAsync(
            b => b.SessionId == sessionId && b.ExternalId == request.ExternalId, ct);
        if (bucket == null)
        {
            bucket = new PhotoBucket
            {
                SessionId = sessionId,
                ExternalId = request.ExternalId,
                IsExternallyManaged = true,
                PhotoType = pt,
                ChannelId = channelId,
                Filter = request.Filter ?? "None",
                ExposureSeconds = request.ExposureSeconds,
                Temperature = request.Temperature,
                Gain = request.Gain,
                TargetPhotos = request.TargetPhotos,
            };
            _db.PhotoBuckets.Add(bucket);
        }
        else
        {
            // A null channel code clears the channel on update. A null Filter keeps the stored
            // filter, while the numeric fields are overwritten even when null.
            bucket.ChannelId = channelId;
            bucket.PhotoType = pt;
            bucket.Filter = request.Filter ?? bucket.Filter;
            bucket.ExposureSeconds = request.ExposureSeconds;
            bucket.Temperature = request.Temperature;
            bucket.Gain = request.Gain;
            bucket.TargetPhotos = request.TargetPhotos;
        }
        await _db.SaveChangesAsync(ct);
        return Ok(new UpsertBucketResponse(bucket.Id));
    }

    /// <summary>
    /// Upload init for integrated collaborators. Creates an upload batch aimed at an
    /// own, externally managed target bucket, with one pending upload file per valid
    /// declared file. The batch is stamped with the collaborator as origin
    /// (CollaboratorKind = IxvoRiaInstance + RemoteInstallationId) so it is visible
    /// in the host's upload history.
    /// </summary>
    [HttpPost("upload-init")]
    public async Task<IActionResult> IntegratedUploadInit(string astroKey, string returnToken,
        [FromBody] CollabMeUploadInitRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        if (collab.ContributorType != ContributorType.Integrated) return Forbid403();

        var target = await OwnBucketAsync(collab, request.TargetBucketId, ct);
        // Uploads may target only buckets that are owned and still externally managed. Buckets
        // converted at submit, or made by hand, get 403.
        if (target == null || !target.IsExternallyManaged) return Forbid403();

        // Path.GetFileName strips any directory part of the declared name. Files with no name or
        // with a size of zero or less are dropped rather than rejected.
        var fileList = (request.Files ?? new())
            .Select(f => new { Name = Path.GetFileName(f.Name ?? ""), f.Size })
            .Where(f => !string.IsNullOrEmpty(f.Name) && f.Size > 0)
            .ToList();

        // The batch is refused only when nothing valid is left after filtering.
        if (fileList.Count == 0)
            return BadRequest(new { error = "No valid files to upload." });

        var now = DateTimeOffset.UtcNow;
        // TelescopeId stays null; the collaborator and target bucket fields identify the origin
        // instead. The batch expires 48 hours after creation, for example 10:00 on day 1 gives
        // 10:00 on day 3.
        var batch = new UploadBatch
        {
            TelescopeId = null,
            Status = UploadBatchStatus.Uploading,
            TotalFiles = fileList.Count,
            TotalBytes = fileList.Sum(f => f.Size),
            CreatedAt = now,
            LastActivityAt = now,
            ExpiresAt = now.AddHours(48),
            CollaborationProjectId = collab.CollaborationProjectId,
            CollaboratorDisplayName = collab.DisplayName,
            CollaboratorTelescopeName = collab.ContributorTelescope?.Name,
            CollaboratorKind = CollaboratorKind.IxvoRiaInstance,
            RemoteInstallationId = collab.RemoteInstallationId,
            TargetBucketId = target.Id,
            FrameExternalId = request.ExternalId,
        };
        _db.UploadBatches.Add(batch);

        // Each file links to the batch through batch.Id, and both are saved together in the single
        // SaveChanges below.
        var files = fileList.Select(f => new UploadFile
        {
            UploadBatchId = batch.Id,
            FileName = f.Name,
            DeclaredSizeBytes = f.Size,
            Status = UploadFileStatus.Pending,
        }).ToList();
        _db.UploadFiles.AddRange(files);
        await _db.SaveChangesAsync(ct);

        return Ok(new CollabMeUploadInitResponse(
            batch.Id, "/api/collab/tus",
            files.Select(f => new InitUploadFileResponse(f.Id, f.FileName, f.DeclaredSizeBytes)).ToList()));
    }

    /// <summary>
    /// Idempotent manifest reconciliation against the collaborator's own scope:
    /// externally managed photos, buckets and sessions whose external ids are no longer
    /// in the manifest are removed. Buckets targeted by a live upload batch are left
    /// alone, buckets still used by the host's stacks stay, and a session is only
    /// removed once it holds no buckets at all.
    /// </summary>
    [HttpPost("reconcile")]
    public async Task<IActionResult> Reconcile(string astroKey, string returnToken,
        [FromBody] ReconcileManifestRequest request, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return Gone();
        var guard = WriteGuard(collab);
        if (guard != null) return guard;
        if (collab.ContributorType != ContributorType.Integrated) return Forbid403();
        if (collab.ContributorTelescopeId is not { } telescopeId) return Forbid403();

        // Missing lists count as empty, and reconciling is set membership, so sending the same
        // manifest twice removes nothing the second time. That makes the call idempotent.
        var sessionIds = (request.SessionExternalIds ?? new()).ToHashSet();
        var bucketIds = (request.BucketExternalIds ?? new()).ToHashSet();
        var photoExt = (request.PhotoExternalIds ?? new()).ToHashSet();

        // This set is built from every non-expired batch, not only this collaborator's. That is
        // enough for the skip check, because it only ever tests buckets inside this collaborator's
        // own sessions.
        var heldBy = (await _db.UploadBatches
                .Where(u => u.TargetBucketId != null && u.Status != UploadBatchStatus.Expired)
                .Select(u => u.TargetBucketId!.Value)
                .ToListAsync(ct))
            .ToHashSet();

        int removedPhotos = 0, removedBuckets = 0, removedSessions = 0;

        // Only externally managed sessions are considered. A submit by an Integrated contributor
        // clears that flag, so sessions it converted are out of reach of later reconciles.
        var sessions = await _db.Sessions
            .Where(s => s.TelescopeId == telescopeId && s.IsExternallyManaged)
            .ToListAsync(ct);
        foreach (var s in sessions)
        {
            var buckets = await _db.PhotoBuckets
                .Where(b => b.SessionId == s.Id && b.IsExternallyManaged)
                .ToListAsync(ct);
            foreach (var b in buckets)
            {
                // A bucket targeted by any upload batch that has not expired is skipped entirely,
                // photos included. Frames still arriving through that batch would otherwise be
                // pruned before they show up in the manifest.
                if (heldBy.Contains(b.Id)) continue;

                var photos = await _db.Photos
                    .Where(p => p.PhotoBucketId == b.Id)
                    .Select(p => new { p.Id, p.ExternalId })
                    .ToListAsync(ct);
                // Photos without an ExternalId were not created from a manifest, so they are never
                // pruned. An empty PhotoExternalIds list therefore deletes every externally
                // identified photo in each unheld bucket.
                foreach (var ph in photos.Where(p => p.ExternalId != null && !photoExt.Contains(p.ExternalId)))
                {
                    await PhotoDeletion.DeletePhotoAsync(_db, _paths, _hub, _logger, ph.Id, _projectWake, _projectProgress);
                    removedPhotos++;
                }

                // Photo pruning runs before this check, so a bucket still listed in the manifest
                // still loses its photos whose external ids are absent. Buckets with a null
                // ExternalId are never deleted here.
                if (b.ExternalId == null || bucketIds.Contains(b.ExternalId)) continue;
                var res = await PhotoDeletion.DeleteBucketAsync(_db, _paths, _hub, _logger, b.Id, _projectWake, _projectProgress);
                // A stack conflict leaves the bucket in place and is not counted, so the returned
                // counts reflect only what was actually deleted. Any non-conflict outcome is
                // counted as a removal.
                if (res.Outcome != PhotoDeletion.Outcome.StackConflict) removedBuckets++;
            }

            if (s.ExternalId == null || sessionIds.Contains(s.ExternalId)) continue;
            // A session is removed only once no bucket of any kind remains under it, counting
            // buckets that are not externally managed and buckets just kept by a stack conflict or
            // a live upload batch. The session then survives this pass and can go on a later
            // reconcile.
            if (await _db.PhotoBuckets.AnyAsync(pb => pb.SessionId == s.Id, ct)) continue;
            _db.Sessions.Remove(s);
            await _db.SaveChangesAsync(ct);
            removedSessions++;
        }

        return Ok(new ReconcileResult(removedSessions, removedBuckets, removedPhotos));
    }

    // ─── internals ─────────────────────────────────────────────────────

    private async Task<Collaborator?> LoadAsync(string astroKey, string returnToken, CancellationToken ct) =>
        await _db.Collaborators
            .Include(c => c.CollaborationProject).ThenInclude(p => p.TargetSpaceObject)
            .Include(c => c.ContributorTelescope)
            .FirstOrDefaultAsync(c => c.ReturnToken == returnToken && c.IsActive
                                      && c.CollaborationProject.AstroKey == astroKey
                                      && c.CollaborationProject.Status == CollaborationProjectStatus.Active, ct);

    /// <summary>
    /// A null telescope id never matches, even when the collaborator has no ContributorTelescopeId
    /// either. Without this check, a null on both sides would compare equal and grant access to
    /// unowned sessions.
    /// </summary>
    private static bool Owns(Collaborator c, Guid? telescopeId) =>
        telescopeId != null && c.ContributorTelescopeId == telescopeId;

    /// <summary>
    /// Returns null both for a missing bucket and for one owned by someone else. Callers answer 403
    /// in both cases, so bucket ids outside the scope cannot be probed.
    /// </summary>
    private async Task<PhotoBucket?> OwnBucketAsync(Collaborator c, Guid bucketId, CancellationToken ct)
    {
        var bucket = await _db.PhotoBuckets.Include(b => b.Session).FirstOrDefaultAsync(b => b.Id == bucketId, ct);
        return bucket != null && Owns(c, bucket.Session.TelescopeId) ? bucket : null;
    }

    /// <summary>
    /// Collapses the two failure kinds into a ready response: 410 for a dead link and 403 for a
    /// photo outside scope. A non-null Photo is returned only when Failure is null.
    /// </summary>
    private async Task<(Photo? Photo, IActionResult? Failure)> OwnPhotoAsync(string astroKey, string returnToken, Guid photoId, CancellationToken ct)
    {
        var collab = await LoadAsync(astroKey, returnToken, ct);
        if (collab == null) return (null, Gone());
        var photo = await _db.Photos.Include(p => p.PhotoBucket).ThenInclude(b => b.Session)
            .FirstOrDefaultAsync(p => p.Id == photoId, ct);
        if (photo?.PhotoBucket == null || !Owns(collab, photo.PhotoBucket.Session.TelescopeId)) return (null, Forbid403());
        return (photo, null);
    }

    /// <summary>
    /// Builds the full set of sessions the collaborator owns (all sessions under
    /// their own telescope), each with the same shape `GET /api/sessions` uses on
    /// the host side. Excludes Audition sessions — those are sandboxes for an
    /// in-progress collaboration.
    /// </summary>
    private async Task<List<SessionResponse>> BuildSessionsAsync(Collaborator collab, CancellationToken ct)
    {
        if (collab.ContributorTelescopeId is not { } telescopeId)
            return new List<SessionResponse>();

        var auditionSessionIds = await _db.CollaborationSessions
            .Where(cs => cs.CollaboratorId == collab.Id && cs.Type == CollaborationSessionType.Audition)
            .Select(cs => cs.SessionId)
            .ToListAsync(ct);

        // The query returns sessions newest first, and the result keeps that order.
        var sessions = await _db.Sessions
            .Include(s => s.SpaceObject)
            .Include(s => s.Telescope)
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .Where(s => s.TelescopeId == telescopeId && !auditionSessionIds.Contains(s.Id))
            .OrderByDescending(s => s.StartedAt)
            .ToListAsync(ct);
        if (sessions.Count == 0) return new List<SessionResponse>();

        var channels = await _db.LoadChannelInfoMapAsync();
        var result = new List<SessionResponse>(sessions.Count);
        foreach (var s in sessions)
        {
            CalibrationBookmark? biasBm = null;
            // The bias bookmark may point at a bucket outside this collaborator's scope. A
            // dangling id simply yields no bookmark.
            if (s.DefaultBiasBucketId is { } primaryBiasId)
            {
                var primaryBias = await LoadBucketWithDetailsAsync(primaryBiasId, ct);
                if (primaryBias != null)
                    biasBm = SessionViewMapper.MapBookmarkFromBucket(
                        primaryBias, channels.ChannelFor(primaryBias), _paths);
            }
            // This runs one query per session, so cost grows with the number of sessions.
            var assignments = await LoadBiasAssignmentsAsync(s.Id, channels, ct);
            result.Add(SessionViewMapper.MapSession(s, channels, biasBm, assignments));
            biasBm = null;
        }
        return result;
    }

    /// <summary>
    /// Loads a bucket with its photos and its session's telescope, for bookmark
    /// mapping. The bucket may sit in another collaboration's session.
    /// </summary>
    private async Task<PhotoBucket?> LoadBucketWithDetailsAsync(Guid bucketId, CancellationToken ct) =>
        await _db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session).ThenInclude(s => s!.Telescope)
            .FirstOrDefaultAsync(b => b.Id == bucketId, ct);

    private async Task<List<SessionBiasAssignmentDto>> LoadBiasAssignmentsAsync(
        Guid sessionId, IReadOnlyDictionary<Guid, ChannelInfo> channels, CancellationToken ct)
    {
        var assignments = await _db.SessionBiasAssignments
            .Include(a => a.BiasBucket).ThenInclude(b => b.Photos)
            .Include(a => a.BiasBucket).ThenInclude(b => b.Session).ThenInclude(s => s!.Telescope)
            .Where(a => a.SessionId == sessionId)
            .ToListAsync(ct);
        return assignments.Select(a => new SessionBiasAssignmentDto(
            a.Id, a.Gain, SessionViewMapper.MapBookmarkFromBucket(
                a.BiasBucket, channels.ChannelFor(a.BiasBucket), _paths))).ToList();
    }

    private IActionResult Gone() => StatusCode(StatusCodes.Status410Gone,
        new { error = "This link is no longer active." });

    /// <summary>
    /// Every 403 for an out-of-scope resource passes through here, including missing ids, so a
    /// missing id and a foreign one look the same to the caller.
    /// </summary>
    private IActionResult Forbid403()
    {
        // Single chokepoint for scope rejections, so every one of them is logged.
        _logger.LogWarning("Collaborator return-link request rejected: resource outside the collaborator's scope.");
        return StatusCode(StatusCodes.Status403Forbidden,
        new { error = "Not your data." });
    }

    private IActionResult ApplicationPending() => StatusCode(StatusCodes.Status403Forbidden,
        new { error = "Your application is pending approval — you can't contribute yet." });

    private IActionResult DataSubmitted() => StatusCode(StatusCodes.Status403Forbidden,
        new { error = "Your data has been submitted and can no longer be changed." });

    /// <summary>Writes need contribution rights (pending applicants get 403) and are
    /// refused with a distinct 403 once the collaborator has submitted their data.</summary>
    private IActionResult? WriteGuard(Collaborator collab)
    {
        if (!ContributionAllowed(collab)) return ApplicationPending();
        if (collab.SubmissionStatus == SubmissionStatus.Submitted) return DataSubmitted();
        return null;
    }
}
