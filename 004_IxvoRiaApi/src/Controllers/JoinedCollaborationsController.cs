/*
 * Exposes the HTTP endpoints through which this client joins, applies to, previews, lists, leaves,
 * submits to and removes collaborations run by another host. Joining and applying first split a
 * link into a host base URL and key, then fetch the host's public info over HTTP. That info
 * decides two things: whether a direct join (public) or an application with audition frames is
 * allowed, and which contribution mode is accepted. Results are stored as JoinedCollaboration rows
 * keyed by key and host URL, with Manual-scope selections kept in a separate scope-item table.
 * Leave and delete contact the host only when a return token exists, submit refuses without one,
 * and apply progress is broadcast over the SignalR hub.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Every action reads and writes through the shared DbContext. Join, Preview, MatchPreview and
/// Apply are gated on a valid license, while List, FrameCandidates, Leave, Submit and Delete are
/// not.
/// </summary>
[ApiController]
[Route("api/joined-collaborations")]
public class JoinedCollaborationsController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    /// <summary>
    /// Only IsLicenseValid is read from this service, as the gate at the start of the licensed
    /// flows.
    /// </summary>
    private readonly LicenseService _license;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Turns a photo's stored LocalPath into an absolute path; a null result is treated as
    /// unavailable in Apply.
    /// </summary>
    private readonly IStoragePathResolver _pathResolver;
    private readonly CollaborationUploadClient _uploadClient;
    /// <summary>
    /// Used to broadcast apply upload progress to every connected client.
    /// </summary>
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<JoinedCollaborationsController> _log;

    /// <summary>
    /// Dependencies are supplied by the ASP.NET Core container.
    /// </summary>
    public JoinedCollaborationsController(
        IxvoRiaDbContext db,
        LicenseService license,
        IHttpClientFactory httpClientFactory,
        IStoragePathResolver pathResolver,
        CollaborationUploadClient uploadClient,
        IHubContext<IxvoRiaHub> hubContext,
        ILogger<JoinedCollaborationsController> logger)
    {
        _db = db;
        _license = license;
        _httpFactory = httpClientFactory;
        _pathResolver = pathResolver;
        _uploadClient = uploadClient;
        _hub = hubContext;
        _log = logger;
    }

    // ---- The joined collaborations this client has (with per-collaboration stats) ----

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // Newest join first. The list is materialised before stats are merged, so the dictionary
        // lookups below run in memory.
        var list = await _db.JoinedCollaborations.OrderByDescending(j => j.JoinedAt).ToListAsync(ct);

        // Upload stats per collaboration from the auto-upload log.
        var stats = await _db.CollaborationAutoUploadLogs
            .GroupBy(l => l.JoinedCollaborationId)
            .Select(g => new
            {
                Id = g.Key,
                Uploaded = g.Count(x => x.Status == AutoUploadStatus.Uploaded),
                Pending = g.Count(x => x.Status == AutoUploadStatus.Detected || x.Status == AutoUploadStatus.Uploading),
                Failed = g.Count(x => x.Status == AutoUploadStatus.Failed)
            })
            .ToDictionaryAsync(x => x.Id, ct);

        // Example: log rows for one collaboration with statuses Uploaded, Uploaded, Detected and
        // Failed give 2 uploaded, 1 pending and 1 failed. Skipped rows count in none of the three,
        // and a collaboration with no log rows has no dictionary entry.
        var dtos = list.Select(j =>
        {
            // TryGetValue leaves s null when the id is absent, and the null-conditional fallbacks
            // below turn that into zero counts.
            stats.TryGetValue(j.Id, out var s);
            return ToDto(j, s?.Uploaded ?? 0, s?.Pending ?? 0, s?.Failed ?? 0);
        });

        // The projection is lazy and is enumerated when the response is serialised.
        return Ok(dtos);
    }

    // ---- Join: parse a collaboration link and register with the host ----------------

    [HttpPost("join")]
    public async Task<IActionResult> Join([FromBody] JoinCollaborationRequest req, CancellationToken ct)
    {
        // Checked before any parsing or network call, so an unlicensed client never contacts a
        // host.
        if (!_license.IsLicenseValid)
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = "A valid IxvoRia license is required to join a collaboration." });

        if (string.IsNullOrWhiteSpace(req.MyDisplayName))
            return BadRequest(new { error = "Please enter a display name." });

        // On failure both out values are empty strings, so nothing below runs with them.
        if (!TryParseMagicLink(req.MagicLink, out var hostBaseUrl, out var astroKey))
            return BadRequest(new { error = "That doesn't look like a valid collaboration link." });

        PublicCollaborationInfoDto? info;
        try
        {
            // Mirrors FetchInfoAsync: the same 20-second timeout and the same mapping of 410 and
            // other failures to responses.
            var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(20);
            using var resp = await http.GetAsync($"{hostBaseUrl}/api/collab/{astroKey}/info", ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Gone)
                return StatusCode(StatusCodes.Status410Gone, new { error = "This collaboration link is no longer active." });
            if (!resp.IsSuccessStatusCode)
                return BadRequest(new { error = "Could not reach the host or the link is invalid." });
            var json = await resp.Content.ReadAsStringAsync(ct);
            // A deserialisation exception falls into the catch below and becomes the same 400 as a
            // network failure; a literal JSON null yields null and is handled after the try.
            info = JsonSerializer.Deserialize<PublicCollaborationInfoDto>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Join: failed to reach host {Host}", hostBaseUrl);
            return BadRequest(new { error = "Could not reach the host IxvoRia. Make sure it is online and the link is correct." });
        }

        if (info == null)
            return BadRequest(new { error = "The host returned an unexpected response." });

        // An application-required collaboration must be applied for (audition frames +
        // details) rather than joined directly.
        if (ParseAccessMode(info.AccessMode) == CollaborationAccessMode.ApplicationRequired)
            return StatusCode(StatusCodes.Status409Conflict, new
            {
                error = "This collaboration requires applying first.",
                accessMode = nameof(CollaborationAccessMode.ApplicationRequired)
            });

        // Resolve the desired contribution mode and gate it against what the host
        // accepts — a mode the host doesn't accept is rejected.
        var mode = string.Equals(req.Mode, nameof(ContributionMode.Integrated), StringComparison.OrdinalIgnoreCase)
            ? ContributionMode.Integrated
            : ContributionMode.Web;
        // Any requested mode other than a case-insensitive "Integrated", including null, resolves
        // to Web, so each mode is checked against its own host flag.
        if (mode == ContributionMode.Integrated && !info.AllowIntegratedContributors)
            return BadRequest(new { error = "This collaboration does not accept IxvoRia-integrated contributors." });
        if (mode == ContributionMode.Web && !info.AllowWebContributors)
            return BadRequest(new { error = "This collaboration does not accept web contributors." });

        var now = DateTimeOffset.UtcNow;
        // One row per key and host base URL pair. Joining again with the same link updates that
        // row instead of inserting another.
        var existing = await _db.JoinedCollaborations.FirstOrDefaultAsync(
            j => j.AstroKey == astroKey && j.HostPublicBaseUrl == hostBaseUrl, ct);
        if (existing != null)
        {
            // Refreshes the host-provided details and forces the row back to a public state with
            // no application, so a row first created by Apply becomes a direct join.
            existing.HostDisplayName = info.HostDisplayName;
            existing.ProjectName = info.ProjectName;
            existing.TargetRaDegrees = info.TargetRaDegrees;
            existing.TargetDecDegrees = info.TargetDecDegrees;
            existing.InterestRadiusDegrees = info.InterestRadiusDegrees;
            existing.MyDisplayName = req.MyDisplayName.Trim();
            // A blank prefill name keeps the stored value instead of clearing it.
            existing.MyTelescopePrefillName = string.IsNullOrWhiteSpace(req.MyTelescopePrefillName)
                ? existing.MyTelescopePrefillName : req.MyTelescopePrefillName.Trim();
            existing.AccessMode = CollaborationAccessMode.Public;
            existing.ApplicationStatus = ApplicationStatus.None;
            existing.IsActive = true;
            existing.LastSyncedAt = now;
            if (existing.HostReturnToken == null) existing.Mode = mode; // locked once synced
            existing.DataScope = ParseScope(req.DataScope);
            // Auto-upload of new data defaults to true when the request omits it.
            existing.AutoUploadNewData = req.AutoUploadNewData ?? true;
            // Saved before the scope items are rewritten; StoreScopeItemsAsync saves again on its
            // own.
            await _db.SaveChangesAsync(ct);

            await StoreScopeItemsAsync(existing, req, ct);

            // Drop any "skipped (out of scope)" tracking so a newly-eligible session or
            // bucket gets uploaded by the next catch-up sweep. Pending/Failed rows are
            // left for natural retry.
            await _db.CollaborationAutoUploadLogs
                .Where(l => l.JoinedCollaborationId == existing.Id && l.Status == AutoUploadStatus.Skipped)
                .ExecuteDeleteAsync(ct);

            // The zero counts only mean no stats are computed for this response; List reports the
            // real counts.
            return Ok(ToDto(existing, 0, 0, 0));
        }

        // A new row starts without a return token, so later joins may still change its Mode until
        // the host issues one.
        var joined = new JoinedCollaboration
        {
            AstroKey = astroKey,
            HostPublicBaseUrl = hostBaseUrl,
            HostDisplayName = info.HostDisplayName,
            ProjectName = info.ProjectName,
            TargetRaDegrees = info.TargetRaDegrees,
            TargetDecDegrees = info.TargetDecDegrees,
            InterestRadiusDegrees = info.InterestRadiusDegrees,
            MyDisplayName = req.MyDisplayName.Trim(),
            MyTelescopePrefillName = string.IsNullOrWhiteSpace(req.MyTelescopePrefillName)
                ? null : req.MyTelescopePrefillName.Trim(),
            AccessMode = CollaborationAccessMode.Public,
            Mode = mode,
            DataScope = ParseScope(req.DataScope),
            AutoUploadNewData = req.AutoUploadNewData ?? true,
            IsActive = true,
            LastSyncedAt = now
        };
        _db.JoinedCollaborations.Add(joined);
        // Saved first so the row exists before StoreScopeItemsAsync adds scope rows that reference
        // its Id.
        await _db.SaveChangesAsync(ct);

        await StoreScopeItemsAsync(joined, req, ct);

        _log.LogInformation("Joined collaboration '{Project}' hosted by {Host} at {Url} (scope={Scope}, autoNew={Auto})",
            info.ProjectName, info.HostDisplayName, hostBaseUrl, joined.DataScope, joined.AutoUploadNewData);
        return Ok(ToDto(joined, 0, 0, 0));
    }

    // ---- Preview: the host's public info for a collaboration link --------------------

    [HttpPost("preview")]
    public async Task<IActionResult> Preview([FromBody] JoinPreviewRequest req, CancellationToken ct)
    {
        if (!_license.IsLicenseValid)
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = "A valid IxvoRia license is required to join a collaboration." });
        if (!TryParseMagicLink(req.MagicLink, out var hostBaseUrl, out var astroKey))
            return BadRequest(new { error = "That doesn't look like a valid collaboration link." });

        // FetchInfoAsync fills exactly one member of the pair, so the error is returned when
        // present and the info otherwise.
        var (info, infoRejection) = await FetchInfoAsync(hostBaseUrl, astroKey, ct);
        return infoRejection ?? Ok(info);
    }

    // ---- Preview a Manual-scope join: which local sessions here match the target? ----

    [HttpPost("match-preview")]
    public async Task<IActionResult> MatchPreview([FromBody] JoinPreviewRequest req, CancellationToken ct)
    {
        // Licence-gated like the other collaboration flows — the preview only exists
        // to support a manual join the user couldn't otherwise start.
        if (!_license.IsLicenseValid)
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = "A valid IxvoRia license is required to join a collaboration." });
        if (!TryParseMagicLink(req.MagicLink, out var hostBaseUrl, out var astroKey))
            return BadRequest(new { error = "That doesn't look like a valid collaboration link." });

        var (info, infoRejection) = await FetchInfoAsync(hostBaseUrl, astroKey, ct);
        if (infoRejection != null) return infoRejection;

        // info is non-null here because FetchInfoAsync sets it whenever the error is null.
        var interestDeg = info!.InterestRadiusDegrees;

        // Downloaded light frames this client has locally with a plate-solved position.
        // Project to just the columns needed for the frame-vs-circle check.
        var rows = await _db.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded
                && p.Metadata != null
                && p.Metadata.RaDegrees != null
                && p.Metadata.DecDegrees != null
                && p.PhotoBucket != null
                && p.PhotoBucket.PhotoType == PhotoType.Light)
            .Select(p => new
            {
                BucketId = p.PhotoBucketId!.Value,
                SessionId = p.PhotoBucket!.SessionId,
                Ra = p.Metadata!.RaDegrees!.Value,
                Dec = p.Metadata.DecDegrees!.Value,
                Fov = p.Metadata.FovRadiusDegrees
            })
            .ToListAsync(ct);

        // Filter by frame ∩ circle intersection in memory.
        var matchedByBucket = rows
            .Where(l => AstrometryService.FrameIntersectsInterest(
                l.Ra, l.Dec, l.Fov,
                info.TargetRaDegrees, info.TargetDecDegrees, interestDeg))
            .GroupBy(l => l.BucketId)
            .ToDictionary(g => g.Key, g => g.Count());

        // matchedByBucket maps a bucket id to the number of its frames that intersect the interest
        // circle. The intersection test runs in memory because it calls a C# method. With no
        // matches an empty array is returned before any bucket query.
        if (matchedByBucket.Count == 0)
            return Ok(Array.Empty<CollaborationMatchSessionDto>());

        // Pull just the buckets and their parents/keys we'll display, group by Session
        // so the user picks one card per session.
        var bucketIds = matchedByBucket.Keys.ToList();
        // Loads each matched bucket with its channel and its session's target object and
        // telescope, so the DTOs below need no further queries.
        var buckets = await _db.PhotoBuckets
            .Include(b => b.Channel)
            .Include(b => b.Session!).ThenInclude(s => s!.SpaceObject)
            .Include(b => b.Session!).ThenInclude(s => s!.Telescope)
            .Where(b => bucketIds.Contains(b.Id))
            .ToListAsync(ct);

        // A session's count is the sum over its buckets; for example, buckets with 5 and 3
        // matching frames give a session total of 8. Sessions are ordered newest first, and the
        // buckets within each by channel code.
        var sessions = buckets
            .GroupBy(b => b.Session)
            .OrderByDescending(g => g.Key.StartedAt)
            .Select(g => new CollaborationMatchSessionDto(
                g.Key.Id,
                g.Key.SpaceObject?.Name,
                g.Key.Telescope?.Name,
                g.Key.StartedAt,
                g.Sum(b => matchedByBucket[b.Id]),
                g.Select(b => new CollaborationMatchBucketDto(
                        b.Id, b.PhotoType.ToString(), b.Channel?.Code,
                        b.ExposureSeconds, matchedByBucket[b.Id]))
                    .OrderBy(x => x.ChannelCode)
                    .ToList()))
            .ToList();

        return Ok(sessions);
    }

    // ---- Frame candidates: local photos shown as audition thumbnails ----------------
    //
    // Cheap list (no thumbnail bytes) for the join-preview page and the per-slot
    // frame picker.

    [HttpGet("frame-candidates")]
    public async Task<IActionResult> FrameCandidates(
        [FromQuery] string frameType, [FromQuery] Guid? channelId, CancellationToken ct)
    {
        // Any frameType other than a case-insensitive "Stack", including null, lists light frames
        // instead.
        var isStack = string.Equals(frameType, "Stack", StringComparison.OrdinalIgnoreCase);
        // Only downloaded photos with a stored local path are offered, matching the download check
        // Apply performs before submitting a frame.
        var q = _db.Photos.Where(p => p.DownloadStatus == DownloadStatus.Downloaded && p.LocalPath != null);
        if (isStack)
        {
            q = q.Where(p => p.StackId != null);
        }
        else
        {
            q = q.Where(p => p.PhotoBucket != null && p.PhotoBucket.PhotoType == PhotoType.Light);
            // The channel filter applies only to light frames and is ignored when listing stacks.
            if (channelId.HasValue)
            {
                var cid = channelId.Value;
                q = q.Where(p => p.PhotoBucket!.ChannelId == cid);
            }
        }

        // Sorted newest first by capture time, falling back to discovery time when it is null, and
        // capped at 200 rows. The channel code and minimum exposure come from correlated
        // subqueries inside the same database query.
        var candidates = await q
            .OrderByDescending(p => p.CapturedAt ?? p.DiscoveredAt)
            .Take(200)
            .Select(p => new FrameCandidateDto(
                p.Id,
                p.FileName,
                (p.PhotoBucket != null && p.PhotoBucket.ChannelId != null)
                    ? _db.Channels.Where(c => c.Id == p.PhotoBucket.ChannelId).Select(c => c.Code).FirstOrDefault()
                    : null,
                _db.PhotoMetadata.Where(m => m.PhotoId == p.Id).Select(m => m.MinExposureSeconds).FirstOrDefault(),
                p.CapturedAt,
                p.ThumbnailStatus == ThumbnailStatus.Generated,
                (p.PhotoBucket != null && p.PhotoBucket.Session != null && p.PhotoBucket.Session.Telescope != null)
                    ? p.PhotoBucket.Session.Telescope.Name : null,
                (p.PhotoBucket != null && p.PhotoBucket.Session != null && p.PhotoBucket.Session.SpaceObject != null)
                    ? p.PhotoBucket.Session.SpaceObject.Name : null,
                p.PhotoBucket != null ? p.PhotoBucket.SessionId : (Guid?)null,
                (p.PhotoBucket != null && p.PhotoBucket.Session != null) ? p.PhotoBucket.Session.StartedAt : (DateTimeOffset?)null))
            .ToListAsync(ct);

        return Ok(candidates);
    }

    // ---- Apply: present audition frames to a host that requires applying ------------

    [HttpPost("apply")]
    public async Task<IActionResult> Apply([FromBody] JoinApplyRequest req, CancellationToken ct)
    {
        // Cheap checks run first: license, display name, slots and link are validated before any
        // network call or file access.
        if (!_license.IsLicenseValid)
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = "A valid IxvoRia license is required to join a collaboration." });
        if (string.IsNullOrWhiteSpace(req.MyDisplayName))
            return BadRequest(new { error = "Please enter a display name." });
        if (req.Slots == null || req.Slots.Count == 0)
            return BadRequest(new { error = "Pick a frame for each required slot." });
        if (!TryParseMagicLink(req.MagicLink, out var hostBaseUrl, out var astroKey))
            return BadRequest(new { error = "That doesn't look like a valid collaboration link." });

        var (info, infoRejection) = await FetchInfoAsync(hostBaseUrl, astroKey, ct);
        if (infoRejection != null) return infoRejection;
        // The reverse of Join's gate, so only a host that requires applications accepts this flow.
        // An unrecognised access-mode string parses as Public and is refused here.
        if (ParseAccessMode(info!.AccessMode) != CollaborationAccessMode.ApplicationRequired)
            return BadRequest(new { error = "This collaboration is public — join it directly instead of applying." });

        // Resolve each picked slot to an absolute, existing local file; the same
        // frame may not fill two slots.
        var photoIds = req.Slots.Select(s => s.PhotoId).Distinct().ToList();
        // Example: three slots naming only two distinct photos give 2 against 3 and are rejected.
        if (photoIds.Count != req.Slots.Count)
            return BadRequest(new { error = "Pick a different frame for each slot." });

        // All picked photos load in one query; an id missing from the dictionary means its row no
        // longer exists.
        var photos = await _db.Photos.Where(p => photoIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var slots = new List<CollaborationUploadClient.ApplySlot>();
        foreach (var s in req.Slots)
        {
            if (!photos.TryGetValue(s.PhotoId, out var p))
                return BadRequest(new { error = "One of the selected frames no longer exists." });
            // Each frame must be downloaded, resolve to an absolute path and exist on disk now,
            // because that absolute path is what the upload client is given.
            var abs = _pathResolver.ToAbsolute(p.LocalPath);
            if (p.DownloadStatus != DownloadStatus.Downloaded || abs == null || !System.IO.File.Exists(abs))
                return BadRequest(new { error = $"'{p.FileName}' isn't available locally to submit." });
            slots.Add(new CollaborationUploadClient.ApplySlot(s.RequirementId, abs, p.FileName, p.FileSizeBytes));
        }

        // Upsert the joined record in Applied state.
        var joined = await _db.JoinedCollaborations.FirstOrDefaultAsync(
            j => j.AstroKey == astroKey && j.HostPublicBaseUrl == hostBaseUrl, ct);
        // A new entity is attached to the context only after the host accepts the application, so
        // a rejected first application leaves no row behind.
        var isNew = joined == null;
        if (joined == null)
            joined = new JoinedCollaboration { AstroKey = astroKey, HostPublicBaseUrl = hostBaseUrl };

        // The contribution mode follows the host's integrated flag rather than anything in the
        // request.
        var integrated = info.AllowIntegratedContributors;
        // Sum of slot sizes; every progress event reports loaded bytes against this total.
        var totalBytes = slots.Sum(s => s.Size);
        // Report 0/total before the upload starts.
        await _hub.Clients.All.SendAsync("CollabApplyProgress", new { loaded = 0L, total = totalBytes }, ct);

        // The row's Id is sent only for integrated contributions, and the telescope name defaults
        // to "Telescope" when none is given.
        var result = await _uploadClient.ApplyAsync(
            hostBaseUrl,
            astroKey,
            req.MyDisplayName.Trim(),
            req.MyTelescopePrefillName?.Trim() ?? "Telescope",
            integrated ? joined.Id.ToString() : null,
            slots,
            loaded =>
            {
                // Progress sends are discarded rather than awaited, so the callback returns
                // without waiting for hub delivery and without the request's cancellation token.
                _ = _hub.Clients.All.SendAsync("CollabApplyProgress", new { loaded, total = totalBytes });
            },
            ct);
        // A null result covers both a rejection and an unreachable host and maps to 502. No local
        // state has been changed at this point.
        if (result == null)
            return StatusCode(StatusCodes.Status502BadGateway,
                new { error = "The host rejected the application or could not be reached. Check the slots and try again." });

        var now = DateTimeOffset.UtcNow;
        if (isNew) _db.JoinedCollaborations.Add(joined);
        joined.HostDisplayName = info.HostDisplayName;
        joined.ProjectName = info.ProjectName;
        joined.TargetRaDegrees = info.TargetRaDegrees;
        joined.TargetDecDegrees = info.TargetDecDegrees;
        joined.InterestRadiusDegrees = info.InterestRadiusDegrees;
        joined.MyDisplayName = req.MyDisplayName.Trim();
        joined.MyTelescopePrefillName = string.IsNullOrWhiteSpace(req.MyTelescopePrefillName)
            ? joined.MyTelescopePrefillName : req.MyTelescopePrefillName.Trim();
        // Marks the row as a pending application and clears any earlier decline reason, so
        // re-applying after a decline starts fresh.
        joined.AccessMode = CollaborationAccessMode.ApplicationRequired;
        joined.Mode = integrated ? ContributionMode.Integrated : ContributionMode.Web;
        joined.ApplicationStatus = ApplicationStatus.Pending;
        joined.ApplicationDeclineReason = null;
        // Later leave, submit and delete calls need this return token before they contact the
        // host.
        joined.HostReturnToken = result.ReturnToken;
        joined.IsActive = true;
        joined.LastSyncedAt = now;
        await _db.SaveChangesAsync(ct);

        _log.LogInformation("Applied to collaboration '{Project}' hosted by {Host} — {Count} audition frame(s)",
            info.ProjectName, info.HostDisplayName, slots.Count);
        return Ok(ToDto(joined, 0, 0, 0));
    }

    // ---- Leave / submit / remove -----------------------------------------------------

    [HttpPost("{id:guid}/leave")]
    public async Task<IActionResult> Leave(Guid id, CancellationToken ct)
    {
        // FindAsync takes the key as an array; a missing id gives 404 here, unlike Delete.
        var joined = await _db.JoinedCollaborations.FindAsync([id], ct);
        if (joined == null) return NotFound();
        // The row is deactivated and saved before the host is told, and the boolean from the host
        // call is not checked, so the local leave stands whatever the host answers.
        joined.IsActive = false;
        await _db.SaveChangesAsync(ct);
        if (!string.IsNullOrEmpty(joined.HostReturnToken))
            await _uploadClient.PostMeAsync(joined, "leave", new { }, ct);
        _log.LogInformation("Left collaboration {Id} ('{Project}')", id, joined.ProjectName);
        return Ok(ToDto(joined, 0, 0, 0));
    }

    [HttpPost("{id:guid}/submit")]
    public async Task<IActionResult> Submit(Guid id, CancellationToken ct)
    {
        var joined = await _db.JoinedCollaborations.FindAsync([id], ct);
        if (joined == null) return NotFound();
        // Web contributors have no submit step here; only integrated rows that hold a return token
        // reach the host.
        if (joined.Mode != ContributionMode.Integrated)
            return BadRequest(new { error = "Only IxvoRia-integrated collaborations are submitted this way." });
        if (string.IsNullOrEmpty(joined.HostReturnToken))
            return BadRequest(new { error = "This collaboration hasn't finished syncing to the host yet." });

        var ok = await _uploadClient.PostMeAsync(joined, "submit", new { }, ct);
        if (!ok)
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "The host rejected the submission — make sure all your sessions are finished." });
        // HasSubmitted is set only after the host accepts, so a failed submit can be retried.
        joined.HasSubmitted = true;
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Submitted integrated participation for '{Project}'", joined.ProjectName);
        return Ok(ToDto(joined, 0, 0, 0));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var joined = await _db.JoinedCollaborations.FindAsync([id], ct);
        // A missing row also yields 204, so repeating a delete gives the same response.
        if (joined == null) return NoContent();
        // The host is notified before the row is removed, while the entity and its token are still
        // loaded.
        if (!string.IsNullOrEmpty(joined.HostReturnToken))
            await _uploadClient.PostMeAsync(joined, "leave", new { }, ct); // best-effort cross-side cleanup
        _db.JoinedCollaborations.Remove(joined);
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    // ---- helpers ---------------------------------------------------------------------

    /// <summary>
    /// Parses an http(s) collaboration link whose path contains a "collab" segment
    /// followed by the access key into the host's base URL (scheme + authority) and
    /// the access key.
    /// </summary>
    internal static bool TryParseMagicLink(string? link, out string hostBaseUrl, out string astroKey)
    {
        // Both outputs are emptied first, so every false return leaves them empty.
        hostBaseUrl = "";
        astroKey = "";
        if (string.IsNullOrWhiteSpace(link)) return false;
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;

        // Example: a path of /join/collab/K1/extra splits into join, collab, K1 and extra, and
        // "collab" sits at index 1, so the key is K1. Only the first "collab" segment counts, and
        // the query and fragment are ignored because only the path is split.
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var collabIndex = Array.FindIndex(segments, s => s.Equals("collab", StringComparison.OrdinalIgnoreCase));
        // A "collab" segment with nothing after it fails the parse.
        if (collabIndex < 0 || collabIndex + 1 >= segments.Length) return false;

        astroKey = segments[collabIndex + 1].Trim();
        if (string.IsNullOrEmpty(astroKey)) return false;
        // Authority keeps any non-default port, so the base URL still reaches hosts on custom
        // ports.
        hostBaseUrl = $"{uri.Scheme}://{uri.Authority}";
        return true;
    }

    /// <summary>
    /// Enum fields are sent as their names, and the three upload counts come from the caller.
    /// </summary>
    private static JoinedCollaborationDto ToDto(JoinedCollaboration j, int uploaded, int pending, int failed)
        => new(j.Id, j.AstroKey, j.HostPublicBaseUrl, j.HostDisplayName, j.ProjectName,
            j.TargetRaDegrees, j.TargetDecDegrees, j.InterestRadiusDegrees,
            j.MyDisplayName, j.MyTelescopePrefillName, j.IsActive, j.JoinedAt, j.LastSyncedAt,
            uploaded, pending, failed, j.AccessMode.ToString(), j.ApplicationStatus.ToString(), j.ApplicationDeclineReason,
            j.Mode.ToString(), j.DataScope.ToString(), j.AutoUploadNewData);

    /// <summary>
    /// Unlike ParseScope this parse is case-sensitive, so null, empty or differently cased values
    /// fall back to Public.
    /// </summary>
    private static CollaborationAccessMode ParseAccessMode(string? s)
        => Enum.TryParse<CollaborationAccessMode>(s, out var m) ? m : CollaborationAccessMode.Public; // default public = safe join path

    /// <summary>
    /// Unknown / null wire values fall back to <see cref="ContributionDataScope.All"/>
    /// — accepting every session in the time window.
    /// </summary>
    private static ContributionDataScope ParseScope(string? s)
        => Enum.TryParse<ContributionDataScope>(s, ignoreCase: true, out var m) ? m : ContributionDataScope.All;

    /// <summary>
    /// Persists the per-contribution selection rows of a collaboration's
    /// <see cref="JoinedCollaborationScopeItem"/> table. The existing set is always
    /// removed; for the Manual scope the picked sessions and buckets are then added,
    /// so a re-join with fewer/different items actually shrinks the eligibility set.
    /// </summary>
    private async Task StoreScopeItemsAsync(JoinedCollaboration joined, JoinCollaborationRequest req, CancellationToken ct)
    {
        // The current scope rows are loaded so they can be removed whatever the new scope is.
        var existing = await _db.JoinedCollaborationScopeItems
            .Where(i => i.JoinedCollaborationId == joined.Id)
            .ToListAsync(ct);
        if (existing.Count > 0)
            _db.JoinedCollaborationScopeItems.RemoveRange(existing);

        // Only Manual scope stores items; any other scope leaves this collaboration with no scope
        // rows.
        if (joined.DataScope == ContributionDataScope.Manual)
        {
            // Duplicate ids in the request are collapsed, and a null list adds nothing.
            foreach (var id in req.SelectedSessionIds?.Distinct() ?? [])
                _db.JoinedCollaborationScopeItems.Add(new JoinedCollaborationScopeItem
                    { JoinedCollaborationId = joined.Id, Kind = "Session", LocalId = id });
            foreach (var id in req.SelectedBucketIds?.Distinct() ?? [])
                _db.JoinedCollaborationScopeItems.Add(new JoinedCollaborationScopeItem
                    { JoinedCollaborationId = joined.Id, Kind = "Bucket", LocalId = id });
        }

        // Removals and additions are committed together in this one SaveChanges call.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Fetches a collaboration's public info and deserialises it, or the HTTP error to return.</summary>
    private async Task<(PublicCollaborationInfoDto? Info, IActionResult? Error)> FetchInfoAsync(string hostBaseUrl, string astroKey, CancellationToken ct)
    {
        // Any exception, including the 20-second timeout or malformed JSON, is logged and turned
        // into a 400.
        try
        {
            var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(20);
            using var resp = await http.GetAsync($"{hostBaseUrl}/api/collab/{astroKey}/info", ct);
            // A 410 from the host is passed on as 410, so the caller can tell a retired link from
            // an unreachable host.
            if (resp.StatusCode == System.Net.HttpStatusCode.Gone)
                return (null, StatusCode(StatusCodes.Status410Gone, new { error = "This collaboration link is no longer active." }));
            if (!resp.IsSuccessStatusCode)
                return (null, BadRequest(new { error = "Could not reach the host or the link is invalid." }));
            var json = await resp.Content.ReadAsStringAsync(ct);
            var info = JsonSerializer.Deserialize<PublicCollaborationInfoDto>(json, JsonOpts);
            // A literal JSON null deserialises to null and is reported as an unexpected response.
            return info == null
                ? ((PublicCollaborationInfoDto?)null, (IActionResult)BadRequest(new { error = "The host returned an unexpected response." }))
                : (info, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not reach host {Host}", hostBaseUrl);
            return (null, BadRequest(new { error = "Could not reach the host IxvoRia. Make sure it is online and the link is correct." }));
        }
    }

    /// <summary>
    /// Lets the host's info properties bind regardless of the casing of their JSON names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
