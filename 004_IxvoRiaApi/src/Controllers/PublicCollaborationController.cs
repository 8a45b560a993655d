/*
 * Serves the public collaboration link endpoints. Every action first resolves the project from the
 * astroKey route value through LoadAsync and answers 404 when none matches; every action except
 * Stats also answers 410 for an archived project. Read actions return project details and roll-up
 * stats built by BuildStatsAsync. Write actions find or create a Collaborator through
 * ContributorResolver and return its ReturnToken inside a /collab/{astroKey}/me/ link. The
 * upload-init and apply-init actions also validate file names, extensions, sizes and free disk
 * space, then save an UploadBatch with Pending UploadFile rows that the client fills through
 * /api/collab/tus.
 */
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
/// Public (unauthenticated) endpoints backing the /collab pages that hosts share with other
/// IxvoRia users. No auth / API key — the AstroKey in the route identifies the collaboration.
/// Anyone with the link can see the project info and stats and, depending on how the host
/// configured contribution settings, register, upload or apply.
/// </summary>
[ApiController]
[Route("api/collab")]
public class PublicCollaborationController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly ILogger<PublicCollaborationController> _logger;
    // Scheduler-wake + stats-invalidate seams; optional, so they may be null.
    private readonly IProjectSchedulerWakeSignal? _projectWake;
    private readonly IProjectProgressInvalidator? _projectProgress;

    /// <summary>
    /// The count cap is enforced only in UploadInit; ApplyInit uses the byte cap and extension
    /// list, and its file count always equals the number of requirements.
    /// </summary>
    private const int MaxFilesPerBatch = 5000;
    /// <summary>
    /// Equals 100 × 1024³ bytes and is compared against the sum of client-declared sizes, not bytes
    /// actually received.
    /// </summary>
    private const long MaxBatchBytes = 107374182400L; // 100 GB
    /// <summary>
    /// Matched case-insensitively against the end of the file name, so "M31.FITS" passes while
    /// "m31.fits.txt" is rejected.
    /// </summary>
    private static readonly string[] AllowedExtensions = { ".fit", ".fits", ".fts", ".zip" };

    /// <summary>
    /// The two trailing services default to null so the controller can be built without them; in
    /// this class they are only forwarded to photo deletion during a re-apply.
    /// </summary>
    public PublicCollaborationController(IxvoRiaDbContext db, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hubContext, ILogger<PublicCollaborationController> logger, IProjectSchedulerWakeSignal? projectWake = null, IProjectProgressInvalidator? projectProgress = null)
    {
        _db = db;
        _pathResolver = pathResolver;
        _hubContext = hubContext;
        _logger = logger;
        _projectWake = projectWake;
        _projectProgress = projectProgress;
    }

    /// <summary>
    /// Read-only: combines project fields, live stats and the application slots into one payload; a
    /// project without a target object sends a null target name.
    /// </summary>
    [HttpGet("{astroKey}/info")]
    public async Task<IActionResult> Info(string astroKey, CancellationToken ct)
    {
        var project = await LoadAsync(astroKey, ct);
        if (project == null)
        {
            return NotFound(new { message = "Collaboration not found." });
        }
        if (project.Status == CollaborationProjectStatus.Archived)
        {
            return StatusCode(410, new { message = "This collaboration link is no longer active." });
        }

        var stats = await BuildStatsAsync(project.Id, ct);
        // Requirements are loaded with their Channel and passed to the shared BuildSlots helper to
        // form the slot list.
        var requirements = await _db.CollaborationApplicationRequirements
            .Include(r => r.Channel)
            .Where(r => r.CollaborationProjectId == project.Id)
            .ToListAsync(ct);

        return Ok(new PublicCollaborationInfoDto(
            project.ProjectName,
            project.HostDisplayName,
            project.TargetSpaceObject?.Name,
            project.TargetRaDegrees,
            project.TargetDecDegrees,
            project.InterestRadiusDegrees,
            project.Status.ToString(),
            stats,
            project.AccessMode.ToString(),
            CollaborationProjectsController.BuildSlots(requirements),
            project.AllowWebContributors,
            project.AllowIntegratedContributors));
    }

    /// <summary>
    /// Lighter endpoint for refreshing counts; it has no archive check, so an archived project
    /// still returns its stats here.
    /// </summary>
    [HttpGet("{astroKey}/stats")]
    public async Task<IActionResult> Stats(string astroKey, CancellationToken ct)
    {
        var project = await LoadAsync(astroKey, ct);
        if (project == null)
        {
            return NotFound(new { message = "Collaboration not found." });
        }
        var stats = await BuildStatsAsync(project.Id, ct);
        return Ok(stats);
    }

    /// <summary>
    /// Registers a web contributor without any files; only allowed on active projects that accept
    /// web contributors.
    /// </summary>
    [HttpPost("{astroKey}/register")]
    public async Task<IActionResult> Register(string astroKey, [FromBody] CollabRegisterRequest request, CancellationToken ct)
    {
        var project = await LoadAsync(astroKey, ct);
        if (project == null)
        {
            return NotFound(new { message = "Collaboration not found." });
        }
        if (project.Status == CollaborationProjectStatus.Archived)
        {
            return StatusCode(410, new { message = "This collaboration link is no longer active." });
        }
        if (!project.AllowWebContributors)
        {
            return StatusCode(403, new { message = "This collaboration is not accepting web contributions." });
        }

        // Null becomes empty before trimming, so missing, empty and whitespace-only values all
        // reach the 400 responses below.
        var name = (request.Name ?? "").Trim();
        var telescopeName = (request.TelescopeName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { message = "Your name is required." });
        }
        if (string.IsNullOrWhiteSpace(telescopeName))
        {
            return BadRequest(new { message = "A telescope name is required." });
        }

        // Find-or-create Telescope + Collaborator. Web-registered, so the row is
        // stamped as a Web contributor and starts with no IxvoRia installation id.
        var (_, collaborator) = await ContributorResolver.ResolveAsync(_db, project.Id, name, telescopeName,
            CollaboratorKind.Anonymous, null, _logger, ct, ContributorType.Web);

        _logger.LogInformation("Collab {Project}: registered contributor '{Name}' / '{Scope}'",
            project.Id, name, telescopeName);

        // Built from the incoming request's scheme and host, so the link uses whatever host name
        // the caller reached; the token alone identifies the contributor on the /me page.
        var returnUrl = $"{Request.Scheme}://{Request.Host}/collab/{astroKey}/me/{collaborator.ReturnToken}";
        return Ok(new CollabRegisterResponse(collaborator.ReturnToken, returnUrl));
    }

    /// <summary>
    /// Mirrors Register but is gated by AllowIntegratedContributors and also needs a
    /// RemoteInstallationId.
    /// </summary>
    [HttpPost("{astroKey}/enroll-integrated")]
    public async Task<IActionResult> EnrollIntegrated(string astroKey, [FromBody] EnrollIntegratedRequest request, CancellationToken ct)
    {
        var project = await LoadAsync(astroKey, ct);
        if (project == null)
        {
            return NotFound(new { message = "Collaboration not found." });
        }
        if (project.Status == CollaborationProjectStatus.Archived)
        {
            return StatusCode(410, new { message = "This collaboration link is no longer active." });
        }
        if (!project.AllowIntegratedContributors)
        {
            return StatusCode(403, new { message = "This collaboration does not accept IxvoRia-integrated contributors." });
        }

        var name = (request.Name ?? "").Trim();
        var telescopeName = (request.TelescopeName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { message = "Your name is required." });
        }
        if (string.IsNullOrWhiteSpace(telescopeName))
        {
            return BadRequest(new { message = "A telescope name is required." });
        }
        // The installation id is checked for blankness but passed on untrimmed.
        if (string.IsNullOrWhiteSpace(request.RemoteInstallationId))
        {
            return BadRequest(new { message = "A remote installation id is required." });
        }

        // Find-or-create keyed on (project, remote installation id).
        var (_, collaborator) = await ContributorResolver.ResolveAsync(_db, project.Id, name, telescopeName,
            CollaboratorKind.IxvoRiaInstance, request.RemoteInstallationId, _logger, ct, ContributorType.Integrated);

        _logger.LogInformation("Collab {Project}: enrolled integrated contributor '{Name}' ({Install})",
            project.Id, name, request.RemoteInstallationId);

        var returnUrl = $"{Request.Scheme}://{Request.Host}/collab/{astroKey}/me/{collaborator.ReturnToken}";
        return Ok(new EnrollIntegratedResponse(collaborator.ReturnToken, returnUrl));
    }

    /// <summary>
    /// Validates the contributor and the declared file list, saves a new Uploading batch with one
    /// Pending row per file, then binds the batch to a contributor's ReturnToken.
    /// </summary>
    [HttpPost("{astroKey}/upload-init")]
    public async Task<IActionResult> UploadInit(string astroKey, [FromBody] CollabUploadInitRequest request, CancellationToken ct)
    {
        var project = await LoadAsync(astroKey, ct);
        if (project == null)
        {
            return NotFound(new { message = "Collaboration not found." });
        }
        if (project.Status == CollaborationProjectStatus.Archived)
        {
            return StatusCode(410, new { message = "This collaboration link is no longer active." });
        }
        if (!project.AllowWebContributors)
        {
            return StatusCode(403, new { message = "This collaboration is not accepting web contributions." });
        }

        var name = (request.CollaboratorName ?? "").Trim();
        var telescopeName = (request.TelescopeName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { message = "Your name is required." });
        }
        if (string.IsNullOrWhiteSpace(telescopeName))
        {
            return BadRequest(new { message = "A telescope name is required." });
        }

        // If a returnToken is supplied it must belong to this project; an empty/absent token
        // means anonymous → resolved by name. A submitted contributor cannot re-upload.
        Collaborator? existing = null;
        // Scoped to this project, so a token issued for another collaboration finds nothing and
        // leaves existing null.
        if (!string.IsNullOrWhiteSpace(request.ReturnToken))
        {
            existing = await _db.Collaborators.FirstOrDefaultAsync(
                c => c.CollaborationProjectId == project.Id && c.ReturnToken == request.ReturnToken, ct);
        }
        else if (project.AccessMode != CollaborationAccessMode.ApplicationRequired)
        {
            // Name fallback matches only non-host rows with the exact display name and no
            // installation id, so integrated contributors are never picked up by name.
            existing = await _db.Collaborators.FirstOrDefaultAsync(c =>
                c.CollaborationProjectId == project.Id
                && c.Kind != CollaboratorKind.Host
                && c.DisplayName == name
                && c.RemoteInstallationId == null, ct);
        }

        // Enforce: in an application-required collaboration, uploads are only allowed once the
        // contributor has been approved.
        if (project.AccessMode == CollaborationAccessMode.ApplicationRequired)
        {
            // No name fallback runs in this mode, so without a matching token existing is null and
            // the request gets 403.
            if (existing == null || existing.ApplicationStatus != ApplicationStatus.Approved)
            {
                return StatusCode(403, new { message = "Your application must be approved before you can upload." });
            }
        }

        // For a contributor not found above, existing is null, the comparison is false and the
        // upload continues.
        if (existing?.SubmissionStatus == SubmissionStatus.Submitted)
        {
            return StatusCode(403, new { message = "Your data has been submitted and can no longer be changed." });
        }

        // Path.GetFileName strips folders, and hidden or empty entries are silently dropped; for
        // example "raw/m31_001.fits" (50 bytes), ".DS_Store" (4 bytes) and "m31_002.fit" (0 bytes)
        // leave only "m31_001.fits".
        var files = (request.Files ?? new List<InitUploadFileRequest>())
            .Select(f => new
            {
                Name = Path.GetFileName(f.Name ?? ""),
                f.Size,
            })
            .Where(f => !string.IsNullOrEmpty(f.Name) && !f.Name.StartsWith('.') && f.Size > 0)
            .ToList();

        if (files.Count == 0)
        {
            return BadRequest(new { message = "No valid files to upload." });
        }
        if (files.Count > MaxFilesPerBatch)
        {
            return BadRequest(new { message = $"Too many files (max {MaxFilesPerBatch} per upload)." });
        }
        // Checked on the filtered list, so one wrong extension rejects the whole batch rather than
        // being skipped.
        if (files.Any(f => !AllowedExtensions.Any(ext => f.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))))
        {
            return BadRequest(new { message = "Only .fit, .fits, .fts and .zip files are accepted." });
        }
        var totalBytes = files.Sum(f => f.Size);
        if (totalBytes > MaxBatchBytes)
        {
            return BadRequest(new { message = "This upload exceeds the maximum allowed size." });
        }
        // Requires 5% headroom over the declared total: 2,000,000,000 bytes needs at least
        // 2,100,000,000 free; if AvailableBytesFor yields no long value the pattern fails and the
        // check is skipped.
        var free = ManualUploadController.AvailableBytesFor(_pathResolver.BasePath);
        if (free is long freeBytes && freeBytes < totalBytes + totalBytes / 20)
        {
            _logger.LogWarning(
                "Collab upload init rejected for project {Project}: need ~{Need} bytes but only {Free} free",
                project.Id, totalBytes, freeBytes);
            return StatusCode(507, new { message = "The host does not have enough free disk space for this upload." });
        }

        // The batch expires 48 hours after creation; LastActivityAt starts at the same instant.
        var now = DateTimeOffset.UtcNow;
        // No telescope row is linked here; the contributor is carried by display name and
        // telescope name until the ReturnToken is stamped below.
        var batch = new UploadBatch
        {
            TelescopeId = null,
            SpaceObjectId = project.TargetSpaceObjectId,
            Status = UploadBatchStatus.Uploading,
            TotalFiles = files.Count,
            TotalBytes = totalBytes,
            CreatedAt = now,
            LastActivityAt = now,
            ExpiresAt = now.AddHours(48),
            CollaborationProjectId = project.Id,
            CollaboratorDisplayName = name,
            CollaboratorTelescopeName = telescopeName,
            CollaboratorKind = CollaboratorKind.Anonymous,
        };
        _db.UploadBatches.Add(batch);

        var uploadFiles = files.Select(f => new UploadFile
        {
            UploadBatchId = batch.Id,
            FileName = f.Name,
            DeclaredSizeBytes = f.Size,
            Status = UploadFileStatus.Pending,
        }).ToList();
        _db.UploadFiles.AddRange(uploadFiles);
        // The batch and file rows are saved before the contributor is resolved; the token is then
        // attached with a second save.
        await _db.SaveChangesAsync(ct);

        // Bind the contributor to their Telescope + Collaborator (returning-or-new). An existing
        // returnToken keeps its Collaborator; otherwise the resolver find-or-creates it.
        Collaborator collaborator;
        // Only a matched returnToken reuses the row; a name-matched contributor or an unmatched
        // token goes through the resolver.
        if (existing != null && !string.IsNullOrWhiteSpace(request.ReturnToken))
        {
            collaborator = existing;
        }
        else
        {
            var (_, resolved) = await ContributorResolver.ResolveAsync(_db, project.Id, name, telescopeName,
                CollaboratorKind.Anonymous, null, _logger, ct, ContributorType.Web);
            collaborator = resolved;
        }
        batch.ContributorReturnToken = collaborator.ReturnToken;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Collab upload batch {BatchId} for project {Project}: {Count} file(s), {Bytes} bytes from '{Name}' / '{Scope}'",
            batch.Id, project.Id, uploadFiles.Count, totalBytes, name, telescopeName);

        var photosReturnUrl = $"{Request.Scheme}://{Request.Host}/collab/{astroKey}/me/{collaborator.ReturnToken}";
        // File ids come from the rows saved above, and the client sends each file to the tus path
        // returned here.
        return Ok(new CollabInitUploadResponse(
            batch.Id,
            "/api/collab/tus",
            uploadFiles.Select(f => new InitUploadFileResponse(f.Id, f.FileName, f.DeclaredSizeBytes)).ToList(),
            collaborator.ReturnToken,
            photosReturnUrl));
    }

    /// <summary>
    /// Apply for an application-required collaboration: records the contributor as a Pending
    /// applicant, stores one frame per required slot, replaces any previously-applied
    /// frames (a re-apply after a decline), and hands back an application-tagged tus batch.
    /// </summary>
    [HttpPost("{astroKey}/apply-init")]
    public async Task<IActionResult> ApplyInit(string astroKey, [FromBody] CollabApplyInitRequest request, CancellationToken ct)
    {
        var project = await LoadAsync(astroKey, ct);
        if (project == null)
        {
            return NotFound(new { message = "Collaboration not found." });
        }
        if (project.Status == CollaborationProjectStatus.Archived)
        {
            return StatusCode(410, new { message = "This collaboration link is no longer active." });
        }
        if (project.AccessMode != CollaborationAccessMode.ApplicationRequired)
        {
            return BadRequest(new { message = "This collaboration does not require an application." });
        }

        // Integrated versus web is decided only by whether a RemoteInstallationId was sent, and
        // each kind is checked against its own host setting.
        var isIntegrated = !string.IsNullOrWhiteSpace(request.RemoteInstallationId);
        if (isIntegrated && !project.AllowIntegratedContributors)
        {
            return StatusCode(403, new { message = "This collaboration does not accept IxvoRia-integrated contributors." });
        }
        if (!isIntegrated && !project.AllowWebContributors)
        {
            return StatusCode(403, new { message = "This collaboration is not accepting web contributions." });
        }

        var name = (request.CollaboratorName ?? "").Trim();
        var telescopeName = (request.TelescopeName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { message = "Your name is required." });
        }
        if (string.IsNullOrWhiteSpace(telescopeName))
        {
            return BadRequest(new { message = "A telescope name is required." });
        }

        // Every required slot must be filled, each with exactly one clean file.
        var requirements = await _db.CollaborationApplicationRequirements
            .Where(r => r.CollaborationProjectId == project.Id)
            .ToListAsync(ct);
        // An application-required project with no requirements cannot be applied to at all.
        if (requirements.Count == 0)
        {
            return BadRequest(new { message = "This collaboration has no application requirements." });
        }

        var submittedSlots = request.Slots ?? new List<CollabApplySlotRequest>();
        var pairs = new List<(CollaborationApplicationRequirement Requirement, string FileName, long Size)>();
        // Iterates requirements, not submitted slots, so unknown slot ids are ignored and a
        // duplicate slot resolves to its first entry; with three requirements and slots for two,
        // the missing one returns 400.
        foreach (var req in requirements)
        {
            var slot = submittedSlots.FirstOrDefault(s => s.RequirementId == req.Id);
            var fileName = Path.GetFileName(slot?.FileName ?? "");
            if (string.IsNullOrEmpty(fileName) || fileName.StartsWith('.') || (slot?.Size ?? 0) <= 0)
            {
                return BadRequest(new { message = "Every required frame must be filled before submitting." });
            }
            if (!AllowedExtensions.Any(ext => fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            {
                return BadRequest(new { message = "Only .fit, .fits, .fts and .zip files are accepted." });
            }
            pairs.Add((req, fileName, slot?.Size ?? 0L));
        }

        // Same byte cap and 5% free-space headroom as UploadInit, applied to the sum of slot
        // sizes.
        var totalBytes = pairs.Sum(p => p.Size);
        if (totalBytes > MaxBatchBytes)
        {
            return BadRequest(new { message = "This upload exceeds the maximum allowed size." });
        }
        var free = ManualUploadController.AvailableBytesFor(_pathResolver.BasePath);
        if (free is long freeBytes && freeBytes < totalBytes + totalBytes / 20)
        {
            return StatusCode(507, new { message = "The host does not have enough free disk space for this upload." });
        }

        // Resolve the contributor (find-or-create), mark them a Pending applicant, and replace any
        // frames from a previous apply (this covers re-apply after a decline).
        var (_, collaborator) = isIntegrated
            ? await ContributorResolver.ResolveAsync(_db, project.Id, name, telescopeName,
                CollaboratorKind.IxvoRiaInstance, request.RemoteInstallationId, _logger, ct, ContributorType.Integrated)
            : await ContributorResolver.ResolveAsync(_db, project.Id, name, telescopeName,
                CollaboratorKind.Anonymous, null, _logger, ct, ContributorType.Web);

        // Resets any earlier review, so a declined applicant goes back to Pending with the
        // reviewed time and decline reason cleared.
        collaborator.ApplicationStatus = ApplicationStatus.Pending;
        collaborator.ApplicationSubmittedAt = DateTimeOffset.UtcNow;
        collaborator.ApplicationReviewedAt = null;
        collaborator.ApplicationDeclineReason = null;

        // Old frames are removed and saved first; then the photos of the collaborator's audition
        // session are deleted.
        var existingFrames = await _db.CollaborationApplicationFrames
            .Where(f => f.CollaboratorId == collaborator.Id)
            .ToListAsync(ct);
        if (existingFrames.Count > 0)
        {
            _db.CollaborationApplicationFrames.RemoveRange(existingFrames);
            await _db.SaveChangesAsync(ct);

            // Only the first audition session found is used; the cast to Guid? makes "none" come
            // back as null instead of an empty Guid.
            var sessionId = await _db.CollaborationSessions
                .Where(cs => cs.CollaboratorId == collaborator.Id && cs.Type == CollaborationSessionType.Audition)
                .Select(cs => (Guid?)cs.SessionId)
                .FirstOrDefaultAsync(ct);
            if (sessionId != null)
            {
                var sid = sessionId.Value;
                var photoIds = await _db.Photos
                    .Where(p => p.PhotoBucket != null && p.PhotoBucket.SessionId == sid)
                    .Select(p => p.Id)
                    .ToListAsync(ct);
                // Photos are deleted one at a time, passing the optional wake and progress
                // services through.
                foreach (var pid in photoIds)
                {
                    await IxvoRia.Api.Services.PhotoDeletion.DeletePhotoAsync(_db, _pathResolver, _hubContext, _logger, pid, _projectWake, _projectProgress);
                }
            }
        }

        // Store the new frame for each slot — re-applying replaces, never accumulates.
        foreach (var (req, fileName, size) in pairs)
        {
            // Each frame stores only the declared file name against its requirement; the new rows
            // are saved together with the batch below.
            _db.CollaborationApplicationFrames.Add(new CollaborationApplicationFrame
            {
                CollaboratorId = collaborator.Id,
                RequirementId = req.Id,
                DeclaredFileName = fileName,
            });
        }

        var now = DateTimeOffset.UtcNow;
        // Matches UploadInit's batch except for IsApplication, which marks it as carrying audition
        // frames.
        var batch = new UploadBatch
        {
            TelescopeId = null,
            SpaceObjectId = project.TargetSpaceObjectId,
            Status = UploadBatchStatus.Uploading,
            TotalFiles = pairs.Count,
            TotalBytes = totalBytes,
            CreatedAt = now,
            LastActivityAt = now,
            ExpiresAt = now.AddHours(48),
            CollaborationProjectId = project.Id,
            CollaboratorDisplayName = name,
            CollaboratorTelescopeName = telescopeName,
            CollaboratorKind = CollaboratorKind.Anonymous,
            IsApplication = true,
        };
        _db.UploadBatches.Add(batch);

        var uploadFiles = pairs.Select(p => new UploadFile
        {
            UploadBatchId = batch.Id,
            FileName = p.FileName,
            DeclaredSizeBytes = p.Size,
            Status = UploadFileStatus.Pending,
        }).ToList();
        _db.UploadFiles.AddRange(uploadFiles);
        // One save commits the applicant status changes, new frames, batch and file rows together.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Collab {Project}: application from '{Name}' — {Count} audition frame(s)",
            project.Id, name, pairs.Count);

        var photosReturnUrl = $"{Request.Scheme}://{Request.Host}/collab/{astroKey}/me/{collaborator.ReturnToken}";
        return Ok(new CollabInitUploadResponse(
            batch.Id,
            "/api/collab/tus",
            uploadFiles.Select(f => new InitUploadFileResponse(f.Id, f.FileName, f.DeclaredSizeBytes)).ToList(),
            collaborator.ReturnToken,
            photosReturnUrl));
    }

    /// <summary>
    /// Returns null when no project has this AstroKey; the target object is included so Info can
    /// read its name.
    /// </summary>
    private async Task<CollaborationProject?> LoadAsync(string astroKey, CancellationToken ct)
    {
        return await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .FirstOrDefaultAsync(p => p.AstroKey == astroKey, ct);
    }

    /// <summary>
    /// Runs up to three queries: counts collaborators whose application status is neither Pending
    /// nor Declined, gathers Contribution session ids, then collects downloaded Light photos from
    /// those sessions.
    /// </summary>
    private async Task<PublicCollaborationStatsDto> BuildStatsAsync(Guid projectId, CancellationToken ct)
    {
        // Stats are roll-ups of Light photos with DownloadStatus = Downloaded, limited to
        // photos in this project's Contribution sessions; audition sessions are excluded.
        // Pending and declined applicants are not counted as contributors.
        var contributorCount = await _db.Collaborators
            .CountAsync(c => c.CollaborationProjectId == projectId
                && c.ApplicationStatus != ApplicationStatus.Pending
                && c.ApplicationStatus != ApplicationStatus.Declined, ct);

        var contribSessionIds = await _db.CollaborationSessions
            .Where(cs => cs.CollaborationProjectId == projectId && cs.Type == CollaborationSessionType.Contribution)
            .Select(cs => cs.SessionId)
            .ToListAsync(ct);

        var lightPhotoIds = await _db.Photos
            .Where(p =>
                p.PhotoBucket != null
                && p.PhotoBucket.PhotoType == PhotoType.Light
                && p.DownloadStatus == DownloadStatus.Downloaded
                && contribSessionIds.Contains(p.PhotoBucket.SessionId))
            .Select(p => p.Id)
            .ToListAsync(ct);

        // With no matching photos the metadata query is skipped and the total is 0; otherwise
        // integration seconds are summed across those photos' metadata rows.
        var totalIntegrationSeconds = lightPhotoIds.Count == 0
            ? 0
            : await _db.PhotoMetadata
                .Where(m => lightPhotoIds.Contains(m.PhotoId))
                .SumAsync(m => m.IntegrationTimeSeconds, ct);

        return new PublicCollaborationStatsDto(contributorCount, lightPhotoIds.Count, totalIntegrationSeconds);
    }
}
