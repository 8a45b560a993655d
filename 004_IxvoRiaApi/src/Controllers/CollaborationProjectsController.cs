/*
 * Serves the host-side HTTP API for collaboration projects: radius presets, candidate target
 * sessions, coordinate lookup, create, archive, reactivate, re-key and delete, review of
 * contributor applications, statistics, and release of contributed sessions. Each action reads and
 * writes the database directly through IxvoRiaDbContext. Project responses come from two paths
 * that both end in MapToDto and BuildSlots, so they have the same shape: BuildDtoAsync for one
 * project, and a batched aggregation in List for many. In both paths, frame counts are downloaded
 * light frames in sessions linked to the project as contributions. Application decisions are saved
 * first and then pushed as a SignalR event to the collaborator's group. Deleting a project passes
 * contributor telescopes to TelescopeDeletion for a cascading removal.
 */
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
/// Host-side endpoints for managing collaboration projects.
/// </summary>
[ApiController]
[Route("api/collaborations")]
public class CollaborationProjectsController : ControllerBase
{
    /// <summary>
    /// Dependencies injected per request. The path resolver and hub context are used by coordinate
    /// lookup and notifications, and are also handed to TelescopeDeletion during Delete.
    /// </summary>
    private readonly IxvoRiaDbContext _db;
    private readonly LicenseService _license;
    private readonly IStoragePathResolver _pathResolver;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly ILogger<CollaborationProjectsController> _logger;

    /// <summary>
    /// Stores the injected services unchanged. No validation or work happens here, so constructing
    /// the controller has no side effects.
    /// </summary>
    public CollaborationProjectsController(
        IxvoRiaDbContext db,
        LicenseService license,
        IStoragePathResolver pathResolver,
        IHubContext<IxvoRiaHub> hubContext,
        ILogger<CollaborationProjectsController> logger)
    {
        _db = db;
        _license = license;
        _pathResolver = pathResolver;
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <summary>Get the standard radius presets (in degrees).</summary>
    [HttpGet("presets")]
    public IActionResult Presets() => Ok(new RadiusPresetsResponse(
        Close: CollaborationRadii.CloseDegrees,
        Medium: CollaborationRadii.MediumDegrees,
        Far: CollaborationRadii.FarDegrees,
        MaxCustom: CollaborationRadii.MaxCustomDegrees));

    /// <summary>
    /// Sessions that have a target object - the candidate "targets" a host
    /// can start a collaboration from, newest first.
    /// </summary>
    [HttpGet("target-candidates")]
    public async Task<IActionResult> TargetCandidates(CancellationToken ct)
    {
        // Only sessions tied to a space object qualify, newest start time first. The frame count
        // is a correlated subquery per session row: downloaded light frames in that session's
        // buckets. A session with no such frames still appears, with a count of 0.
        var sessions = await _db.Sessions
            .Where(s => s.SpaceObjectId != null)
            .OrderByDescending(s => s.StartedAt)
            .Select(s => new CollaborationTargetCandidateDto(
                s.Id,
                s.SpaceObjectId,
                s.SpaceObject!.Name,
                s.TelescopeId,
                s.Telescope != null ? s.Telescope.Name : null,
                s.StartedAt,
                // Saved frames are what make the target "real" and
                // credible to a remote host.
                _db.Photos.Count(p =>
                    p.PhotoBucket != null
                    && p.PhotoBucket.SessionId == s.Id
                    && p.PhotoBucket.PhotoType == PhotoType.Light
                    && p.DownloadStatus == DownloadStatus.Downloaded)))
            .ToListAsync(ct);

        // Returns an empty array rather than 404 when no session has a target object.
        return Ok(sessions);
    }

    /// <summary>Resolve a session's sky coordinates from its first light frame.</summary>
    [HttpGet("resolve-coords/{sessionId:guid}")]
    public async Task<IActionResult> ResolveCoords(Guid sessionId, CancellationToken ct)
    {
        // Uses the same lookup as Create, so a true Found flag here predicts that Create will
        // accept this session id.
        var (ra, dec) = await ResolveSessionCoordsAsync(sessionId, ct);
        // Found is true only when both right ascension and declination resolved. A frame that
        // yields only one of the two still reports false.
        return Ok(new ResolvedCoordsDto(ra != null && dec != null, ra, dec));
    }

    /// <summary>List all projects, newest first.</summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // The target object is eagerly loaded because MapToDto reads TargetSpaceObject.Name, which
        // would otherwise be null.
        var projects = await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct);

        // Project ids feed every aggregate query below through Contains, so each statistic is
        // fetched once for all projects instead of once per project.
        var ids = projects.Select(p => p.Id).ToList();

        // Aggregate per-project stats in a fixed number of round-trips,
        // not one subquery per project row.
        var collaboratorCounts = await _db.Collaborators
            .Where(c => ids.Contains(c.CollaborationProjectId))
            .GroupBy(c => c.CollaborationProjectId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, ct);

        // Only Contribution links count toward frame totals. Any other session link type is
        // ignored here, as it is in BuildDtoAsync.
        var sessionLinks = await _db.CollaborationSessions
            .Where(cs => ids.Contains(cs.CollaborationProjectId) && cs.Type == CollaborationSessionType.Contribution)
            .Select(cs => new { cs.CollaborationProjectId, cs.SessionId })
            .ToListAsync(ct);
        // A session maps to each distinct project it is linked to, so its frames count once per
        // project and the sessionToProject lookup below always finds the key.
        var sessionToProject = sessionLinks
            .GroupBy(c => c.SessionId)
            .ToDictionary(g => g.Key, g => g.Select(c => c.CollaborationProjectId).Distinct().ToList());
        // Every key in sessionToProject appears in this list, and the photo query filters on it.
        // So each SessionId returned below has an entry, and the indexer in SelectMany cannot
        // miss.
        var contribSessionIds = sessionToProject.Keys.ToList();

