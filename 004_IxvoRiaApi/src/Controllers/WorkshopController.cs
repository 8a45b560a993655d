/*
 * Serves the workshop page's HTTP endpoints. They browse stored light frames by object, session,
 * bucket and frame, take a live shot, read the last autofocus run, run tilt and backfocus checks,
 * and start and poll frame analysis. Each device endpoint loads the telescope and its controller
 * from the database, finds a capability service by the controller's type, checks that the
 * telescope is online and the controller has an address, then calls the service. A live shot, as
 * in-memory FITS bytes, and a stored frame, as a file path, both become jobs in
 * WorkshopJobService, and the client polls Job with the returned id. Tilt and backfocus checks
 * push their progress to the hub's "all" group, and the state endpoints let a reloaded page pick
 * up a check that is still running.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api;
using IxvoRia.Analysis;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/workshop")]
public class WorkshopController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;
    private readonly WorkshopJobService _jobs;
    private readonly ITelescopeDriverRegistry _driverRegistry;
    /// <summary>
    /// Each capability registry maps a controller's TelescopeType to the service for that
    /// capability, and TryGet fails for a type that has none.
    /// </summary>
    private readonly TelescopeCapabilityRegistry<IFrameCaptureService> _snapRegistry;
    private readonly TelescopeCapabilityRegistry<ITiltCheckService> _tiltCheckRegistry;
    private readonly TelescopeCapabilityRegistry<IBackfocusCheckService> _backfocusCheckRegistry;
    private readonly TelescopeCapabilityRegistry<IAutofocusInspectionService> _autofocusRegistry;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<WorkshopController> _logger;

    public WorkshopController(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        WorkshopJobService jobs,
        ITelescopeDriverRegistry driverRegistry,
        TelescopeCapabilityRegistry<IFrameCaptureService> snapRegistry,
        TelescopeCapabilityRegistry<ITiltCheckService> tiltCheckRegistry,
        TelescopeCapabilityRegistry<IBackfocusCheckService> backfocusCheckRegistry,
        TelescopeCapabilityRegistry<IAutofocusInspectionService> autofocusRegistry,
        IHubContext<IxvoRiaHub> hub,
        ILogger<WorkshopController> logger)
    {
        _db = db;
        _pathResolver = pathResolver;
        _jobs = jobs;
        _driverRegistry = driverRegistry;
        _snapRegistry = snapRegistry;
        _tiltCheckRegistry = tiltCheckRegistry;
        _backfocusCheckRegistry = backfocusCheckRegistry;
        _autofocusRegistry = autofocusRegistry;
        _hub = hub;
        _logger = logger;
    }

    [HttpGet("objects")]
    public async Task<IActionResult> GetObjects(
        [FromQuery] Guid telescopeId)
    {
        // Groups this telescope's light frames by their session's space object, leaving out
        // sessions with no object. The SpaceObjectId filter is what makes the ! on Value and
        // SpaceObject in the key hold. Each row carries a frame count and the latest capture time,
        // and the most recently shot object comes first.
        var objects = await _db.Photos
            .Where(p => p.PhotoBucket.Session.TelescopeId == telescopeId
                && p.PhotoBucket.PhotoType == PhotoType.Light
                && p.PhotoBucket.Session.SpaceObjectId != null)
            .GroupBy(p => new
            {
                Id = p.PhotoBucket.Session.SpaceObjectId!.Value,
                Name = p.PhotoBucket.Session.SpaceObject!.Name,
                CommonName = p.PhotoBucket.Session.SpaceObject!.CommonName
            })
            .OrderByDescending(g => g.Max(p => p.CapturedAt))
            .Select(g => new WorkshopObjectDto(
                g.Key.Id,
                g.Key.Name,
                g.Key.CommonName,
                g.Count(),
                g.Max(p => p.CapturedAt)))
            .ToListAsync();

        return Ok(objects);
    }

    /// <summary>
    /// Lists one object's sessions on one telescope, each with its first and last capture time and
    /// frame count, most recent first. A session with no light frames never appears.
    /// </summary>
    [HttpGet("sessions")]
    public async Task<IActionResult> GetSessions(
        [FromQuery] Guid telescopeId,
        [FromQuery] Guid objectId)
    {
        // Sessions come straight off Photo rows rather than off the Session table.
        var sessions = await _db.Photos
            .Where(p => p.PhotoBucket.Session.TelescopeId == telescopeId
                && p.PhotoBucket.Session.SpaceObjectId == objectId
                && p.PhotoBucket.PhotoType == PhotoType.Light)
            .GroupBy(p => p.PhotoBucket.SessionId)
            .OrderByDescending(g => g.Max(p => p.CapturedAt))
            .Select(g => new WorkshopSessionDto(
                g.Key,
                g.Min(p => p.CapturedAt),
                g.Max(p => p.CapturedAt),
                g.Count()))
            .ToListAsync();

        return Ok(sessions);
    }

    [HttpGet("buckets")]
    public async Task<IActionResult> GetBuckets(
        [FromQuery] Guid sessionId)
    {
        // Buckets with no channel sort under "~", which follows letters and digits in ordinal
        // ASCII order, and they are shown as "Unmapped". The last count includes only frames
        // marked downloaded that also have a LocalPath, the same test GetFrames uses for its flag.
        var buckets = await _db.PhotoBuckets
            .Where(b => b.SessionId == sessionId
                && b.PhotoType == PhotoType.Light)
            .OrderBy(b => b.Channel != null ? b.Channel.Name : "~")
            .Select(b => new WorkshopBucketDto(
                b.Id,
                b.Channel != null ? b.Channel.Name : "Unmapped",
                b.ExposureSeconds,
                b.Gain,
                b.Temperature,
                b.Photos.Count(),
                b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded
                    && p.LocalPath != null)))
            .ToListAsync();

        return Ok(buckets);
    }

    [HttpGet("frames")]
    public async Task<IActionResult> GetFrames(
        [FromQuery] Guid bucketId)
    {
        // Returns every frame of the bucket in capture order, whatever its photo type. The final
        // flag needs both Downloaded status and a LocalPath, while Analyze itself checks only
        // LocalPath and that the file exists.
        var frames = await _db.Photos
            .Where(p => p.PhotoBucketId == bucketId)
            .OrderBy(p => p.CapturedAt)
            .Select(p => new WorkshopFrameDto(
                p.Id,
                p.FileName,
                p.CapturedAt,
                p.FileSizeBytes,
                p.DownloadStatus == DownloadStatus.Downloaded
                    && p.LocalPath != null))
            .ToListAsync();

        return Ok(frames);
    }

    [HttpPost("shoot")]
    public async Task<IActionResult> Shoot([FromBody] WorkshopShootRequest req, CancellationToken ct)
    {
        var telescope = await _db.Telescopes.FindAsync([req.TelescopeId], ct);
        if (telescope == null)
        {
            return NotFound(new { message = "Telescope not found." });
        }

        // A telescope with no controller id gives a null controller, which the next check reports
        // as unsupported rather than not found.
        var controller = telescope.TelescopeControllerId is { } cid
            ? await _db.TelescopeControllers.FindAsync([cid], ct)
            : null;

        if (controller == null || !_snapRegistry.TryGet(controller.Type, out var service))
        {
            return BadRequest(new { message = "This controller doesn't support live shots." });
        }

        if (!TelescopeOnlineStatus.IsOnline(telescope, controller))
        {
            return BadRequest(new { message = "The telescope is offline." });
        }

        try
        {
            // The hostname wins over the IP address. A controller with neither throws here, so the
            // catch below returns 502, where the other endpoints return 400 for the same case.
            var host = controller.Hostname ?? controller.IpAddress
                ?? throw new InvalidOperationException("The controller has no known address.");

            // SnapAsync returns raw 16-bit pixels with their width and height, and the fixed 5000
            // is passed as it stands.
            var (px, w, h) = await service.SnapAsync(
                controller.Id, telescope.Id, telescope.Name,
                host, controller.JsonRpcPort, 5000, ct);

            // Focal length is converted to double only when present. The shot then goes through
            // the same job service as stored frames, so the client polls Job for its result.
            var fits = SynthesizeFits(px, w, h,
                telescope.FocalLength.HasValue ? (double)telescope.FocalLength.Value : null,
                telescope.PixelSize, 5.0);

            return Ok(new { jobId = _jobs.Start(fits) });
        }
        catch (Exception ex)
        {
            // Any failure, including an OperationCanceledException from ct, becomes a 502 carrying
            // the exception message.
            _logger.LogWarning(ex, "Workshop live shot failed");
            return StatusCode(502, new { message = ex.Message });
        }
    }

    // The page renders one surface regardless of the mount driving it, so it reads whichever
    // registered service actually holds state (or runs).
    private static TState? FirstState<TService, TState>(
        TelescopeCapabilityRegistry<TService> registry,
        Func<TService, TState?> read)
        where TService : ITelescopeCapability
        where TState : class
        => Enum.GetValues<TelescopeType>()
            .Select(t => registry.TryGet(t, out var svc) ? read(svc) : null)
            .FirstOrDefault(s => s is not null);

    /// <summary>
    /// Unlike FirstState, which stops at the first non-null state, this calls cancel on every
    /// registered service in TelescopeType order. The non-short-circuit | runs cancel(svc) before
    /// combining. Example: service A returns false and B returns true, so false|false gives false
    /// and then true|false gives true.
    /// </summary>
    private static bool AnyCancel<TService>(
        TelescopeCapabilityRegistry<TService> registry,
        Func<TService, bool> cancel)
        where TService : ITelescopeCapability
        => Enum.GetValues<TelescopeType>()
               .Where(t => registry.TryGet(t, out _))
               .Aggregate(false, (acc, t) => { registry.TryGet(t, out var svc); return cancel(svc!) | acc; });

    [HttpGet("autofocus/{telescopeId:guid}")]
    public async Task<IActionResult> LastAutofocus(Guid telescopeId, CancellationToken ct)
    {
        var telescope = await _db.Telescopes.FindAsync([telescopeId], ct);
        if (telescope == null)
            return NotFound(new { message = "Telescope not found." });

        var controller = telescope.TelescopeControllerId is { } cid
            ? await _db.TelescopeControllers.FindAsync([cid], ct)
            : null;

        // Support is decided by the driver's AutofocusInspectionAvailable flag, and Unknown is
        // ruled out before GetDriver is called. A type that passes here but has no registered
        // inspection service gets 204 at the TryGet below, not 400.
        if (controller == null || controller.Type == TelescopeType.Unknown
            || !_driverRegistry.GetDriver(controller.Type).AutofocusInspectionAvailable)
            return BadRequest(new { message = "This controller doesn't expose its autofocus runs." });

        if (!TelescopeOnlineStatus.IsOnline(telescope, controller))
            return BadRequest(new { message = "The telescope is offline." });

        var host = controller.Hostname ?? controller.IpAddress;
        if (host == null)
            return BadRequest(new { message = "The controller has no known address." });

        if (!_autofocusRegistry.TryGet(controller.Type, out var service))
            return NoContent();

        try
        {
            var run = await service.GetLastRunAsync(
                new WorkshopRunContext(controller.Id, telescope.Id, telescope.Name, host, controller.JsonRpcPort), ct);

            // A null run, meaning the controller has nothing to report, gives 204.
            return run is null ? NoContent() : Ok(MapAutofocus(run));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Autofocus inspection failed");
            return StatusCode(502, new { message = ex.Message });
        }
    }

    /// <summary>
    /// Copies the run into the DTO and converts each point into a point DTO. Fittings and
    /// BacklashModel pass through unchanged.
    /// </summary>
    internal static WorkshopAutofocusDto MapAutofocus(AutofocusRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        var points = new List<WorkshopAutofocusPointDto>();
        points.AddRange(run.Points.Select(p => new WorkshopAutofocusPointDto(p.Position, p.Value, p.Error)));
        return new WorkshopAutofocusDto(run.Timestamp, run.Filter, run.Temperature, run.Method,
            run.Duration, run.CalculatedPosition, run.CalculatedValue,
            points, run.Fittings, run.BacklashModel);
    }

    /// <summary>
    /// Wraps raw 16-bit pixels in an in-memory FITS image — 2880-byte blocks of 80-character
    /// header cards. BZERO=32768 makes the reader treat the 16-bit data as unsigned.
    /// </summary>
    private static byte[] SynthesizeFits(
        ushort[] px, int w, int h, double? focalLen, double? pixelSize, double expSec)
    {
        // Each card's value is right-aligned in 20 characters after the 8-character keyword and "=
        // ", so it ends at column 30. NAXIS1 is the width and the faster-varying axis, so px is
        // read as rows of w pixels.
        var cards = new List<string>
        {
            "SIMPLE  =                    T",
            "BITPIX  =                   16",
            "NAXIS   =                    2",
            $"NAXIS1  = {w,20}",
            $"NAXIS2  = {h,20}",
            "BZERO   =                32768",
            "BSCALE  =                    1",
            $"EXPTIME = {expSec,20:F1}",
        };
        if (focalLen is { } fl) cards.Add($"FOCALLEN= {fl,20:F1}");
        if (pixelSize is { } ps) cards.Add($"XPIXSZ  = {ps,20:F2}");
        cards.Add("END");

        // Both lengths round up to whole 2880-byte blocks. The header has 9 to 11 cards, at most
        // 880 bytes, so it is one block. For the data, 100×100×2 = 20000 bytes, and
        // (20000+2879)/2880 = 7 blocks gives 20160 bytes, 160 of them padding.
        int headerLen = ((cards.Count * 80) + 2879) / 2880 * 2880;
        long dataLen = ((long)w * h * 2 + 2879L) / 2880 * 2880;

        var fits = new byte[headerLen + dataLen];
        // Filling with spaces pads the last card and the rest of the header block. The data tail
        // is set to zero further down.
        Array.Fill(fits, (byte)' ');
        // Each card goes at an 80-byte offset; no card here is longer than 80 characters, so
        // PadRight only adds spaces.
        for (int i = 0; i < cards.Count; i++)
            System.Text.Encoding.ASCII.GetBytes(cards[i].PadRight(80)).CopyTo(fits, i * 80);

        // Pixels are written from the first data byte on, two bytes each, and px is expected to
        // hold w×h values.
        long o = headerLen;
        foreach (var p in px)
        {
            // Subtracting 32768 maps unsigned 0..65535 onto signed -32768..32767, written high
            // byte first, and a reader adds BZERO back. Example: 40000 becomes 7232, written as
            // 0x1C then 0x40.
            short s = (short)(p - 32768);
            fits[o++] = (byte)(s >> 8);
            fits[o++] = (byte)s;
        }
        while (o < fits.Length) fits[o++] = 0;
        return fits;
    }

    /// <summary>The focuser's current tilt-check state — including one in progress, for state recovery.</summary>
    [HttpGet("tilt-check/{telescopeId:guid}")]
    public IActionResult TiltCheckState(Guid telescopeId)
    {
        // Asks each registered service in TelescopeType order and returns the first non-null state
        // for this telescope, without loading the telescope or its controller.
        var state = FirstState(_tiltCheckRegistry, s => s.GetState(telescopeId));
        return state is not null ? Ok(state) : NoContent();
    }

    /// <summary>Starts a sweep on the telescope's own focuser; reports arrive on the hub.</summary>
    [HttpPost("tilt-check/{telescopeId:guid}/start")]
    public async Task<IActionResult> TiltCheckStart(
        Guid telescopeId, [FromQuery] bool capture, CancellationToken ct)
    {
        var telescope = await _db.Telescopes.FindAsync([telescopeId], ct);
        if (telescope == null)
            return NotFound(new { message = "Telescope not found." });

        var controller = telescope.TelescopeControllerId is { } cid
            ? await _db.TelescopeControllers.FindAsync([cid], ct)
            : null;

        if (controller == null || !_tiltCheckRegistry.TryGet(controller.Type, out var service))
            return BadRequest(new { message = "This controller doesn't support the tilt check." });

        if (!TelescopeOnlineStatus.IsOnline(telescope, controller))
            return BadRequest(new { message = "The telescope is offline." });

        var host = controller.Hostname ?? controller.IpAddress;
        if (host == null)
            return BadRequest(new { message = "The controller has no known address." });

        // Captures land in their own folder.
        var captureDir = capture ? _pathResolver.ToAbsolute("tilt-captures") : null;

        // Start returns the initial state straight away. Later states reach every client in the
        // "all" group as TiltCheckUpdate through the callback, and captureDir is null when capture
        // is false.
        var state = service.Start(controller.Id, telescope.Id, telescope.Name, host,
            controller.JsonRpcPort, s => _hub.Clients.Group("all").SendAsync("TiltCheckUpdate", s), captureDir);
        return Ok(state);
    }

    /// <summary>
    /// Returns 200 if any registered service cancelled a check for this telescope, otherwise 404.
    /// </summary>
    [HttpPost("tilt-check/{telescopeId:guid}/cancel")]
    public IActionResult TiltCheckCancel(Guid telescopeId)
        => AnyCancel(_tiltCheckRegistry, s => s.Cancel(telescopeId)) ? Ok() : NotFound();

    /// <summary>The focuser's current backfocus-check state — including one in progress, for state recovery.</summary>
    [HttpGet("backfocus-check/{telescopeId:guid}")]
    public IActionResult BackfocusCheckState(Guid telescopeId)
    {
        // Same lookup as the tilt-check state, run across the backfocus registry.
        var state = FirstState(_backfocusCheckRegistry, s => s.GetState(telescopeId));
        return state is not null ? Ok(state) : NoContent();
    }

    /// <summary>
    /// Starts the check on the telescope's own focuser; reports arrive on the hub.
    /// </summary>
    [HttpPost("backfocus-check/{telescopeId:guid}/start")]
    public async Task<IActionResult> BackfocusCheckStart(
        Guid telescopeId, [FromQuery] bool capture, CancellationToken ct)
    {
        var telescope = await _db.Telescopes.FindAsync([telescopeId], ct);
        if (telescope == null)
            return NotFound(new { message = "Telescope not found." });

        var controller = telescope.TelescopeControllerId is { } cid
            ? await _db.TelescopeControllers.FindAsync([cid], ct)
            : null;

        if (controller == null || !_backfocusCheckRegistry.TryGet(controller.Type, out var service))
            return BadRequest(new { message = "This controller doesn't support the backfocus check." });

        if (!TelescopeOnlineStatus.IsOnline(telescope, controller))
            return BadRequest(new { message = "The telescope is offline." });

        var host = controller.Hostname ?? controller.IpAddress;
        if (host == null)
            return BadRequest(new { message = "The controller has no known address." });

        // Same flow as the tilt check, with captures under "backfocus-captures" and updates sent
        // as BackfocusCheckUpdate.
        var captureDir = capture ? _pathResolver.ToAbsolute("backfocus-captures") : null;

        var state = service.Start(controller.Id, telescope.Id, telescope.Name, host,
            controller.JsonRpcPort, s => _hub.Clients.Group("all").SendAsync("BackfocusCheckUpdate", s), captureDir);
        return Ok(state);
    }

    /// <summary>
    /// Every backfocus service gets the cancel call. The result is 200 if any one succeeds.
    /// </summary>
    [HttpPost("backfocus-check/{telescopeId:guid}/cancel")]
    public IActionResult BackfocusCheckCancel(Guid telescopeId)
        => AnyCancel(_backfocusCheckRegistry, s => s.Cancel(telescopeId)) ? Ok() : NotFound();

    /// <summary>
    /// Starts analysis of a stored frame as a background job; poll <see cref="Job"/> for the
    /// result. A relative Photo.LocalPath is resolved through the storage path resolver.
    /// </summary>
    [HttpPost("analyze")]
    public async Task<IActionResult> Analyze(
        [FromBody] WorkshopAnalyzeRequest req, CancellationToken ct)
    {
        var photo = await _db.Photos.FindAsync([req.PhotoId], ct);
        // A missing photo and one with no LocalPath both give 404, and download status is not
        // checked here.
        if (photo?.LocalPath == null)
        {
            _logger.LogWarning("Workshop analyze: photo {Id} not found or has no LocalPath", req.PhotoId);
            return NotFound(new { message = "Frame not found or not downloaded." });
        }

        // A rooted LocalPath is used as stored, and a relative one goes through the resolver. A
        // null from the resolver is handled below as a missing file.
        var absPath = Path.IsPathRooted(photo.LocalPath)
            ? photo.LocalPath
            : _pathResolver.ToAbsolute(photo.LocalPath);

        if (absPath is null || !System.IO.File.Exists(absPath))
        {
            _logger.LogWarning("Workshop analyze: file missing for photo {Id} — LocalPath={LocalPath}, resolved={Abs}",
                req.PhotoId, photo.LocalPath, absPath);
            return NotFound(new { message = $"The frame's file is missing on disk ({photo.LocalPath})." });
        }

        // The job gets the absolute path, and the returned id is what the client polls at Job.
        return Ok(new { jobId = _jobs.Start(absPath) });
    }

    /// <summary>Polls an analysis job: its status, progress, result or error.</summary>
    [HttpGet("jobs/{id}")]
    public IActionResult Job(string id)
    {
        // An unknown id gives 404 with the "Unknown or expired" message. Progress is flattened to
        // step, total and message, or null when the job has none.
        var job = _jobs.Get(id);
        return job is null
            ? NotFound(new { message = "Unknown or expired job." })
            : Ok(new { status = job.Status, progress = job.Progress is null ? null
                    : new { step = job.Progress.Step, total = job.Progress.TotalSteps, message = job.Progress.Message },
                result = job.Result, error = job.Error });
    }
}
