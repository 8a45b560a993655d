/*
 * Serves the HTTP API under api/telescopes: creating and editing telescope records, field-of-view
 * and camera-rotation checks, SMB share listing, guiding, autorun and live-stack status,
 * guide-stream subscriptions, filter-to-channel mappings and pairwise calibration sharing. Writes
 * go through the injected EF Core context, and successful saves are then announced to every
 * SignalR client in the "all" group so open views can refresh. Changes to the site, the grace
 * period or the filter mappings also invalidate cached project eligibility for that telescope when
 * that optional service is present. Mapping changes queue ChannelRehomeRequest rows. Camera
 * rotation validation is not run inline: it is enqueued in the telescope's lane and answered with
 * 202 and the task id.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// The primary-constructor parameters stay captured for the whole request. projectEligibility
/// defaults to null so the controller can still be built without that service, and each use checks
/// it for null first.
/// </summary>
[ApiController]
[Route("api/telescopes")]
public class TelescopesController(
    IxvoRiaDbContext db,
    ISmbConnectionManager smbManager,
    ITelescopeDriverRegistry driverRegistry,
    IServiceScopeFactory scopeFactory,
    LicenseService licenseService,
    IHubContext<IxvoRiaHub> hubContext,
    IStoragePathResolver pathResolver,
    GuideStepBuffer guideBuffer,
    IGuidingTelemetrySink guidingSink,
    AsiAirGuideStreamService guideStream,
    AutorunStateStore autorunStore,
    ITaskQueue taskQueue,
    SequencerCapabilities sequencerCapabilities,
    ILogger<TelescopesController> logger,
    ProjectEligibilityInvalidator? projectEligibility = null) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // The controller is included because ToResponse reads it. Sorting by name happens in the
        // database query.
        var telescopes = await db.Telescopes
            .Include(t => t.TelescopeController)
            .OrderBy(t => t.Name)
            .ToListAsync();

        // The mapping runs in memory after ToListAsync, because ToResponse needs the driver
        // registry.
        var items = telescopes.Select(t => t.ToResponse(driverRegistry)).ToList();
        return Ok(items);
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        // Uses the same include as GetAll, so the single response matches a list entry.
        var telescope = await db.Telescopes.Include(t => t.TelescopeController)
            .FirstOrDefaultAsync(t => t.Id == id);
        if (telescope is null)
            return NotFound();

        return Ok(telescope.ToResponse(driverRegistry));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateTelescopeRequest request)
    {
        // A limit of zero is answered with 402 Payment Required before the request body is
        // examined at all.
        var limit = licenseService.GetTelescopeLimit();
        if (limit == 0)
            return StatusCode(402, new { message = "A valid license is required to add telescopes." });

        // Only an alias the client supplies goes through IsSingleFolderName. A derived alias comes
        // from ToAlias, which can only emit a-z, 0-9 and hyphens.
        if (request.Alias is not null && !IsSingleFolderName(request.Alias))
            return BadRequest(new { message = "The folder alias must be a single folder name." });

        // When no alias is given, it is derived from the name. For example "My Scope #2" becomes
        // "my-scope-2". A name with no ASCII letters or digits yields an empty alias.
        var alias = request.Alias ?? ToAlias(request.Name);

        // ToLower on both sides is translated into the query, so "M31 Rig" and "m31 rig" count as
        // the same name.
        var nameTaken = await db.Telescopes.AnyAsync(t => t.Name.ToLower() == request.Name.ToLower());
        if (nameTaken)
            return Conflict(new { message = $"A telescope named '{request.Name}' already exists" });

        // Aliases are compared case-insensitively too, because each alias becomes a folder name
        // under the storage base path.
        var aliasTaken = await db.Telescopes.AnyAsync(t => t.Alias.ToLower() == alias.ToLower());
        if (aliasTaken)
            return Conflict(new { message = $"A telescope with folder alias '{alias}' already exists" });

        var telescope = new Telescope
        {
            Name = request.Name,
            Alias = alias,
        };

        // The Telescope is built with only a name and an alias. Focal length, pixel size, site and
        // grace are set later through Update.
        db.Telescopes.Add(telescope);
        await db.SaveChangesAsync();

        // The broadcast happens only after SaveChangesAsync returns, so listeners are told only
        // about a row that was actually stored.
        await hubContext.Clients.Group("all").SendAsync("TelescopeChanged", telescope.ToChangedEvent(driverRegistry));

        // Returns 201 with a Location header that points at GetById for the new id.
        return CreatedAtAction(nameof(GetById), new { id = telescope.Id }, telescope.ToResponse(driverRegistry));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateTelescopeRequest request)
    {
        // Checks run in this order: existence (404), collaboration lock, site, grace, name clash
        // (409), alias shape (400), alias clash (409). The first failure wins, and nothing is
        // written before all checks pass.
        var telescope = await db.Telescopes.Include(t => t.TelescopeController)
            .FirstOrDefaultAsync(t => t.Id == id);
        if (telescope is null)
            return NotFound();

        // A telescope with an externally managed session is locked against edits.
        var collaborationLocked = await db.Sessions.AnyAsync(s => s.TelescopeId == id && s.IsExternallyManaged);
        // The lock applies when any session for this telescope is externally managed, whatever
        // that session's state.
        if (collaborationLocked) return CollaborationLockGuard.LockedResult();

        // Validation that needs no database access runs before the uniqueness queries.
        var siteError = ValidateSite(request);
        if (siteError is not null) return BadRequest(new { message = siteError });

        var graceError = ValidateEndOfNightGrace(request);
        if (graceError is not null) return BadRequest(new { message = graceError });

        // The telescope's own id is excluded, so saving it under its current name is not a
        // conflict.
        var nameTaken = await db.Telescopes.AnyAsync(t => t.Name.ToLower() == request.Name.ToLower() && t.Id != id);
        if (nameTaken)
            return Conflict(new { message = $"A telescope named '{request.Name}' already exists" });

        if (request.Alias is not null && !IsSingleFolderName(request.Alias))
            return BadRequest(new { message = "The folder alias must be a single folder name." });

        // A null alias keeps the current one. The clash check below then compares the existing
        // alias against the other telescopes.
        var newAlias = request.Alias ?? telescope.Alias;
        var aliasTaken = await db.Telescopes.AnyAsync(t => t.Alias.ToLower() == newAlias.ToLower() && t.Id != id);
        if (aliasTaken)
            return Conflict(new { message = $"A telescope with folder alias '{newAlias}' already exists" });

        // The folder is renamed only when the alias really changes, ignoring case, the old alias
        // is non-blank and a base path is configured. A case-only change such as "m31" to "M31"
        // skips the move but still stores the new spelling.
        if (!string.Equals(telescope.Alias, newAlias, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(telescope.Alias)
            && !string.IsNullOrWhiteSpace(pathResolver.BasePath))
        {
            var oldFolder = Path.Combine(pathResolver.BasePath, "telescopes", telescope.Alias);
            var newFolder = Path.Combine(pathResolver.BasePath, "telescopes", newAlias);
            if (Directory.Exists(oldFolder))
            {
                // Directory.Move throws when newFolder already exists. That aborts the request
                // before any field is assigned or saved.
                Directory.Move(oldFolder, newFolder);
                logger.LogInformation("Renamed telescope folder '{Old}' → '{New}'", oldFolder, newFolder);
            }
        }

        telescope.Name = request.Name;
        telescope.Alias = newAlias;
        // Focal length is replaced only when supplied. Pixel size, site and grace are always
        // overwritten, so sending null clears them.
        if (request.FocalLength.HasValue) telescope.FocalLength = request.FocalLength.Value;
        telescope.PixelSize = request.PixelSize;
        telescope.SiteLatitude = request.SiteLatitude;
        telescope.SiteLongitude = request.SiteLongitude;
        telescope.EndOfNightGraceMinutes = request.EndOfNightGraceMinutes;
        // Eligibility invalidation and the broadcast follow the save, so both see the stored
        // values.
        await db.SaveChangesAsync();

        // Site and grace changes affect project eligibility, so cached answers
        // for this telescope are stale.
        if (projectEligibility is not null) await projectEligibility.InvalidateTelescopeAsync(id);

        // The event is built from the updated entity with its controller already loaded by the
        // include above.
        await hubContext.Clients.Group("all").SendAsync("TelescopeChanged", telescope.ToChangedEvent(driverRegistry));

        return Ok(telescope.ToResponse(driverRegistry));
    }

    /// <summary>
    /// Checks the end-of-night grace against the rule in <see cref="EndOfNightGrace"/>.
    /// </summary>
    internal static string? ValidateEndOfNightGrace(UpdateTelescopeRequest request) =>
        EndOfNightGrace.Validate(request.EndOfNightGraceMinutes);

    /// <summary>
    /// Pure range check, kept separate from the request handling so the rule is
    /// testable without building a controller.
    /// </summary>
    internal static string? ValidateSite(UpdateTelescopeRequest request)
    {
        // A site needs both coordinates or neither. Latitude 45 with no longitude fails here,
        // before any range check.
        if (request.SiteLatitude.HasValue != request.SiteLongitude.HasValue)
        {
            return "An observing site needs both a latitude and a longitude. "
                + "Enter both, or clear both.";
        }

        // NaN is tested explicitly because every comparison with NaN is false, so NaN would slip
        // past the range test. Infinities fail the range test.
        if (request.SiteLatitude is { } latitude
            && (double.IsNaN(latitude) || latitude < -90 || latitude > 90))
        {
            return $"{latitude:0.####} is not a latitude. It runs from -90 (south pole) to 90 "
                + "(north pole), in decimal degrees.";
        }

        // The valid range is -180 to 180 inclusive. Both bounds are accepted.
        if (request.SiteLongitude is { } longitude
            && (double.IsNaN(longitude) || longitude < -180 || longitude > 180))
        {
            return $"{longitude:0.####} is not a longitude. It runs from -180 to 180 in decimal "
                + "degrees and is EAST-positive: Sofia is +23.32, New Mexico is -106.9.";
        }

        // Null means valid, and the caller turns any non-null text into a 400 message.
        return null;
    }

    /// <summary>
    /// Finds and stores a controller's type. It resolves the host to an address, asks the driver
    /// registry to detect the type within 10 seconds, and writes a changed type through a context
    /// from a fresh DI scope instead of the controller's db.
    /// </summary>
    private async Task DetectTypeInBackgroundAsync(Guid controllerId, string hostname)
    {
        try
        {
            string ipAddress = hostname;
            IPAddress parsedIp;
            // A literal IP is used as-is. Otherwise DNS is queried for IPv4 (InterNetwork)
            // addresses only and the first one is used. A lookup error or an empty result ends the
            // method quietly, without logging.
            if (!IPAddress.TryParse(hostname, out parsedIp))
            {
                try
                {
                    var addresses = await Dns.GetHostAddressesAsync(hostname, AddressFamily.InterNetwork);
                    if (addresses.Length == 0)
                        return;
                    ipAddress = addresses[0].ToString();
                }
                catch
                {
                    return;
                }
            }

            // The token source cancels after 10 seconds and is disposed when the method leaves.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var drivers = driverRegistry;
            var detectedType = await drivers.DetectAsync(ipAddress, cts.Token);
            // Unknown leaves the stored type untouched rather than overwriting a known one.
            if (detectedType == TelescopeType.Unknown)
                return;

            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

            // Telescopes and their controller are loaded so that ToChangedEvent has the data it
            // reads for each telescope.
            var controller = await db.TelescopeControllers
                .Include(c => c.Telescopes)
                .ThenInclude(t => t.TelescopeController)
                .FirstOrDefaultAsync(c => c.Id == controllerId);
            // A missing controller, or a type equal to the one detected, means no write and no
            // broadcast.
            if (controller is null || controller.Type == detectedType)
                return;

            controller.Type = detectedType;
            await db.SaveChangesAsync();
            logger.LogInformation("Telescope controller {Id} detected as {Type}", controllerId, detectedType);

            // Sends one TelescopeChanged event for each telescope on the controller, since they
            // all share its new type.
            foreach (var telescope in controller.Telescopes)
            {
                await hubContext.Clients.Group("all").SendAsync("TelescopeChanged",
                    telescope.ToChangedEvent(driverRegistry));
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged as a warning and swallowed, so this method does not throw.
            logger.LogWarning(ex, "Background type detection failed for telescope controller {Id}", controllerId);
        }
    }

    /// <summary>
    /// DELETE /api/telescopes/{id}
    ///
    /// Refuses while an externally managed session holds this telescope.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // Existence is checked first, so an unknown id gets 404 rather than the lock response.
        var exists = await db.Telescopes.AnyAsync(t => t.Id == id, ct);
        if (!exists) return NotFound();

        if (await db.Sessions.AnyAsync(s => s.TelescopeId == id && s.IsExternallyManaged, ct))
            return CollaborationLockGuard.LockedResult();

        // The actual removal, together with its use of the path resolver, hub and logger, is left
        // to TelescopeDeletion.
        await TelescopeDeletion.DeleteAsync(db, pathResolver, hubContext, logger, id, ct);
        return NoContent();
    }

    /// <summary>
    /// Lower-cases, turns spaces into hyphens, drops anything outside a-z, 0-9 and '-', then trims
    /// hyphens at both ends. For example " Big Dob! " gives "-big-dob!-", then "-big-dob-", then
    /// "big-dob".
    /// </summary>
    private static string ToAlias(string name) =>
        Regex.Replace(name.ToLowerInvariant().Replace(' ', '-'), @"[^a-z0-9\-]", "").Trim('-');

    /// <summary>
    /// The alias becomes one folder under BasePath/telescopes. So it rejects ".", "..", either
    /// slash, characters the platform forbids in file names, and rooted forms. For example "../x"
    /// fails on '/'.
    /// </summary>
    private static bool IsSingleFolderName(string alias) =>
        alias != "." && alias != ".."
        && alias.IndexOfAny(['/', '\\']) < 0
        && alias.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !Path.IsPathRooted(alias);

    // ────────────────────────────────────────────────────────────────
    // Field of view
    // ────────────────────────────────────────────────────────────────

    /// <summary>
    /// GET /api/telescopes/{id}/field-of-view
    ///
    /// Returns the angular size the camera sensor subtends. The sensor size comes
    /// from the most recent photo's capture metadata; the telescope's own focal
    /// length, pixel size and camera model override the photo's when set.
    ///
    /// Responses:
    ///   200 OK         — <see cref="TelescopeFieldOfViewDto"/>
    ///   204 No Content — not enough information to draw the footprint
    ///   404 Not Found  — no telescope with that id
    /// </summary>
    [HttpGet("{id:guid}/field-of-view")]
    public async Task<IActionResult> GetFieldOfView(Guid id, CancellationToken ct)
    {
        // AsNoTracking because this endpoint only reads.
        var telescope = await db.Telescopes
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == id, ct);

        if (telescope is null) return NotFound();

        // Takes the newest photo of this telescope whose metadata has both sensor dimensions.
        // CapturedAt orders the photos, and DiscoveredAt breaks ties between equal capture times.
        var fromFrame = await db.Photos
            .AsNoTracking()
            .Where(p => p.PhotoBucket != null
                        && p.PhotoBucket.Session.TelescopeId == id
                        && p.Metadata != null
                        && p.Metadata.SensorWidthPx != null
                        && p.Metadata.SensorHeightPx != null)
            .OrderByDescending(p => p.CapturedAt)
            .ThenByDescending(p => p.DiscoveredAt)
            .Select(p => new
            {
                SensorWidthPx = p.Metadata!.SensorWidthPx,
                SensorHeightPx = p.Metadata.SensorHeightPx,
                PixelSizeMicrons = p.Metadata.PixelSizeMicrons,
                FocalLengthMm = p.Metadata.FocalLengthMm,
                CameraModel = p.Metadata.CameraModel
            })
            .FirstOrDefaultAsync(ct);

        // Without a frame that gives the sensor size in pixels, no footprint can be drawn, so the
        // answer is 204 rather than 404.
        if (fromFrame is null || fromFrame.SensorWidthPx is null || fromFrame.SensorHeightPx is null)
            return NoContent();

        // Values set on the telescope win over the frame's metadata. The frame only fills the
        // gaps.
        var focalLengthMm = telescope.FocalLength ?? fromFrame.FocalLengthMm;
        var pixelSizeMicrons = telescope.PixelSize ?? fromFrame.PixelSizeMicrons;

        // Rejects a missing or non-positive focal length or pixel size. The "is not > 0" pattern
        // also catches null. This keeps AngularSizeDegrees away from division by zero and from
        // negative angles.
        if (focalLengthMm is null or <= 0 || pixelSizeMicrons is not > 0)
            return NoContent();

        // Width and height use the same pixel size and focal length. The camera model follows the
        // same override rule, but rotation comes only from the telescope.
        return Ok(new TelescopeFieldOfViewDto(
            AngularSizeDegrees(fromFrame.SensorWidthPx.Value, pixelSizeMicrons.Value, focalLengthMm.Value),
            AngularSizeDegrees(fromFrame.SensorHeightPx.Value, pixelSizeMicrons.Value, focalLengthMm.Value),
            focalLengthMm.Value,
            pixelSizeMicrons.Value,
            SensorWidthPx: fromFrame.SensorWidthPx.Value,
            SensorHeightPx: fromFrame.SensorHeightPx.Value,
            CameraModel: telescope.CameraModel ?? fromFrame.CameraModel,
            CameraRotationDegrees: telescope.CameraRotationDegrees));
    }

    [HttpGet("{id:guid}/camera-rotation/validation")]
    public async Task<IActionResult> GetCameraRotationValidationAvailability(Guid id, CancellationToken ct)
    {
        var telescope = await db.Telescopes
            .AsNoTracking()
            .Include(t => t.TelescopeController)
            .SingleOrDefaultAsync(t => t.Id == id, ct);

        // An unavailable result is still 200 with a reason. 404 is returned only for an unknown
        // id.
        return telescope is null ? NotFound() : Ok(CameraRotationAvailability(telescope));
    }

    [HttpPost("{id:guid}/camera-rotation/validate")]
    public async Task<IActionResult> ValidateCameraRotation(
        Guid id, [FromBody] ValidateCameraRotationRequest request, CancellationToken ct)
    {
        // RA must be finite and in [0, 24), so 24.0 is rejected and 0.0 is accepted. IsFinite
        // rejects NaN and infinities before the range test.
        if (!double.IsFinite(request.RaHours) || request.RaHours is < 0 or >= 24)
            return BadRequest(new { message = "Right ascension must be between 0 and 24 hours." });
        // The declination bounds are inclusive, so exactly -90 and +90 pass.
        if (!double.IsFinite(request.DecDegrees) || request.DecDegrees is < -90 or > 90)
            return BadRequest(new { message = "Declination must be between −90° and +90°." });
        // "j2000" is accepted because the comparison ignores case. The payload always carries the
        // canonical "J2000".
        if (!string.Equals(request.Epoch, "J2000", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = "Camera rotation validation currently accepts J2000 coordinates only." });

        var telescope = await db.Telescopes
            .Include(t => t.TelescopeController)
            .SingleOrDefaultAsync(t => t.Id == id, ct);
        if (telescope is null)
            return NotFound();

        // Applies the same checks as the availability endpoint, returning 409 with the same reason
        // text.
        var availability = CameraRotationAvailability(telescope);
        if (!availability.Available)
            return Conflict(new { message = availability.UnavailableReason });

        // Only one queued or running operation per telescope lane.
        var lane = SequenceRunTaskHandler.LaneFor(id);
        // Any queued or running task in the lane blocks a new one, whatever its kind.
        var alreadyRunning = await db.WorkTasks.AnyAsync(t =>
            t.Lane == lane &&
            (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running), ct);
        if (alreadyRunning)
            return Conflict(new { message = "This telescope is already running or waiting for another operation." });

        // The telescope id serves as the correlation id. The client gets 202 with the task id to
        // follow progress.
        var taskId = await taskQueue.EnqueueAsync(
            "CameraRotationValidation",
            $"Validating rotation for {telescope.Name}",
            new CameraRotationValidationPayload(id, request.RaHours, request.DecDegrees, "J2000"),
            correlationId: id.ToString(),
            lane: lane,
            ct: ct);

        return Accepted(new { taskId });
    }

    /// <summary>
    /// Checks in order: a controller exists, the telescope is online, a sequencer rig can be built,
    /// then capabilities. The first failure gives the reason.
    /// </summary>
    private CameraRotationValidationAvailabilityDto CameraRotationAvailability(Telescope telescope)
    {
        var controller = telescope.TelescopeController;
        if (controller is null)
        {
            return new(false, "Manual telescopes cannot be slewed or exposed by IxvoRia.");
        }
        if (!TelescopeOnlineStatus.IsOnline(telescope, controller))
        {
            return new(false, "Bring this telescope online before validating its camera rotation.");
        }
        if (SequencerRig.For(controller, telescope.Id, telescope.Name) is null)
        {
            return new(false, "Set a reachable hostname or IP address for this telescope's controller.");
        }

        // Both a mount slew and a camera capture are needed. The first unsupported one is
        // reported, with a generic text when the capability table gives no explanation.
        foreach (var operation in new[] { "Mount.Slew", "Camera.CaptureAndSave" })
        {
            if (!sequencerCapabilities.Supports(telescope.Type, operation))
            {
                return new(false, sequencerCapabilities.ExplainUnsupported(telescope.Type, operation)
                    ?? "This controller cannot perform camera rotation validation.");
            }
        }

        return new(true, null);
    }

    /// <summary>
    /// Full angle = 2·atan(size / (2·focal length)). For example 6248 px × 3.76 µm = 23.49 mm, and
    /// at 400 mm that gives 2·atan(0.02937) ≈ 3.36°.
    /// </summary>
    private static double AngularSizeDegrees(int pixels, double pixelSizeMicrons, double focalLengthMm)
    {
        var sizeMm = pixels * pixelSizeMicrons / 1000.0;
        return 2.0 * Math.Atan(sizeMm / (2.0 * focalLengthMm)) * 180.0 / Math.PI;
    }

    // ────────────────────────────────────────────────────────────────
    // SMB shares and autorun status
    // ────────────────────────────────────────────────────────────────

    /// <summary>GET /api/telescopes/{id}/smb-shares</summary>
    [HttpGet("{id:guid}/smb-shares")]
    public async Task<IActionResult> ListShares(Guid id)
    {
        // ResolveControllerAsync returns the controller, not the telescope. So both an unknown
        // telescope and one without a controller get 404.
        var telescope = await ResolveControllerAsync(id);
        if (telescope is null) return NotFound();

        // An address is required, because SMB is reached by IP.
        if (string.IsNullOrEmpty(telescope.IpAddress))
            return BadRequest(new { message = "Telescope is offline or has no IP address" });

        // The telescope's driver turns the stored SMB credentials into the auth form the
        // connection manager takes.
        var smbAuth = driverRegistry.GetDriver(telescope.Type).GetSmbAuth(telescope.SmbUsername, telescope.SmbPassword);
        var allShares = await smbManager.ListSharesAsync(telescope.IpAddress, smbAuth);
        // Null from the manager means it could not connect, answered with 503. An empty list is a
        // valid answer.
        if (allShares is null)
            return StatusCode(503, new { message = "Could not connect to SMB on this telescope. Check it is online." });

        // Share names ending in '$' are the hidden administrative shares. They are left out of
        // shares but kept in allShares.
        var shares = allShares.Where(s => !s.EndsWith('$')).ToList();
        return Ok(new { shares, allShares });
    }

    /// <summary>
    /// GET /api/telescopes/{id}/autorun-status
    ///
    /// Returns the most recent autorun snapshot, or 204 when no run has happened yet.
    /// </summary>
    [HttpGet("{id:guid}/autorun-status")]
    public IActionResult GetAutorunStatus(Guid id)
    {
        // Reads only the in-memory store, with no telescope lookup, so an unknown id also gets
        // 204.
        var snapshot = autorunStore.Get(id);
        return snapshot is null ? NoContent() : Ok(snapshot);
    }

    /// <summary>
    /// GET /api/telescopes/{id}/guiding-history?samples=N
    ///
    /// Returns the most recent guide-star samples observed on this telescope, plus
    /// RMS aggregates over the last 50 samples.
    ///
    /// `samples` defaults to 200; clamped to [1, 200].
    /// </summary>
    [HttpGet("{id:guid}/guiding-history")]
    public IActionResult GetGuidingHistory(Guid id, [FromQuery] int samples = 200)
    {
        // Clamps samples, so 0 or -5 becomes 1 and 500 becomes 200.
        var clampedSamples = Math.Clamp(samples, 1, 200);
        var raw = guideBuffer.GetRecentSamples(id, clampedSamples);
        // The RMS window is fixed at 50 samples, independent of how many samples are returned.
        var snapshot = guidingSink.GetSnapshot(id, 50);

        // Copies each buffer sample into the DTO in the order the buffer returned them.
        var dtoSamples = new GuidingHistorySample[raw.Count];
        for (int i = 0; i < raw.Count; i++)
        {
            var r = raw[i];
            dtoSamples[i] = new GuidingHistorySample(
                r.Frame, r.Time, r.RaDistanceRaw, r.DecDistanceRaw,
                r.IsSettle, r.IsDither, r.Snr, r.AvgDist);
        }

        var response = new GuidingHistoryResponse(
            dtoSamples,
            snapshot.RaRmsArcsec,
            snapshot.DecRmsArcsec,
            snapshot.TotalRmsArcsec,
            snapshot.AvgDistArcsec,
            snapshot.SampleCount);
        return Ok(response);
    }

    /// <summary>
    /// GET /api/telescopes/{id}/latest-photo?windowMinutes=N
    ///
    /// Returns the most recent downloaded photo captured through this
    /// telescope — optionally restricted to photos taken within the last
    /// `windowMinutes`. 204 when there is none.
    /// </summary>
    [HttpGet("{id:guid}/latest-photo")]
    public async Task<IActionResult> GetLatestPhoto(
        Guid id,
        [FromQuery] int? windowMinutes = null)
    {
        // An unknown telescope gets 404. An existing one with no matching photo gets 204.
        var exists = await db.Telescopes.AnyAsync(t => t.Id == id);
        if (!exists) return NotFound();

        // Photos older than the window are excluded, so a stale photo yields 204.
        DateTimeOffset? cutoff = windowMinutes is > 0
            ? DateTimeOffset.UtcNow.AddMinutes(-windowMinutes.Value)
            : null;

        // Only downloaded photos with a capture time count. The lower-case anonymous property
        // names become the JSON field names.
        var photo = await db.Photos
            .Where(p => p.PhotoBucket != null
                        && p.PhotoBucket.Session.TelescopeId == id
                        && p.DownloadStatus == DownloadStatus.Downloaded
                        && p.CapturedAt != null
                        && (cutoff == null || p.CapturedAt >= cutoff))
            .OrderByDescending(p => p.CapturedAt)
            .Select(p => new
            {
                id = p.Id,
                fileName = p.FileName,
                capturedAt = p.CapturedAt,
                filter = p.PhotoBucket!.Filter,
                exposureSeconds = p.PhotoBucket.ExposureSeconds,
                spaceObjectName = p.PhotoBucket.Session.SpaceObject != null
                    ? p.PhotoBucket.Session.SpaceObject.Name
                    : null
            })
            .FirstOrDefaultAsync();

        return photo is null ? NoContent() : Ok(photo);
    }

    /// <summary>
    /// GET /api/telescopes/{id}/live-stack
    ///
    /// Progress of the live stack for the bucket of this telescope's latest
    /// downloaded light frame. 204 when there is no such frame.
    /// </summary>
    [HttpGet("{id:guid}/live-stack")]
    public async Task<IActionResult> GetLiveStack(Guid id, [FromServices] LiveStackCoordinator liveStacks)
    {
        // The bucket of the latest downloaded light frame is the one being stacked.
        var bucketId = await db.Photos
            .Where(p => p.PhotoBucket != null
                        && p.PhotoBucket.Session.TelescopeId == id
                        && p.PhotoBucket.PhotoType == PhotoType.Light
                        && p.DownloadStatus == DownloadStatus.Downloaded)
            .OrderByDescending(p => p.CapturedAt)
            .Select(p => (Guid?)p.PhotoBucketId!.Value)
            .FirstOrDefaultAsync();

        // The query casts to Guid? so that "no row" comes back as null rather than Guid.Empty.
        // There is no telescope existence check, so an unknown id also gets 204.
        return bucketId is Guid bid ? Ok(liveStacks.StatusFor(bid)) : NoContent();
    }

    /// <summary>The live stack's preview PNG. 404 when there is no preview yet.</summary>
    [HttpGet("{id:guid}/live-stack/preview")]
    public IActionResult GetLiveStackPreview(Guid id, [FromQuery] Guid bucketId,
        [FromServices] LiveStackCoordinator liveStacks)
    {
        // The preview is looked up by bucketId alone.
        var file = liveStacks.PreviewFileFor(bucketId);
        if (file is null)
            return NotFound();

        // FileShare.Delete lets the coordinator replace or remove the preview while it is being
        // streamed. The returned FileStreamResult owns the stream and disposes it after writing.
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return File(stream, "image/png");
    }

    // ────────────────────────────────────────────────────────────────
    // Guide-step streaming subscriptions
    // ────────────────────────────────────────────────────────────────
    //
    // The frontend sends its own subscriber id. Subscribe, unsubscribe and ping
    // each return the number of active connections for this telescope.

    public record GuideStreamSubscribeRequest(string SubscriberId);

    /// <summary>POST /api/telescopes/{id}/guide-stream/subscribe</summary>
    [HttpPost("{id:guid}/guide-stream/subscribe")]
    public IActionResult SubscribeGuideStream(Guid id, [FromBody] GuideStreamSubscribeRequest req)
    {
        // A blank subscriber id is rejected before the stream service is touched.
        if (string.IsNullOrWhiteSpace(req.SubscriberId))
            return BadRequest();
        // The returned count is the number of active connections for this telescope after the
        // subscription.
        int active = guideStream.Subscribe(id, req.SubscriberId);
        return Ok(new { subscribed = true, activeConnections = active });
    }

    /// <summary>POST /api/telescopes/{id}/guide-stream/unsubscribe</summary>
    [HttpPost("{id:guid}/guide-stream/unsubscribe")]
    public IActionResult UnsubscribeGuideStream(Guid id, [FromBody] GuideStreamSubscribeRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.SubscriberId))
            return BadRequest();
        // Returns the count left after removing this subscriber.
        int active = guideStream.Unsubscribe(id, req.SubscriberId);
        return Ok(new { subscribed = false, activeConnections = active });
    }

    /// <summary>POST /api/telescopes/{id}/guide-stream/ping</summary>
    [HttpPost("{id:guid}/guide-stream/ping")]
    public IActionResult PingGuideStream(Guid id, [FromBody] GuideStreamSubscribeRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.SubscriberId))
            return BadRequest();
        // The ping response carries only the count, without a subscribed flag.
        int active = guideStream.Ping(id, req.SubscriberId);
        return Ok(new { activeConnections = active });
    }

    /// <summary>
    /// The controller the telescope hangs off, or null when the telescope does
    /// not exist or has none.
    /// </summary>
    private async Task<TelescopeController?> ResolveControllerAsync(Guid telescopeId)
    {
        // The controller is included so it can be returned without a second query.
        var telescope = await db.Telescopes.Include(t => t.TelescopeController)
            .FirstOrDefaultAsync(t => t.Id == telescopeId);
        return telescope?.TelescopeController;
    }

    /// <summary>
    /// The id of the controller the telescope hangs off, where there is one.
    /// </summary>
    private async Task<Guid?> ResolveControllerIdAsync(Guid telescopeId) =>
        await db.Telescopes.Where(t => t.Id == telescopeId)
            .Select(t => t.TelescopeControllerId)
            .FirstOrDefaultAsync();

    // ────────────────────────────────────────────────────────────────
    // Filter mappings
    // ────────────────────────────────────────────────────────────────

    /// <summary>
    /// GET /api/telescopes/{id}/filter-mappings
    /// Returns one row per distinct raw filter value observed on this telescope.
    /// Rows include <c>suggestedChannelCode</c> from the heuristic engine.
    /// </summary>
    [HttpGet("{id:guid}/filter-mappings")]
    public async Task<IActionResult> GetFilterMappings(Guid id)
    {
        // An unknown telescope gets 404 before the photo scan.
        var exists = await db.Telescopes.AnyAsync(t => t.Id == id);
        if (!exists) return NotFound();

        // Distinct raw filter values that this telescope has produced on Photos.
        var rawFilters = await db.Photos
            .AsNoTracking()
            .Where(p => p.RawFilter != null
                        && p.RawFilter != ""
                        && p.PhotoBucket != null
                        && p.PhotoBucket.Session.TelescopeId == id)
            .Select(p => p.RawFilter!)
            .Distinct()
            .ToListAsync();

        // Filter out NoFilter sentinel values.
        var distinctFilters = rawFilters
            .Where(f => !ChannelResolver.IsNoFilter(f))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

        // Existing mappings keyed by raw filter value.
        var mappingsByFilter = await db.TelescopeFilterMappings
            .AsNoTracking()
            .Where(m => m.TelescopeId == id)
            .Select(m => new { m.FilterName, m.Channel.Code })
            .ToDictionaryAsync(x => x.FilterName, x => x.Code);

        // Builds one row per distinct raw value, sorted ordinally so upper case comes first: "Ha",
        // "L", "blue". TryGetValue leaves the code null when unmapped. The suggestion is computed
        // for every row, mapped or not.
        var result = distinctFilters.Select(f =>
        {
            mappingsByFilter.TryGetValue(f, out var channelCode);
            var suggested = ChannelSuggestionEngine.Suggest(f);
            return new FilterMappingRow(f, channelCode, suggested);
        }).ToList();

        return Ok(result);
    }

    /// <summary>
    /// PUT /api/telescopes/{id}/filter-mappings
    /// Bulk replace. For each entry:
    ///   - <c>channelCode</c> set → upsert (insert or update)
    ///   - <c>channelCode</c> null or missing → delete
    /// </summary>
    [HttpPut("{id:guid}/filter-mappings")]
    public async Task<IActionResult> SaveFilterMappings(
        Guid id, [FromBody] SaveFilterMappingsRequest request)
    {
        var telescopeExists = await db.Telescopes.AnyAsync(t => t.Id == id);
        if (!telescopeExists) return NotFound();

        // Validate every channel code on the request belongs to a valid channel,
        // and build a code → id map.
        var validChannels = await db.Channels
            .Where(c => c.IsValid && c.Code != null)
            .ToDictionaryAsync(c => c.Code!, c => c.Id, StringComparer.Ordinal);

        // Every entry is validated before anything changes, so one bad entry rejects the whole
        // request with nothing written.
        foreach (var entry in request.Mappings)
        {
            if (string.IsNullOrEmpty(entry.Filter))
                return BadRequest(new { message = "Filter name cannot be empty." });

            // Channel codes are matched case-sensitively, because validChannels uses the ordinal
            // comparer. "g" does not match "G".
            if (entry.ChannelCode is not null && !validChannels.ContainsKey(entry.ChannelCode))
                return BadRequest(new { message = $"Unknown channel code '{entry.ChannelCode}'." });
        }

        // Load existing mappings for this telescope.
        var existing = await db.TelescopeFilterMappings
            .Where(m => m.TelescopeId == id)
            .ToDictionaryAsync(m => m.FilterName);

        // Track which filter values were inserted, removed, or changed so a
        // channel rehome is requested only for those.
        var changedFilters = new List<string>();
        // One timestamp is shared by every row touched in this request.
        var now = DateTimeOffset.UtcNow;

        // Each entry falls into one case: a null code with an existing row deletes it, a different
        // code updates it, a new filter with a code inserts it, and a null code for an unmapped
        // filter does nothing.
        foreach (var entry in request.Mappings)
        {
            // The indexer cannot miss, because the loop above rejected unknown codes.
            var newChannelId = entry.ChannelCode is null
                ? (Guid?)null
                : validChannels[entry.ChannelCode];

            // The lookup is by exact filter string, the key of existing.
            if (existing.TryGetValue(entry.Filter, out var mapping))
            {
                if (newChannelId is null)
                {
                    db.TelescopeFilterMappings.Remove(mapping);
                    changedFilters.Add(entry.Filter);
                }
                else if (mapping.ChannelId != newChannelId.Value)
                {
                    mapping.ChannelId = newChannelId.Value;
                    mapping.UpdatedAt = now;
                    changedFilters.Add(entry.Filter);
                }
                // Each handled filter is taken out of existing. Mappings the request never
                // mentions are not removed.
                existing.Remove(entry.Filter);
            }
            else if (newChannelId is not null)
            {
                db.TelescopeFilterMappings.Add(new TelescopeFilterMapping
                {
                    TelescopeId = id,
                    FilterName = entry.Filter,
                    ChannelId = newChannelId.Value,
                    CreatedAt = now,
                    UpdatedAt = now
                });
                changedFilters.Add(entry.Filter);
            }
        }

        // Removals, updates and inserts are committed together in one save.
        await db.SaveChangesAsync();

        // Only a real change makes this telescope's project eligibility stale.
        if (changedFilters.Count > 0 && projectEligibility is not null)
            await projectEligibility.InvalidateTelescopeAsync(id);

        // Runs its own save after this one. An empty list returns at once without a query.
        await EnqueueChannelRehomeAsync(id, changedFilters);

        // Broadcasts even when nothing changed, so clients always get the current unmapped list.
        await BroadcastFilterMappingsChangedAsync(id);

        return NoContent();
    }

    /// <summary>
    /// PUT /api/telescopes/{id}/filter-mappings/{filter}
    /// Set or clear a single telescope-filter -> channel mapping.
    /// Unlike the bulk endpoint this does not require the caller to round-trip
    /// the whole mapping set.
    /// Body: { "channelCode": "G" } to set, { "channelCode": null } to clear.
    /// </summary>
    [HttpPut("{id:guid}/filter-mappings/{filter}")]
    public async Task<IActionResult> SaveSingleFilterMapping(
        Guid id, string filter, [FromBody] SaveFilterMappingRequest request)
    {
        // Rejects an empty filter before the telescope lookup.
        if (string.IsNullOrEmpty(filter))
            return BadRequest(new { message = "Filter name cannot be empty." });

        var telescopeExists = await db.Telescopes.AnyAsync(t => t.Id == id);
        if (!telescopeExists) return NotFound();

        Guid? newChannelId = null;
        if (request.ChannelCode is not null)
        {
            // A code that matches no valid channel yields null, which becomes a 400.
            newChannelId = await db.Channels
                .Where(c => c.IsValid && c.Code == request.ChannelCode)
                .Select(c => (Guid?)c.Id)
                .FirstOrDefaultAsync();
            if (newChannelId is null)
                return BadRequest(new { message = $"Unknown channel code '{request.ChannelCode}'." });
        }

        // Matches the exact filter name within this telescope only.
        var mapping = await db.TelescopeFilterMappings
            .FirstOrDefaultAsync(m => m.TelescopeId == id && m.FilterName == filter);

        var now = DateTimeOffset.UtcNow;
        var changed = false;

        // Same cases as the bulk endpoint: insert, delete, or update when the channel differs.
        // Clearing a filter that was never mapped changes nothing.
        if (mapping is null)
        {
            if (newChannelId is not null)
            {
                db.TelescopeFilterMappings.Add(new TelescopeFilterMapping
                {
                    TelescopeId = id,
                    FilterName = filter,
                    ChannelId = newChannelId.Value,
                    CreatedAt = now,
                    UpdatedAt = now
                });
                changed = true;
            }
            // else: no-op — nothing to clear.
        }
        else if (newChannelId is null)
        {
            db.TelescopeFilterMappings.Remove(mapping);
            changed = true;
        }
        else if (mapping.ChannelId != newChannelId.Value)
        {
            mapping.ChannelId = newChannelId.Value;
            mapping.UpdatedAt = now;
            changed = true;
        }

        // Called on every path. When nothing is tracked as changed, the save writes nothing.
        await db.SaveChangesAsync();

        // Only a real change makes this telescope's project eligibility stale.
        if (changed && projectEligibility is not null)
            await projectEligibility.InvalidateTelescopeAsync(id);

        // A rehome is queued only for a real change, for this single filter.
        if (changed)
            await EnqueueChannelRehomeAsync(id, new[] { filter });

        // The broadcast goes out even when nothing changed, as in the bulk endpoint.
        await BroadcastFilterMappingsChangedAsync(id);
        return NoContent();
    }

    /// <summary>
    /// GET /api/telescopes/unmapped-summary
    ///
    /// Returns telescopes that have produced photos with raw filter values
    /// not yet mapped to a channel.
    /// </summary>
    [HttpGet("unmapped-summary")]
    public async Task<IActionResult> GetUnmappedSummary()
    {
        // All (telescopeId, rawFilter) pairs observed on photos with non-null filter.
        var pairs = await db.Photos
            .AsNoTracking()
            .Where(p => p.RawFilter != null
                        && p.RawFilter != ""
                        && p.PhotoBucket != null
                        && p.PhotoBucket.Session.TelescopeId != null)
            .Select(p => new
            {
                TelescopeId = p.PhotoBucket!.Session.TelescopeId!.Value,
                Filter = p.RawFilter!,
                TelescopeName = p.PhotoBucket.Session.Telescope!.Name,
                TelescopeType = p.PhotoBucket.Session.Telescope.TelescopeController != null
                    ? (TelescopeType?)p.PhotoBucket.Session.Telescope.TelescopeController.Type
                    : null
            })
            .Distinct()
            .ToListAsync();

        // No-filter sentinel values never need a mapping, so they are dropped before comparing.
        var distinctPairs = pairs
            .Where(p => !ChannelResolver.IsNoFilter(p.Filter))
            .ToList();

        // Loads every mapping of every telescope into a set of (telescope, filter) tuples. Tuple
        // equality compares strings exactly.
        var mapped = (await db.TelescopeFilterMappings
                .AsNoTracking()
                .Select(m => new { m.TelescopeId, m.FilterName })
                .ToListAsync())
            .Select(k => (k.TelescopeId, k.FilterName))
            .ToHashSet();

        // A pair counts as unmapped only when that exact filter string has no row for that
        // telescope.
        var unmapped = distinctPairs.Where(p => !mapped.Contains((p.TelescopeId, p.Filter))).ToList();

        // Groups by telescope. A telescope without a controller reports the name of the enum's
        // default value as its type. Filters and telescope names are sorted with the default
        // string comparer.
        var summary = unmapped
            .GroupBy(p => (p.TelescopeId, p.TelescopeName, p.TelescopeType))
            .Select(g => new UnmappedTelescope(
                g.Key.TelescopeId,
                g.Key.TelescopeName,
                g.Key.TelescopeType.GetValueOrDefault().ToString(),
                g.Select(x => x.Filter).OrderBy(f => f).ToList()))
            .OrderBy(t => t.Name)
            .ToList();

        return Ok(new UnmappedSummaryResponse(summary));
    }

    /// <summary>
    /// Recomputes the telescope's unmapped filters after a save and pushes them to every client.
    /// </summary>
    private async Task BroadcastFilterMappingsChangedAsync(Guid telescopeId)
    {
        // Distinct raw filter values on this telescope's photos.
        var bucketFilters = await db.Photos
            .AsNoTracking()
            .Where(p => p.PhotoBucket.Session.TelescopeId == telescopeId
                        && p.RawFilter != null
                        && p.RawFilter != "")
            .Select(p => p.RawFilter)
            .Distinct()
            .ToListAsync();
        // Sentinel values are removed in memory, the same way as in the summary endpoints.
        bucketFilters = bucketFilters
            .Where(f => !ChannelResolver.IsNoFilter(f))
            .ToList();

        var mappedFilters = await db.TelescopeFilterMappings
            .AsNoTracking()
            .Where(m => m.TelescopeId == telescopeId)
            .Select(m => m.FilterName)
            .ToListAsync();
        // The set gives constant-time lookups against the mapped names.
        var mappedSet = mappedFilters.ToHashSet();

        // Sorting makes the list order stable for clients.
        var unmapped = bucketFilters
            .Where(f => !mappedSet.Contains(f))
            .OrderBy(f => f)
            .ToList();

        // The payload names the telescope, so clients can ignore events for other telescopes.
        await hubContext.Clients.Group("all")
            .SendAsync("FilterMappingsChanged", new { telescopeId, unmappedFilters = unmapped });
    }

    /// <summary>
    /// Queues a channel rehome request for each changed filter that does not
    /// already have one pending.
    /// </summary>
    private async Task EnqueueChannelRehomeAsync(Guid telescopeId, IReadOnlyCollection<string> filters)
    {
        // Drops sentinels and duplicates. For example ["Ha", "OIII", "Ha"] becomes ["Ha", "OIII"].
        var wanted = filters
            .Where(f => !ChannelResolver.IsNoFilter(f))
            .Distinct()
            .ToList();
        if (wanted.Count == 0)
            return;

        // Only one pending request per (telescope, filter) is wanted. If "Ha" is already queued,
        // only "OIII" is added.
        var alreadyQueued = (await db.ChannelRehomeRequests
                .Where(r => r.TelescopeId == telescopeId && wanted.Contains(r.FilterName))
                .Select(r => r.FilterName)
                .ToListAsync())
            .ToHashSet();

        var now = DateTimeOffset.UtcNow;
        foreach (var filter in wanted)
        {
            if (!alreadyQueued.Contains(filter))
            {
                db.ChannelRehomeRequests.Add(new ChannelRehomeRequest
                {
                    TelescopeId = telescopeId,
                    FilterName = filter,
                    RequestedAt = now
                });
            }
        }

        // Saves even when nothing was added. In that case nothing is written.
        await db.SaveChangesAsync();
    }

    // ────────────────────────────────────────────────────────────────
    // Calibration sharing
    // ────────────────────────────────────────────────────────────────

    /// <summary>
    /// One telescope this telescope shares calibration with (either slot of
    /// the pair). <c>TelescopeId</c>/<c>TelescopeName</c> are always the
    /// participant that is NOT the requested telescope.
    /// </summary>
    public record CalibrationShareRow(
        Guid TelescopeId,
        string TelescopeName,
        bool ShareDark,
        bool ShareBias,
        bool ShareFlat);

    /// <summary>
    /// All three flags false means the pair should not share, and SaveCalibrationShare then deletes
    /// the row.
    /// </summary>
    public record SaveCalibrationShareRequest(bool ShareDark, bool ShareBias, bool ShareFlat);

    /// <summary>The two telescopes of a pair in canonical order, so each pair
    /// is stored once.</summary>
    private static (Guid A, Guid B) CanonicalPair(Guid x, Guid y) =>
        string.CompareOrdinal(x.ToString(), y.ToString()) < 0 ? (x, y) : (y, x);

    /// <summary>GET /api/telescopes/{id}/calibration-shares</summary>
    [HttpGet("{id:guid}/calibration-shares")]
    public async Task<IActionResult> GetCalibrationShares(Guid id)
    {
        // An unknown telescope gets 404, while a known one with no shares gets an empty list.
        var exists = await db.Telescopes.AnyAsync(t => t.Id == id);
        if (!exists) return NotFound();

        // Matches either slot of the pair and reports the other side's id and name.
        var rows = await db.TelescopeCalibrationShares
            .Where(s => s.TelescopeAId == id || s.TelescopeBId == id)
            .Select(s => new CalibrationShareRow(
                s.TelescopeAId == id ? s.TelescopeBId : s.TelescopeAId,
                s.TelescopeAId == id ? s.TelescopeB.Name : s.TelescopeA.Name,
                s.ShareDark,
                s.ShareBias,
                s.ShareFlat))
            .ToListAsync();

        // Sorted in memory by the other telescope's name, ignoring case.
        return Ok(rows.OrderBy(r => r.TelescopeName, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// PUT /api/telescopes/{id}/calibration-shares/{otherId}
    /// Creates, updates or (when nothing is shared) removes the pair's share.
    /// </summary>
    [HttpPut("{id:guid}/calibration-shares/{otherId:guid}")]
    public async Task<IActionResult> SaveCalibrationShare(
        Guid id, Guid otherId, [FromBody] SaveCalibrationShareRequest request)
    {
        // Rejected before any query, since a pair needs two distinct telescopes.
        if (id == otherId)
            return BadRequest(new { message = "A telescope cannot share calibration with itself." });

        // A missing primary telescope is 404. A missing partner is 400, since only the body-side
        // reference is wrong.
        var exists = await db.Telescopes.AnyAsync(t => t.Id == id);
        if (!exists) return NotFound();

        var otherExists = await db.Telescopes.AnyAsync(t => t.Id == otherId);
        if (!otherExists)
            return BadRequest(new { message = "The other telescope no longer exists." });

        // Orders the two ids by their string form, so PUT /x/.../y and PUT /y/.../x reach the same
        // row.
        var (a, b) = CanonicalPair(id, otherId);
        var share = await db.TelescopeCalibrationShares
            .FirstOrDefaultAsync(s => s.TelescopeAId == a && s.TelescopeBId == b);

        var now = DateTimeOffset.UtcNow;
        // With no flag set, an existing row is removed. Otherwise the row is inserted or all three
        // flags are overwritten.
        var anyShared = request.ShareDark || request.ShareBias || request.ShareFlat;

        if (!anyShared)
        {
            if (share is not null)
                db.TelescopeCalibrationShares.Remove(share);
        }
        else if (share is null)
        {
            db.TelescopeCalibrationShares.Add(new TelescopeCalibrationShare
            {
                TelescopeAId = a,
                TelescopeBId = b,
                ShareDark = request.ShareDark,
                ShareBias = request.ShareBias,
                ShareFlat = request.ShareFlat,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            share.ShareDark = request.ShareDark;
            share.ShareBias = request.ShareBias;
            share.ShareFlat = request.ShareFlat;
            share.UpdatedAt = now;
        }

        // No broadcast follows a share change, unlike telescope and mapping edits.
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>DELETE /api/telescopes/{id}/calibration-shares/{otherId}</summary>
    [HttpDelete("{id:guid}/calibration-shares/{otherId:guid}")]
    public async Task<IActionResult> DeleteCalibrationShare(Guid id, Guid otherId)
    {
        // Canonical ordering makes the delete work from either telescope's side. Neither telescope
        // is checked, so a missing pair is simply 404.
        var (a, b) = CanonicalPair(id, otherId);
        var share = await db.TelescopeCalibrationShares
            .FirstOrDefaultAsync(s => s.TelescopeAId == a && s.TelescopeBId == b);
        if (share is null) return NotFound();

        // Only this pair's row is removed. Both telescopes stay.
        db.TelescopeCalibrationShares.Remove(share);
        await db.SaveChangesAsync();
        return NoContent();
    }
}