        // Frames are counted per session in the database, then fanned out to projects in memory.
        // Example: session S has 5 downloaded light frames and is linked twice to project A and
        // once to project B. S maps to [A, B], so A gets 5 and B gets 5; the duplicate link to A
        // does not double A's count. Approved and Total both receive the same sum.
        var contributionCounts = (await _db.Photos
            .Where(ph => ph.PhotoBucket != null
                && ph.PhotoBucket.PhotoType == PhotoType.Light
                && ph.DownloadStatus == DownloadStatus.Downloaded
                && contribSessionIds.Contains(ph.PhotoBucket.SessionId))
            .GroupBy(ph => ph.PhotoBucket!.SessionId)
            .Select(g => new { SessionId = g.Key, Count = g.Count() })
            .ToListAsync(ct))
            .SelectMany(x => sessionToProject[x.SessionId], (x, projectId) => new { ProjectId = projectId, x.Count })
            .GroupBy(x => x.ProjectId)
            .ToDictionary(g => g.Key, g => new { Approved = g.Sum(x => x.Count), Pending = 0, Total = g.Sum(x => x.Count) });

        // Only Pending and Approved applications are grouped. A project with neither has no entry
        // and falls back to zeros when the DTO is built.
        var applicationCounts = await _db.Collaborators
            .Where(c => ids.Contains(c.CollaborationProjectId)
                && (c.ApplicationStatus == ApplicationStatus.Pending || c.ApplicationStatus == ApplicationStatus.Approved))
            .GroupBy(c => c.CollaborationProjectId)
            .Select(g => new
            {
                Id = g.Key,
                Pending = g.Count(c => c.ApplicationStatus == ApplicationStatus.Pending),
                Approved = g.Count(c => c.ApplicationStatus == ApplicationStatus.Approved)
            })
            .ToDictionaryAsync(x => x.Id, ct);

        // Channel is included because BuildSlots reads Channel.Code and Channel.Name and expects
        // them already loaded.
        var requirements = await _db.CollaborationApplicationRequirements
            .Include(r => r.Channel)
            .Where(r => ids.Contains(r.CollaborationProjectId))
            .ToListAsync(ct);
        // Each project's requirements become its ordered slot list. Projects with no requirements
        // get no key and receive an empty list below.
        var reqsByProject = requirements
            .GroupBy(r => r.CollaborationProjectId)
            .ToDictionary(g => g.Key, g => BuildSlots(g));

        // TryGetValue leaves zero or null for projects absent from a lookup. The null-coalescing
        // defaults then turn those into 0 counts and an empty slot list, so every project is
        // returned even if it has no collaborators, frames, applications or requirements.
        var list = projects.Select(p =>
        {
            collaboratorCounts.TryGetValue(p.Id, out var collaboratorCount);
            contributionCounts.TryGetValue(p.Id, out var c);
            applicationCounts.TryGetValue(p.Id, out var app);
            reqsByProject.TryGetValue(p.Id, out var slots);
            return MapToDto(p, collaboratorCount, c?.Pending ?? 0, c?.Approved ?? 0, c?.Total ?? 0,
                slots ?? new List<ApplicationSlotDto>(), app?.Pending ?? 0, app?.Approved ?? 0);
        });

        // The projection is lazy and is enumerated when the response is serialized. All queries
        // have already completed by then, so the lambda only reads the in-memory dictionaries.
        return Ok(list);
    }

    /// <summary>Get a single project.</summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        // The target object is included so the DTO can carry its name.
        var p = await _db.CollaborationProjects
            .Include(x => x.TargetSpaceObject)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown id returns a bare 404 with no body.
        if (p == null) return NotFound();

        var dto = await BuildDtoAsync(p, ct);
        return Ok(dto);
    }

    /// <summary>Create a new collaboration project.</summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateCollaborationRequest req, CancellationToken ct)
    {
        // Hosting a collaboration requires a license. Creating the project is
        // the chokepoint - everything downstream (share link, contributions,
        // sync) hangs off it, so gating here gates the whole feature.
        if (!_license.IsLicenseValid)
        {
            // The license check comes before any input validation. An unlicensed host gets 403
            // even for a malformed request, and nothing is written.
            return StatusCode(403,
                new { error = "A valid IxvoRia license is required to host a collaboration." });
        }

        // Only the presence of the name is checked here. It is trimmed when the project is built.
        if (string.IsNullOrWhiteSpace(req.ProjectName))
            return BadRequest(new { error = "Project name is required." });

        // Resolve radius: either preset or custom.
        if (!Enum.TryParse<CollaborationRadiusPreset>(req.RadiusPreset, ignoreCase: true, out var preset))
            return BadRequest(new { error = "Invalid radius preset." });

        // The radius comes from the preset table unless the preset is Custom. In that case the
        // caller's own value is used.
        double radius;
        if (preset == CollaborationRadiusPreset.Custom)
        {
            // The pattern reads as (not > 0) or (> max). It rejects null, zero and negatives, and
            // values above MaxCustomDegrees; the maximum itself is accepted. Example: 0 fails,
            // null fails, MaxCustomDegrees passes.
            if (req.InterestRadiusDegrees is not > 0 or > CollaborationRadii.MaxCustomDegrees)
                return BadRequest(new { error = "Custom radius must be between 0 and 30 degrees." });
            // Safe to unwrap, because the pattern above already rejected null.
            radius = req.InterestRadiusDegrees!.Value;
        }
        else
        {
            // Reached only for the non-Custom presets that parsed above. The value is taken from
            // ForPreset as is.
            radius = CollaborationRadii.ForPreset(preset)!.Value;
        }

        // Access mode + application requirements. Default to Public so the
        // request body stays optional for callers that don't care about this.
        if (!Enum.TryParse<CollaborationAccessMode>(req.AccessMode, ignoreCase: true, out var accessMode))
            accessMode = CollaborationAccessMode.Public;

        // Holds one entry per requirement row to create, in the order the host listed them. That
        // order later becomes DisplayOrder.
        var requirementInputs = new List<(ApplicationFrameType FrameType, Guid? ChannelId)>();
        // Requirements are only read in ApplicationRequired mode. Any other mode ignores
        // ApplicationRequirements and creates no requirement rows.
        if (accessMode == CollaborationAccessMode.ApplicationRequired)
        {
            // A null requirement list is treated as empty, which the count check below then
            // rejects.
            foreach (var input in req.ApplicationRequirements ?? new List<ApplicationRequirementInputDto>())
            {
                // One bad frame type rejects the whole request before anything is saved.
                if (!Enum.TryParse<ApplicationFrameType>(input.FrameType, ignoreCase: true, out var frameType))
                    return BadRequest(new { error = $"Invalid application frame type '{input.FrameType}'." });

                // LRGB lets the host pick several channels for one slot (e.g.
                // R, G and B under the same "Color" required frame). Expand
                // each selection into its own requirement row; an empty
                // selection collapses to one any-channel row.
                var channelIds = (input.ChannelIds ?? new List<Guid>()).Distinct().ToList();
                // Example: FrameType Light with channels [R, G, G] gives two rows, (Light, R) and
                // (Light, G). Light with no channels gives one row, (Light, null). Identical frame
                // types given as separate inputs are not merged.
                if (channelIds.Count == 0)
                {
                    // A null channel is the any-channel requirement.
                    requirementInputs.Add((frameType, null));
                }
                else
                {
                    // Each distinct channel becomes its own requirement row of the same frame
                    // type.
                    foreach (var channelId in channelIds)
                        requirementInputs.Add((frameType, channelId));
                }
            }

            // An application-required project must end with at least one requirement row. An empty
            // or missing list is rejected.
            if (requirementInputs.Count == 0)
                return BadRequest(new { error = "Select at least one required frame (Light or Stack) for an application." });

            // Distinct ids keep the count comparison exact when several frame types share a
            // channel.
            var neededChannelIds = requirementInputs.Where(x => x.ChannelId != null).Select(x => x.ChannelId!.Value).Distinct().ToList();
            // Requirements that are all any-channel skip the channel lookup entirely.
            if (neededChannelIds.Count > 0)
            {
                // Counts only channels that exist and are marked valid. If any requested id is
                // unknown or invalid, the count falls short.
                var validCount = await _db.Channels.CountAsync(c => neededChannelIds.Contains(c.Id) && c.IsValid, ct);
                // Example: 3 distinct channels requested, 2 valid in the database, so 2 ≠ 3 and
                // the request is rejected.
                if (validCount != neededChannelIds.Count)
                    return BadRequest(new { error = "One or more selected channels are invalid." });
            }
        }

        // Resolve target coordinates. A session id anchors the project to that
        // session's sky position; otherwise explicit coordinates are required.
        double? ra = req.TargetRaDegrees;
        // Explicit coordinates are the fallback. A given SessionId replaces them below.
        double? dec = req.TargetDecDegrees;
        // Explicit object and telescope ids win over the session's. The session only fills these
        // when they are null.
        Guid? objectId = req.SpaceObjectId;
        // Like the object id, the telescope id is only taken from the session when the request
        // left it out.
        Guid? telescopeId = req.TelescopeId;

        // A supplied session must exist and must yield coordinates. Either failure stops the
        // request, even if explicit coordinates were also sent.
        if (req.SessionId is { } sid)
        {
            // Loaded only for its SpaceObjectId and TelescopeId. The coordinates come from
            // ResolveSessionCoordsAsync.
            var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sid, ct);
            // A missing session returns 404, not 400, unlike the other validation failures.
            if (session == null) return NotFound(new { error = "Session not found." });

            // Uses the same frame-based lookup as the resolve-coords endpoint.
            var (sessionRa, sessionDec) = await ResolveSessionCoordsAsync(sid, ct);
            // Both values are needed. A frame that yields only one of them is treated as
            // unresolved.
            if (sessionRa == null || sessionDec == null)
            {
                return BadRequest(new { error =
                    "Could not read sky coordinates from this session's frames. Pick a session whose frames carry OBJCTRA/OBJCTDEC or a plate solve, or enter coordinates manually." });
            }

            // The session's coordinates override any explicit ones in the request.
            ra = sessionRa;
            // Declination is overridden together with right ascension, so the pair always comes
            // from the same source.
            dec = sessionDec;
            // The ??= keeps an id the caller supplied and only fills a missing one from the
            // session.
            objectId ??= session.SpaceObjectId;
            // The host telescope likewise falls back to the session's telescope only when the
            // request left it null.
            telescopeId ??= session.TelescopeId;
        }

        // Without a session, both explicit coordinates must be present.
        if (ra == null || dec == null)
        {
            // Reached when no session was given and at least one coordinate is missing.
            return BadRequest(new { error = "A sky target is required: pick a session or enter coordinates." });
        }

        // Host display name falls back to the configured author.
        string hostName;
        // A blank or whitespace display name falls back to the stored author setting.
        if (string.IsNullOrWhiteSpace(req.HostDisplayName))
        {
            // Reads the settings row with key 1. A missing row gives null, and the name becomes
            // "Host".
            var settings = await _db.UserSettings.FindAsync([1], ct);
            // Uses the Author setting when present; otherwise "Host".
            hostName = settings?.Author ?? "Host";
        }
        else
        {
            // A supplied name is trimmed before it is stored.
            hostName = req.HostDisplayName.Trim();
        }
        // Catches an Author setting that is empty or whitespace, so the stored host name is never
        // blank.
        if (string.IsNullOrWhiteSpace(hostName)) hostName = "Host";

        // New projects always start Active. Both contributor kinds are allowed unless the request
        // sets them to false.
        var project = new CollaborationProject
        {
            ProjectName = req.ProjectName.Trim(),
            HostDisplayName = hostName,
            TargetSpaceObjectId = objectId,
            HostTelescopeId = telescopeId,
            TargetRaDegrees = ra.Value,
            TargetDecDegrees = dec.Value,
            InterestRadiusDegrees = radius,
            RadiusPreset = preset,
            Status = CollaborationProjectStatus.Active,
            AccessMode = accessMode,
            AllowWebContributors = req.AllowWebContributors ?? true,
            AllowIntegratedContributors = req.AllowIntegratedContributors ?? true
        };

        // The project row is saved on its own before its requirement rows, which reference it
        // through project.Id.
        _db.CollaborationProjects.Add(project);
        // This save is what persists the project row before any requirement rows are added.
        await _db.SaveChangesAsync(ct);

        // The second save is skipped when there are no requirements, as in Public mode.
        if (requirementInputs.Count > 0)
        {
            // DisplayOrder follows input order. Three rows get 0, 1 and 2, which BuildSlots later
            // sorts by.
            var order = 0;
            // Each tuple becomes one requirement row, linked to the project just saved.
            foreach (var (frameType, channelId) in requirementInputs)
            {
                // Rows are only tracked here. They are written together by the single save after
                // the loop.
                _db.CollaborationApplicationRequirements.Add(new CollaborationApplicationRequirement
                {
                    CollaborationProjectId = project.Id,
                    FrameType = frameType,
                    ChannelId = channelId,
                    DisplayOrder = order++
                });
            }
            // Writes all requirement rows in one round-trip.
            await _db.SaveChangesAsync(ct);
        }

        // Logs the resolved target and radius, not the raw request values.
        _logger.LogInformation("Created collaboration project {Id} ('{Name}') target=({Ra},{Dec}) r={Radius}°",
            project.Id, project.ProjectName, project.TargetRaDegrees, project.TargetDecDegrees, project.InterestRadiusDegrees);

        // Host is a contributor too: link any of their own already-collected
        // light frames that fall within the new project's target + radius.
        await CollaborationHostLinker.LinkHostContributionsAsync(_db, project, ct);

        // The project is reloaded after the linker runs so the response includes the target
        // object's name and reflects any host contributions just linked.
        var created = await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .FirstAsync(p => p.Id == project.Id, ct);

        // Returns 201 with a Location pointing at Get. The body uses the same DTO shape as Get.
        return CreatedAtAction(nameof(Get), new { id = project.Id }, await BuildDtoAsync(created, ct));
    }

    /// <summary>Regenerate a project's share key (revokes all existing share links).</summary>
    [HttpPost("{id:guid}/regenerate-key")]
    public async Task<IActionResult> RegenerateKey(Guid id, CancellationToken ct)
    {
        // Included so the returned DTO carries the target object's name.
        var project = await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        // An unknown id returns 404 and changes nothing.
        if (project == null) return NotFound();

        // The new key is a fresh GUID in "N" format: 32 hex digits with no hyphens. The share link
        // in MapToDto is built from this key, so links built from the old key no longer match it.
        project.AstroKey = Guid.NewGuid().ToString("N");
        // The new key is only persisted by this save.
        await _db.SaveChangesAsync(ct);

        // Logs the project id only, not the key.
        _logger.LogInformation("Regenerated astro-key for collaboration project {Id}", id);
        // The response carries the new key and the share link rebuilt from it.
        return Ok(await BuildDtoAsync(project, ct));
    }

    /// <summary>Archive a project.</summary>
    [HttpPost("{id:guid}/archive")]
    public async Task<IActionResult> Archive(Guid id, CancellationToken ct)
    {
        // The target object is included for the response DTO.
        var project = await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        // An unknown id returns 404.
        if (project == null) return NotFound();

        // Archiving only changes Status. Links, collaborators and data are left in place, so
        // Reactivate can restore the project.
        project.Status = CollaborationProjectStatus.Archived;
        // The status change is only persisted by this save.
        await _db.SaveChangesAsync(ct);

        // Returns the updated project in the standard DTO shape.
        return Ok(await BuildDtoAsync(project, ct));
    }

    /// <summary>Reactivate an archived project.</summary>
    [HttpPost("{id:guid}/reactivate")]
    public async Task<IActionResult> Reactivate(Guid id, CancellationToken ct)
    {
        // The target object is included for the response DTO.
        var project = await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        // An unknown id returns 404.
        if (project == null) return NotFound();

        // Sets Active whatever the current status is, so calling this on an already active project
        // also succeeds.
        project.Status = CollaborationProjectStatus.Active;
        // The status change is only persisted by this save.
        await _db.SaveChangesAsync(ct);

        // Returns the updated project in the standard DTO shape.
        return Ok(await BuildDtoAsync(project, ct));
    }

    /// <summary>
    /// Delete a collaboration project. Any linked contributor telescopes (with
    /// their sessions/buckets/photos and on-disk files) are deleted too.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // FindAsync by primary key. Navigation properties are not needed because only the row
        // itself is removed.
        var project = await _db.CollaborationProjects.FindAsync([id], ct);
        // An unknown id returns 404 before any unlinking or deletion runs.
        if (project == null) return NotFound();

        // Unlink any sessions/stacks first so deleting the contributor
        // telescopes below doesn't trip FK restrictions on shared rows.
        await _db.Sessions.Where(s => s.CollaborationProjectId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.CollaborationProjectId, (Guid?)null), ct);
        // ExecuteUpdateAsync runs in the database immediately, not at SaveChanges. So sessions and
        // stacks are already unlinked when the telescope deletions below execute.
        await _db.Stacks.Where(s => s.CollaborationProjectId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.CollaborationProjectId, (Guid?)null), ct);

        // Delete contributor-owned telescopes (full cascade incl. files).
        // Skip the host's own/shared telescope if it somehow got linked.
        var contributorTelescopeIds = await _db.Collaborators
            .Where(c => c.CollaborationProjectId == id && c.Kind != CollaboratorKind.Host && c.ContributorTelescopeId != null)
            .Select(c => c.ContributorTelescopeId!.Value)
            .Distinct()
            .ToListAsync(ct);

        // Telescopes are deleted one at a time. Each call handles its own sessions, buckets,
        // photos and files.
        foreach (var telId in contributorTelescopeIds)
        {
            // Host collaborators were filtered out above, so only contributor telescopes reach
            // this call.
            await TelescopeDeletion.DeleteAsync(_db, _pathResolver, _hubContext, _logger, telId, ct);
        }

        // The project row is removed last, after its references are cleared and contributor
        // telescopes are gone.
        _db.CollaborationProjects.Remove(project);
        // The project removal is only written by this save.
        await _db.SaveChangesAsync(ct);

        // The count is the number of distinct contributor telescopes handed to TelescopeDeletion.
        _logger.LogInformation("Deleted collaboration project {Id} and {Count} contributor telescope(s)",
            id, contributorTelescopeIds.Count);
        // Success returns 204 with no body.
        return NoContent();
    }

    /// <summary>List a project's collaborators who have ever submitted an application.</summary>
    [HttpGet("{id:guid}/applications")]
    public async Task<IActionResult> Applications(Guid id, CancellationToken ct)
    {
        // Checks that the project exists so an unknown project gives 404 instead of an empty list.
        if (!await _db.CollaborationProjects.AnyAsync(p => p.Id == id, ct)) return NotFound();

        // Collaborators whose status is None never applied and are left out. The rest are listed
        // newest submission first.
        var list = await _db.Collaborators
            .Where(c => c.CollaborationProjectId == id && c.ApplicationStatus != ApplicationStatus.None)
            .OrderByDescending(c => c.ApplicationSubmittedAt)
            .Select(c => new CollaborationApplicationSummaryDto(
                c.Id,
                c.DisplayName,
                c.ContributorTelescope != null ? c.ContributorTelescope.Name : null,
                c.ApplicationStatus.ToString(),
                c.ApplicationSubmittedAt,
                c.ApplicationReviewedAt,
                c.ApplicationDeclineReason,
                c.ApplicationFrames.Count,
                c.ReturnToken))
            .ToListAsync(ct);

        // Returns an empty list when the project has no applications.
        return Ok(list);
    }

    /// <summary>A collaborator's application in detail, with the uploaded frame list.</summary>
    [HttpGet("{id:guid}/applications/{collaboratorId:guid}")]
    public async Task<IActionResult> ApplicationDetail(Guid id, Guid collaboratorId, CancellationToken ct)
    {
        // Matches on both ids, so a collaborator from another project gets 404.
        var collab = await _db.Collaborators
            .Include(c => c.ContributorTelescope)
            .FirstOrDefaultAsync(c => c.Id == collaboratorId && c.CollaborationProjectId == id, ct);
        // A collaborator who never applied is treated as not found.
        if (collab == null || collab.ApplicationStatus == ApplicationStatus.None) return NotFound();

        // Loads each uploaded frame with its requirement, channel, photo and metadata, for the
        // per-slot detail below.
        var frames = await _db.CollaborationApplicationFrames
            .Where(f => f.CollaboratorId == collaboratorId)
            .Include(f => f.Requirement).ThenInclude(r => r.Channel)
            .Include(f => f.Photo).ThenInclude(p => p!.Metadata)
            .ToListAsync(ct);

        // Frames are ordered by their requirement's DisplayOrder, matching the host's checklist.
        // Metadata is null when the frame has no photo or no metadata row. The final flag is true
        // only when a thumbnail has been generated.
        var detail = new CollaborationApplicationDetailDto(
            collab.Id,
            collab.DisplayName,
            collab.ContributorTelescope?.Name,
            collab.ApplicationStatus.ToString(),
            collab.ApplicationSubmittedAt,
            collab.ApplicationDeclineReason,
            frames.OrderBy(f => f.Requirement.DisplayOrder).Select(f => new CollaborationApplicationFrameDto(
                f.RequirementId,
                f.Requirement.FrameType.ToString(),
                f.Requirement.Channel?.Code,
                f.Requirement.Channel?.Name,
                f.PhotoId,
                f.DeclaredFileName,
                f.Photo?.Metadata != null ? new PhotoMetadataResponse(
                    f.Photo.Metadata.Filter,
                    f.Photo.Metadata.MinExposureSeconds,
                    f.Photo.Metadata.MaxExposureSeconds,
                    f.Photo.Metadata.IntegrationTimeSeconds,
                    f.Photo.Metadata.Gain) : null,
                f.Photo != null && f.Photo.ThumbnailStatus == ThumbnailStatus.Generated))
                .ToList());

        // Returns 200 with the assembled application detail.
        return Ok(detail);
    }

    /// <summary>Approve a collaborator's application.</summary>
    [HttpPost("{id:guid}/applications/{collaboratorId:guid}/approve")]
    public async Task<IActionResult> ApproveApplication(Guid id, Guid collaboratorId, CancellationToken ct)
    {
        // The collaborator must belong to this project. Otherwise the lookup returns null and the
        // action gives 404.
        var collab = await _db.Collaborators.FirstOrDefaultAsync(
            c => c.Id == collaboratorId && c.CollaborationProjectId == id, ct);
        // Only collaborators with an application can be approved. Any other existing status,
        // including Declined, can be changed to Approved.
        if (collab == null || collab.ApplicationStatus == ApplicationStatus.None) return NotFound();

        // Sets Approved regardless of the previous status.
        collab.ApplicationStatus = ApplicationStatus.Approved;
        // Stamps the review time in UTC.
        collab.ApplicationReviewedAt = DateTimeOffset.UtcNow;
        // Clears any reason left from an earlier decline.
        collab.ApplicationDeclineReason = null;
        // The decision is saved before the notification, so a client that refetches on the event
        // sees the new status.
        await _db.SaveChangesAsync(ct);

        // Sends the change event only after the save has succeeded.
        await NotifyCollaboratorAsync(collab.Id, ct);
        // Logs both the project and collaborator ids.
        _logger.LogInformation("Collaboration {Id}: approved application from collaborator {Collaborator}", id, collab.Id);
        // Success returns 204 with no body.
        return NoContent();
    }

    /// <summary>Decline a collaborator's application, with an optional reason.</summary>
    [HttpPost("{id:guid}/applications/{collaboratorId:guid}/decline")]
    public async Task<IActionResult> DeclineApplication(Guid id, Guid collaboratorId, [FromBody] ApplicationDecisionRequest req, CancellationToken ct)
    {
        // The collaborator must belong to this project.
        var collab = await _db.Collaborators.FirstOrDefaultAsync(
            c => c.Id == collaboratorId && c.CollaborationProjectId == id, ct);
        // Only collaborators with an application can be declined.
        if (collab == null || collab.ApplicationStatus == ApplicationStatus.None) return NotFound();

        // Sets Declined regardless of the previous status.
        collab.ApplicationStatus = ApplicationStatus.Declined;
        // Stamps the review time in UTC.
        collab.ApplicationReviewedAt = DateTimeOffset.UtcNow;
        // A blank or whitespace reason is stored as null. Otherwise it is trimmed.
        collab.ApplicationDeclineReason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();
        // Saved before notifying, as in approval.
        await _db.SaveChangesAsync(ct);

        // Sends the change event only after the save has succeeded.
        await NotifyCollaboratorAsync(collab.Id, ct);
        // Logs both the project and collaborator ids.
        _logger.LogInformation("Collaboration {Id}: declined application from collaborator {Collaborator}", id, collab.Id);
        // Success returns 204 with no body.
        return NoContent();
    }

    /// <summary>
    /// Sends only to the SignalR group named "collab:" followed by the collaborator id. Only
    /// connections that joined that group receive the event.
    /// </summary>
    private Task NotifyCollaboratorAsync(Guid collaboratorId, CancellationToken ct) =>
        _hubContext.Clients.Group($"collab:{collaboratorId}")
            .SendAsync("CollaboratorDataChanged", new CollaboratorDataChangedEvent(collaboratorId), ct);

    /// <summary>Per-project stats: totals, per-collaborator breakdown, nightly integration.</summary>
    [HttpGet("{id:guid}/stats")]
    public async Task<IActionResult> Stats(Guid id, CancellationToken ct)
    {
        // Checks that the project exists so an unknown project gives 404.
        if (!await _db.CollaborationProjects.AnyAsync(p => p.Id == id, ct)) return NotFound();

        // Projects only the columns the statistics use, rather than loading full collaborator
        // entities.
        var collaborators = await _db.Collaborators
            .Where(c => c.CollaborationProjectId == id)
            .Select(c => new
            {
                c.Id,
                c.DisplayName,
                c.Kind,
                c.IsActive,
                c.LastContributedAt,
                c.ContributorType,
                c.SubmissionStatus,
                c.ApplicationStatus
            })
            .ToListAsync(ct);

        // Only Contribution links attribute frames to collaborators.
        var sessionLinks = await _db.CollaborationSessions
            .Where(cs => cs.CollaborationProjectId == id && cs.Type == CollaborationSessionType.Contribution)
            .Select(cs => new { cs.SessionId, cs.CollaboratorId })
            .ToListAsync(ct);
        // When one session is linked to several collaborators, the first link returned wins, so
        // its frames are credited to a single collaborator.
        var sessionToCollaborator = sessionLinks
            .GroupBy(c => c.SessionId)
            .ToDictionary(g => g.Key, g => g.First().CollaboratorId);
        // Every contributed session id is a key of sessionToCollaborator, which is what makes the
        // indexer below safe.
        var contribSessionIds = sessionToCollaborator.Keys.ToList();

        // One row per downloaded frame of the contributed sessions, with just
        // the few columns the aggregations below need - not a full Photo +
        // PhotoMetadata join per grouping pass. Frames with no integration
        // time count as 0.
        List<PhotoStatRow> statRows = contribSessionIds.Count == 0
            ? new List<PhotoStatRow>()
            : await _db.Photos
                .Where(p => p.PhotoBucket != null
                    && contribSessionIds.Contains(p.PhotoBucket.SessionId)
                    && p.DownloadStatus == DownloadStatus.Downloaded)
                .Select(p => new PhotoStatRow(
                    p.PhotoBucket!.SessionId,
                    p.PhotoBucket.PhotoType == PhotoType.Light,
                    p.CapturedAt,
                    _db.PhotoMetadata
                        .Where(m => m.PhotoId == p.Id)
                        .Select(m => m.IntegrationTimeSeconds)
                        .FirstOrDefault()))
                .ToListAsync(ct);

        // Every statRow came from a session in contribSessionIds, so the sessionToCollaborator
        // lookup always finds its key.
        var rows = statRows
            .Select(r => new { CollaboratorId = sessionToCollaborator[r.SessionId], r.IsLight, r.CapturedAt, r.Integration })
            .ToList();

        // Every collaborator gets a row, even one with no frames, with zeros. Light frames and
        // their summed integration are counted separately from non-light frames. Rows are sorted
        // by integration, highest first.
        var collaboratorStats = collaborators
            .Select(c =>
            {
                // Filters the shared row list per collaborator, which scans it once for each
                // collaborator.
                var mine = rows.Where(r => r.CollaboratorId == c.Id).ToList();
                // Builds the per-collaborator entry from that collaborator's own frames.
                return new CollaboratorStatsDto(
                    c.Id,
                    c.DisplayName,
                    c.Kind.ToString(),
                    c.IsActive,
                    mine.Count(r => r.IsLight),
                    0,
                    mine.Count(r => !r.IsLight),
                    mine.Where(r => r.IsLight).Sum(r => r.Integration ?? 0),
                    c.LastContributedAt,
                    c.ContributorType.ToString(),
                    c.SubmissionStatus.ToString(),
                    c.ApplicationStatus.ToString());
            })
            .OrderByDescending(c => c.ApprovedIntegrationSeconds)
            .ToList();

        // Light frames are grouped by UTC calendar day, and frames without a capture time are
        // skipped. The key is a fixed-width year-month-day string, so sorting by string also sorts
        // by date.
        var dailyPoints = rows
            .Where(r => r.IsLight && r.CapturedAt != null)
            .GroupBy(r => r.CapturedAt!.Value.UtcDateTime.ToString("yyyy-MM-dd"))
            .OrderBy(g => g.Key)
            .Select(g => new CollaborationDailyPoint(
                g.Key,
                g.Count(),
                g.Sum(r => r.Integration ?? 0)))
            .ToList();

        // The collaborator total leaves out Pending and Declined applicants. Collaborators with
        // status None or Approved are counted. Frame and integration totals include light frames
        // only.
        var totals = new CollaborationStatsTotals(
            collaborators.Count(c => c.ApplicationStatus != ApplicationStatus.Pending
                                     && c.ApplicationStatus != ApplicationStatus.Declined),
            rows.Count(r => r.IsLight),
            0,
            rows.Where(r => r.IsLight).Sum(r => r.Integration ?? 0));

        // Returns the totals, the per-collaborator list and the nightly points together.
        return Ok(new CollaborationStatsDto(totals, collaboratorStats, dailyPoints));
    }

    /// <summary>Release a contributor's sessions to normal local ownership.</summary>
    [HttpPost("{id:guid}/collaborators/{collaboratorId:guid}/release")]
    public async Task<IActionResult> ReleaseContributor(Guid id, Guid collaboratorId, CancellationToken ct)
    {
        // The collaborator must belong to this project.
        var collab = await _db.Collaborators
            .FirstOrDefaultAsync(c => c.Id == collaboratorId && c.CollaborationProjectId == id, ct);
        // A collaborator from another project, or an unknown id, gets 404.
        if (collab == null) return NotFound();

        // Stays 0 when the collaborator has no contributor telescope.
        var released = 0;
        // Only a collaborator with a contributor telescope has sessions to release.
        if (collab.ContributorTelescopeId is { } tid)
        {
            // The ids are captured first because the next update clears IsExternallyManaged on
            // these sessions, and then they could no longer be found by that flag for the bucket
            // update.
            var sessionIds = await _db.Sessions
                .Where(s => s.TelescopeId == tid && s.IsExternallyManaged)
                .Select(s => s.Id)
                .ToListAsync(ct);

            // released is the number of session rows updated.
            released = await _db.Sessions
                .Where(s => sessionIds.Contains(s.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsExternallyManaged, false), ct);

            // Clears the flag on the matching buckets of those same sessions.
            await _db.PhotoBuckets
                .Where(b => sessionIds.Contains(b.SessionId) && b.IsExternallyManaged)
                .ExecuteUpdateAsync(b => b.SetProperty(x => x.IsExternallyManaged, false), ct);
        }

        // The collaborator is marked Submitted even when no sessions were released.
        collab.SubmissionStatus = SubmissionStatus.Submitted;
        // An existing submission time is kept; only a missing one is set to now.
        collab.SubmittedAt ??= DateTimeOffset.UtcNow;
        // Persists the collaborator changes. The session and bucket updates were already written
        // by ExecuteUpdateAsync.
        await _db.SaveChangesAsync(ct);

        // Logs how many sessions were released, for which collaborator and project.
        _logger.LogInformation("Released {Released} session(s) for collaborator {Collaborator} in project {Project}",
            released, collaboratorId, id);
        // Returns the released session count.
        return Ok(new { released });
    }

    /// <summary>
    /// Sky coordinates for a session, read from its earliest downloaded light
    /// frame: the frame's metadata first, else the FITS headers on disk.
    /// </summary>
    private async Task<(double? Ra, double? Dec)> ResolveSessionCoordsAsync(Guid sessionId, CancellationToken ct)
    {
        // The earliest downloaded light frame with a local path, ordered by capture time, is the
        // only frame consulted. Later frames are never tried.
        var frame = await _db.Photos
            .Include(p => p.Metadata)
            .Where(p => p.PhotoBucket != null
                && p.PhotoBucket.SessionId == sessionId
                && p.PhotoBucket.PhotoType == PhotoType.Light
                && p.DownloadStatus == DownloadStatus.Downloaded
                && p.LocalPath != null)
            .OrderBy(p => p.CapturedAt)
            .FirstOrDefaultAsync(ct);

        // A session without such a frame resolves to no coordinates.
        if (frame == null) return (null, null);

        // Stored metadata is used only when both values are present. Otherwise the file headers
        // are read.
        if (frame.Metadata is { RaDegrees: not null, DecDegrees: not null })
            return (frame.Metadata.RaDegrees!.Value, frame.Metadata.DecDegrees!.Value);

        // Reading the headers requires the file to exist on disk at the resolved absolute path.
        var abs = _pathResolver.ToAbsolute(frame.LocalPath);
        // An empty path or a missing file skips header reading and returns no coordinates.
        if (!string.IsNullOrEmpty(abs) && System.IO.File.Exists(abs))
        {
            // A header read failure is contained so the caller gets an unresolved result, not an
            // exception.
            try
            {
                // Only headers are read, not image data.
                var headers = FitsReader.ReadHeadersOnly(abs);
                // Returns whatever pair the extractor yields, which may still contain nulls.
                return MetadataIndexingService.ExtractEquatorialCoords(headers);
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only and fall through to the null result.
                _logger.LogDebug(ex, "Failed reading coords from {Path}", abs);
            }
        }

        // Reached when the file is missing or its headers could not be read.
        return (null, null);
    }

    /// <summary>
    /// Computes the single-project equivalent of List's batched statistics with separate queries.
    /// </summary>
    private async Task<CollaborationProjectDto> BuildDtoAsync(CollaborationProject p, CancellationToken ct)
    {
        // Counts every collaborator row in the project, whatever its kind or status.
        var collaboratorCount = await _db.Collaborators
            .CountAsync(c => c.CollaborationProjectId == p.Id, ct);

        // This list can repeat a session id. Contains below still counts each frame once, matching
        // the de-duplicated counting in List.
        var contribSessionIds = await _db.CollaborationSessions
            .Where(cs => cs.CollaborationProjectId == p.Id && cs.Type == CollaborationSessionType.Contribution)
            .Select(cs => cs.SessionId)
            .ToListAsync(ct);

        // Counts downloaded light frames across all contributed sessions. The same number is used
        // for approved and total.
        var approved = await _db.Photos
            .CountAsync(ph => ph.PhotoBucket != null
                && ph.PhotoBucket.PhotoType == PhotoType.Light
                && ph.DownloadStatus == DownloadStatus.Downloaded
                && contribSessionIds.Contains(ph.PhotoBucket.SessionId), ct);
        // Total is set equal to the approved count.
        var total = approved;

        // Passed through to the DTO unchanged.
        var pending = 0;
        // Channel is included because BuildSlots reads its code and name.
        var requirements = await _db.CollaborationApplicationRequirements
            .Include(r => r.Channel)
            .Where(r => r.CollaborationProjectId == p.Id)
            .ToListAsync(ct);
        // Pending and approved application counts use the same statuses as List.
        var pendingApps = await _db.Collaborators
            .CountAsync(c => c.CollaborationProjectId == p.Id && c.ApplicationStatus == ApplicationStatus.Pending, ct);
        // Counts Approved applications with a separate query.
        var approvedApps = await _db.Collaborators
            .CountAsync(c => c.CollaborationProjectId == p.Id && c.ApplicationStatus == ApplicationStatus.Approved, ct);

        // Assembles the response in the same shape as List's entries.
        return MapToDto(p, collaboratorCount, pending, approved, total, BuildSlots(requirements), pendingApps, approvedApps);
    }

    /// <summary>
    /// One row per downloaded frame for the statistics. Integration is null when the frame has no
    /// metadata row, and the sums treat null as 0.
    /// </summary>
    private sealed record PhotoStatRow(Guid SessionId, bool IsLight, DateTimeOffset? CapturedAt, double? Integration);

    /// <summary>
    /// The required-frame checklist for an application, ordered as the host
    /// configured it. Shared by <see cref="BuildDtoAsync"/> and the bulk
    /// <see cref="List"/> action - needs the requirement's <see cref="Channel"/>
    /// navigation property loaded by the caller (for the display code/name).
    /// </summary>
    internal static List<ApplicationSlotDto> BuildSlots(IEnumerable<CollaborationApplicationRequirement> reqs) =>
        reqs.OrderBy(r => r.DisplayOrder)
            .Select(r => new ApplicationSlotDto(
                r.Id, r.FrameType.ToString(), r.ChannelId, r.Channel?.Code, r.Channel?.Name, r.DisplayOrder))
            .ToList();

    /// <summary>
    /// The share link uses the scheme and host of the current request, so it reflects the address
    /// the caller used to reach the API. MapToDto therefore needs an active HTTP request.
    /// </summary>
    private CollaborationProjectDto MapToDto(
        CollaborationProject p,
        int collaboratorCount,
        int pending,
        int approved,
        int total,
        List<ApplicationSlotDto> slots,
        int pendingApplications,
        int approvedApplications) => new(
        p.Id,
        p.AstroKey,
        MagicLink: $"{Request.Scheme}://{Request.Host}/collab/{p.AstroKey}",
        p.ProjectName,
        p.HostDisplayName,
        p.TargetSpaceObjectId,
        p.TargetSpaceObject?.Name,
        p.TargetRaDegrees,
        p.TargetDecDegrees,
        p.InterestRadiusDegrees,
        p.RadiusPreset.ToString(),
        p.Status.ToString(),
        p.CreatedAt,
        p.ExpiresAt,
        collaboratorCount,
        pending,
        approved,
        total,
        p.AccessMode.ToString(),
        slots,
        pendingApplications,
        approvedApplications);
}
