/*
 * Serves the HTTP API for processed astrophotography images. Uploads are stored as files and
 * rendered into PNG previews and a thumbnail. Stored files are streamed back, and the channel
 * combinations a completed stack can produce are worked out. The API also starts background
 * processing runs and reports their status and log, deletes photos, marks one featured photo per
 * object, and manages share links. Every file is kept in its row as a relative path, and
 * `_pathResolver` turns it into an absolute path on each request. An upload resolves or creates
 * the space object, writes the source file and generates the renders, and only then adds the photo
 * row.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.RcAstro;
using BCrypt.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/processed-photos")]
public class ProcessedPhotosController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;
    private readonly FitsImageService _fitsImageService;
    private readonly PhotoProcessingService _photoProcessingService;
    private readonly ISpccCatalogService _spccCatalog;
    private readonly ILogger<ProcessedPhotosController> _logger;
    /// <summary>
    /// Both optional tools are null when not registered; ProcessFromStack treats a null tool the
    /// same as one that is not ready.
    /// </summary>
    private readonly IGraxpertBackgroundExtractor? _graxpert;
    private readonly IRcAstroCli? _rcAstro;

    public ProcessedPhotosController(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        FitsImageService fitsImageService,
        PhotoProcessingService photoProcessingService,
        ISpccCatalogService spccCatalog,
        ILogger<ProcessedPhotosController> logger,
        IGraxpertBackgroundExtractor? graxpert = null,
        IRcAstroCli? rcAstro = null)
    {
        _db = db;
        _pathResolver = pathResolver;
        _fitsImageService = fitsImageService;
        _photoProcessingService = photoProcessingService;
        _spccCatalog = spccCatalog;
        _logger = logger;
        _graxpert = graxpert;
        _rcAstro = rcAstro;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Results are grouped by object name, newest upload first within each name; the Include is
        // needed because MapResponse reads SpaceObject.Name.
        var photos = await _db.ProcessedPhotos
            .Include(p => p.SpaceObject)
            .OrderBy(p => p.SpaceObject.Name)
            .ThenByDescending(p => p.UploadedAt)
            .ToListAsync();

        return Ok(photos.Select(MapResponse));
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var photo = await _db.ProcessedPhotos
            .Include(p => p.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo is null)
        {
            return NotFound();
        }

        return Ok(MapResponse(photo));
    }

    /// <summary>
    /// Reads only the first file of the multipart form and accepts up to 500,000,000 bytes. Any
    /// failure before the photo row is saved returns 400 without a photo row.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(500_000_000)]
    public async Task<IActionResult> Upload()
    {
        var file = Request.Form.Files.FirstOrDefault();
        if (file is null || file.Length == 0)
        {
            return BadRequest(new { Message = "No file uploaded." });
        }

        // The lower-cased extension picks the pipeline. For example, "M31.FITS" gives ".fits", so
        // isFits is true, and "m31.JPG" gives ".jpg", a standard image.
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var isFits = ext is ".fit" or ".fits" or ".fts";
        var isStandardImage = ext is ".tif" or ".tiff" or ".png" or ".jpg" or ".jpeg";

        if (!isFits && !isStandardImage)
        {
            return BadRequest(new { Message = "Unsupported file type. Upload a FITS, TIFF, PNG, or JPEG image." });
        }

        var spaceObjectIdStr = Request.Form["spaceObjectId"].FirstOrDefault();
        var spaceObjectName = Request.Form["spaceObjectName"].FirstOrDefault();
        var description = Request.Form["description"].FirstOrDefault();

        SpaceObject? spaceObject;
        // A parseable id takes precedence over the name. A non-GUID id falls through to the name
        // branch, and with no name it ends in the 400 below.
        if (!string.IsNullOrEmpty(spaceObjectIdStr) && Guid.TryParse(spaceObjectIdStr, out var spaceObjectId))
        {
            spaceObject = await _db.SpaceObjects.FindAsync(spaceObjectId);
            if (spaceObject is null)
            {
                return BadRequest(new { Message = "Space object not found." });
            }
        }
        else if (!string.IsNullOrEmpty(spaceObjectName))
        {
            // The name match ignores case through ToLower. A new object is saved right away,
            // before the image is processed, so it remains even if processing later fails.
            spaceObject = await _db.SpaceObjects.FirstOrDefaultAsync(o => o.Name.ToLower() == spaceObjectName.ToLower());
            if (spaceObject is null)
            {
                spaceObject = new SpaceObject { Name = spaceObjectName };
                _db.SpaceObjects.Add(spaceObject);
                await _db.SaveChangesAsync();
            }
        }
        else
        {
            return BadRequest(new { Message = "spaceObjectId or spaceObjectName is required." });
        }

        // One GUID names both the stored files and the row. FITS sources are always saved as
        // ".fit", so "x.fts" becomes processed/fits/{id}.fit, while raster files keep their own
        // extension under processed/source.
        var photoId = Guid.NewGuid();
        var sourceRelPath = isFits
            ? Path.Combine("processed", "fits", $"{photoId}.fit")
            : Path.Combine("processed", "source", $"{photoId}{ext}");
        var sourceAbsPath = _pathResolver.ToAbsolute(sourceRelPath);

        // Creates the target folder if needed; FileMode.Create overwrites any file already at that
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(sourceAbsPath)!);
        // The using block closes the stream before rendering starts, so the renderer reads a fully
        // written file.
        await using (var fs = new FileStream(sourceAbsPath, FileMode.Create))
        {
            await file.CopyToAsync(fs);
        }

        FitsImageService.ProcessingResult pngs;
        try
        {
            pngs = isFits
                ? _fitsImageService.GeneratePngs(sourceAbsPath, photoId)
                : _fitsImageService.GenerateFromRasterImage(sourceAbsPath, photoId);
        }
        catch (Exception ex)
        {
            // Removes the just-written source so a failed upload leaves no orphan file; the
            // exception message is passed back to the caller.
            if (System.IO.File.Exists(sourceAbsPath)) System.IO.File.Delete(sourceAbsPath);
            _logger.LogError(ex, "Failed to process uploaded image {FileName}", file.FileName);
            return BadRequest(new { Message = $"Failed to process image: {ex.Message}" });
        }

        // FitsPath holds the stored source path even for raster uploads, so the fits endpoint
        // returns the original TIFF, PNG or JPEG for those.
        var processed = new ProcessedPhoto
        {
            Id = photoId,
            SpaceObjectId = spaceObject.Id,
            FileName = file.FileName,
            FitsPath = sourceRelPath,
            FullResPngPath = pngs.FullResPngRelPath,
            HdPngPath = pngs.HdPngRelPath,
            ThumbnailPath = pngs.ThumbnailRelPath,
            FileSizeBytes = file.Length,
            Width = pngs.Width,
            Height = pngs.Height,
            Description = description
        };

        _db.ProcessedPhotos.Add(processed);
        await _db.SaveChangesAsync();

        _logger.LogInformation("Uploaded processed photo {Id} for {Object} ({W}x{H})", photoId, spaceObject.Name, pngs.Width, pngs.Height);

        // Loads the SpaceObject reference before MapResponse reads its Name.
        await _db.Entry(processed).Reference(p => p.SpaceObject).LoadAsync();
        return CreatedAtAction(nameof(GetById), new { id = photoId }, MapResponse(processed));
    }

    [HttpGet("{id:guid}/hd")]
    public async Task<IActionResult> GetHdPng(Guid id)
    {
        // Looks the row up by primary key, then answers 404 if either the row or its file on disk
        // is missing; the three endpoints below follow the same pattern.
        var photo = await _db.ProcessedPhotos.FindAsync(id);
        if (photo is null)
        {
            return NotFound();
        }

        var absPath = _pathResolver.ToAbsolute(photo.HdPngPath);
        if (absPath is null || !System.IO.File.Exists(absPath))
        {
            return NotFound();
        }

        return PhysicalFile(absPath, "image/png");
    }

    [HttpGet("{id:guid}/full")]
    public async Task<IActionResult> GetFullPng(Guid id)
    {
        var photo = await _db.ProcessedPhotos.FindAsync(id);
        if (photo is null)
        {
            return NotFound();
        }

        var absPath = _pathResolver.ToAbsolute(photo.FullResPngPath);
        if (absPath is null || !System.IO.File.Exists(absPath))
        {
            return NotFound();
        }

        return PhysicalFile(absPath, "image/png");
    }

    [HttpGet("{id:guid}/fits")]
    public async Task<IActionResult> GetFits(Guid id)
    {
        var photo = await _db.ProcessedPhotos.FindAsync(id);
        if (photo is null)
        {
            return NotFound();
        }

        var absPath = _pathResolver.ToAbsolute(photo.FitsPath);
        if (absPath is null || !System.IO.File.Exists(absPath))
        {
            return NotFound();
        }

        // Sent with the uploaded file name as the download name, so the client gets the name it
        // originally uploaded.
        return PhysicalFile(absPath, "application/octet-stream", photo.FileName);
    }

    [HttpGet("{id:guid}/thumbnail")]
    public async Task<IActionResult> GetThumbnail(Guid id)
    {
        var photo = await _db.ProcessedPhotos.FindAsync(id);
        if (photo is null)
        {
            return NotFound();
        }

        var absPath = _pathResolver.ToAbsolute(photo.ThumbnailPath);
        if (absPath is null || !System.IO.File.Exists(absPath))
        {
            return NotFound();
        }

        // The thumbnail is served as JPEG, unlike the two PNG renders.
        return PhysicalFile(absPath, "image/jpeg");
    }

    [HttpGet("stack-info/{stackId:guid}")]
    public async Task<IActionResult> GetStackInfo(Guid stackId)
    {
        var stack = await _db.Stacks.FindAsync(stackId);
        if (stack is null)
            return NotFound();
        // Only stacks whose status is exactly "Completed" are described; any other status gets
        // 400.
        if (stack.ProcessingStatus != "Completed")
            return BadRequest(new { Message = "Stack has not completed processing." });

        // Filters are taken only from downloaded frames that have a filter set.
        var availableFilters = await _db.Photos
            .Where(p => p.StackId == stackId
                && p.DownloadStatus == DownloadStatus.Downloaded
                && p.Filter != null)
            .Select(p => p.Filter!)
            .Distinct()
            .ToListAsync();

        // Resolve derivation inputs from the normalized signal lights, not the stack row.
        var lightEntries = await _db.StackLightEntries
            .Where(e => e.StackId == stackId)
            .Select(e => new { e.LightBucket.ChannelId, e.LightBucket.IsOsc })
            .Distinct()
            .ToListAsync();
        // Maps channel ids to ChannelInfo; the code-keyed copy below keeps only valid entries with
        // a code, and the first one wins when codes repeat.
        var channelInfoById = await _db.LoadChannelInfoMapAsync();

        var channelInfoByCode = channelInfoById.Values
            .Where(c => c is not null && c.IsValid && c.Code is not null)
            .GroupBy(c => c.Code, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // OSC buckets contribute every product of their extraction plan; other buckets contribute
        // their own channel, and an OSC bucket without a channel adds the OSC alias.
        var producibleChannels = new List<ChannelInfo>();
        foreach (var entry in lightEntries)
        {
            // A non-null extraction plan makes the bucket contribute each plan product whose code
            // is known, and `continue` skips the bucket's own channel.
            var plan = SirilProcessingService.ExtractionForBucket(entry.ChannelId);
            if (plan is not null)
            {
                foreach (var (code, _) in plan.Products)
                {
                    if (channelInfoByCode.TryGetValue(code, out var planCh))
                        producibleChannels.Add(planCh);
                }
                continue;
            }

            // Without a plan, the bucket adds its own channel only when that channel exists, is
            // valid and has a code.
            if (entry.ChannelId is Guid id && channelInfoById.TryGetValue(id, out var ch)
                && ch is not null && ch.IsValid && ch.Code is not null)
                producibleChannels.Add(ch);
        }
        // A synthetic OSC channel is added once if any OSC bucket has no channel.
        if (lightEntries.Any(e => e.IsOsc && !e.ChannelId.HasValue))
            producibleChannels.Add(new ChannelInfo(
                ChannelRefs.Osc.Code,
                ChannelRefs.Osc.Name,
                true,
                null));

        // Removes duplicate codes, keeping the first, and sorts by code so the response order is
        // stable.
        producibleChannels = producibleChannels
            .GroupBy(c => c.Code)
            .Select(g => g.First())
            .OrderBy(c => c.Code)
            .ToList();

        var availableSet = new HashSet<string>(
            producibleChannels.Select(c => c.Code),
            StringComparer.Ordinal);

        var availableExpressions = new List<string>();
        // Each palette needs all of its channel codes, compared exactly. For example, {Ha, OIII,
        // R, G, B} yields RGB and HOO but not LRGB (no L) and not SHO (no SII).
        if (availableSet.IsSupersetOf(new[] { "R", "G", "B" }))
            availableExpressions.Add("RGB");
        if (availableSet.IsSupersetOf(new[] { "L", "R", "G", "B" }))
            availableExpressions.Add("LRGB");
        if (availableSet.IsSupersetOf(new[] { "SII", "Ha", "OIII" }))
        {
            // The SII/Ha/OIII set enables two expressions at once.
            availableExpressions.Add("SHO");
            availableExpressions.Add("FORAXX");
        }
        if (availableSet.IsSupersetOf(new[] { "SII", "Ha", "OIII", "L", "R", "G", "B" }))
            availableExpressions.Add("SHO_LRGB");
        if (availableSet.IsSupersetOf(new[] { "Ha", "OIII" }))
            availableExpressions.Add("HOO");
        if (availableSet.IsSupersetOf(new[] { "Ha", "OIII", "L", "R", "G", "B" }))
            availableExpressions.Add("HOO_LRGB");
        // The OSC expressions depend on the SeededChannels checks on each code rather than on
        // fixed code lists.
        if (availableSet.Any(SeededChannels.IsOscCode))
            availableExpressions.Add("OSC");
        if (availableSet.Any(SeededChannels.OscCodeHasHaAndOiii))
            availableExpressions.Add("OSC_HOO");
        availableExpressions = availableExpressions.Distinct().ToList();

        // Normalizes before Distinct, so two aliases of the same filter show up once.
        var distinctFilters = availableFilters
            .Select(FilterAliases.Normalize)
            .Distinct()
            .ToList();

        return Ok(new StackFilterInfo(
            stackId,
            stack.Name,
            distinctFilters,
            availableExpressions,
            producibleChannels));
    }

    [HttpGet("spcc-options")]
    public async Task<IActionResult> GetSpccOptions(CancellationToken ct)
    {
        // Passes the request's cancellation token through to the catalog lookup.
        var spcc = await _spccCatalog.GetOptionsAsync(ct);
        return Ok(spcc);
    }

    /// <summary>
    /// Validates every option before starting work and returns the processing id at once; the run
    /// itself is tracked through the runs endpoints.
    /// </summary>
    [HttpPost("from-stack")]
    public async Task<IActionResult> ProcessFromStack(
        [FromBody] ProcessPhotoFromStackRequest request,
        CancellationToken ct = default)
    {
        // Reject an invalid crop before any work starts.
        var crop = request.Options?.Crop;
        // PhotoCrop.RequestProblem returns an error text for a bad crop, or null when the crop is
        // acceptable.
        if (crop is not null)
        {
            var error = PhotoCrop.RequestProblem(crop);
            if (error is not null)
                return BadRequest(new { error = "InvalidCrop", message = error });
        }

        // Optional GraXpert step: reject upfront when it is enabled but not ready.
        var graxpert = request.Options?.GraxpertBackgroundExtraction;
        // `_graxpert?.IsReady != true` holds both when the extractor is unregistered (null) and
        // when it reports not ready, so either case returns 409.
        if (graxpert is not null && _graxpert?.IsReady != true)
            return Conflict(new
            {
                error = "OptionalToolRequired",
                tool = "graxpert",
                message = "Download and install GraXpert before processing this photo with background extraction."
            });

        // RC-Astro tools need the CLI. Reject upfront when a selected step would require it
        // and the tool is not usable.
        if (RcAstroLinearTools.For(request.Options).Count > 0)
        {
            // The CLI status is only queried when a selected step needs RC-Astro; a null status is
            // passed when no CLI is registered.
            var rcProblem = RcAstroLinearTools.Problem(request.Options,
                _rcAstro is null ? null : await _rcAstro.GetStatusAsync(forceVerify: false, ct));
            if (rcProblem is not null)
                return Conflict(new
                {
                    error = "RcAstroRequired",
                    tool = rcProblem.Value.Tool,
                    message = rcProblem.Value.Message
                });
        }

        // The returned processingId is the key for runs/{processingId} and its log.
        var processingId = _photoProcessingService.StartProcessing(request.StackId, request);
        return Ok(new { processingId });
    }

    [HttpGet("runs/active")]
    public async Task<IActionResult> GetActiveRun()
    {
        // Picks the most recently started run whose status is "Running"; the endpoint returns 204
        // rather than 404 when none exists.
        var run = await _db.ProcessedPhotoRuns
            .Where(r => r.Status == "Running")
            .OrderByDescending(r => r.StartedAt)
            .Select(r => new
            {
                r.Id,
                r.StackId,
                r.Palette,
                r.StartedAt
            })
            .FirstOrDefaultAsync();

        return run is null
            ? NoContent()
            : Ok(new
            {
                processingId = run.Id,
                stackId = run.StackId,
                palette = run.Palette,
                startedAt = run.StartedAt
            });
    }

    [HttpGet("runs/{processingId:guid}")]
    public async Task<IActionResult> GetRun(Guid processingId)
    {
        // Projects only the status columns, so the processing log is not loaded here.
        var run = await _db.ProcessedPhotoRuns
            .Where(r => r.Id == processingId)
            .Select(r => new
            {
                r.Id,
                r.StackId,
                r.Palette,
                r.Status,
                r.StartedAt,
                r.CompletedAt,
                r.Error,
                r.ProcessedPhotoId
            })
            .FirstOrDefaultAsync();

        return run is null
            ? NotFound()
            : Ok(new
            {
                processingId = run.Id,
                stackId = run.StackId,
                palette = run.Palette,
                status = run.Status,
                startedAt = run.StartedAt,
                completedAt = run.CompletedAt,
                error = run.Error,
                processedPhotoId = run.ProcessedPhotoId
            });
    }

    [HttpGet("runs/{processingId:guid}/log")]
    public async Task<IActionResult> GetProcessingLog(Guid processingId)
    {
        // Selects just the log column to check whether the log is stored in the database.
        var run = await _db.ProcessedPhotoRuns
            .Where(r => r.Id == processingId)
            .Select(r => new { r.ProcessingLog })
            .FirstOrDefaultAsync();

        if (run is null)
            return NotFound();

        // A stored log takes precedence. Otherwise the log file under the base path is returned,
        // and an empty text body is returned when neither exists.
        if (!string.IsNullOrEmpty(run.ProcessingLog))
            return Content(run.ProcessingLog, "text/plain");

        var logPath = PhotoProcessingService.ProcessingLogFilePath(_pathResolver.BasePath, processingId);
        if (!System.IO.File.Exists(logPath))
            return Content(string.Empty, "text/plain");

        return PhysicalFile(logPath, "text/plain");
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var photo = await _db.ProcessedPhotos.FindAsync(id);
        if (photo is null)
        {
            return NotFound();
        }

        // Deletes each stored file that resolves and exists, skipping missing ones, before the row
        // is removed.
        foreach (var rel in new[] { photo.FitsPath, photo.FullResPngPath, photo.HdPngPath, photo.ThumbnailPath })
        {
            var abs = _pathResolver.ToAbsolute(rel);
            if (abs is not null && System.IO.File.Exists(abs))
            {
                System.IO.File.Delete(abs);
            }
        }

        _db.ProcessedPhotos.Remove(photo);
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpGet("{id:guid}/share")]
    public async Task<IActionResult> GetShare(Guid id)
    {
        // Shares are looked up by photo id; CreateShare's duplicate check keeps it to at most one
        // share per photo.
        var share = await _db.ProcessedPhotoShares.FirstOrDefaultAsync(s => s.ProcessedPhotoId == id);
        if (share is null)
        {
            return NotFound();
        }

        return Ok(MapShareResponse(share));
    }

    [HttpPost("{id:guid}/share")]
    public async Task<IActionResult> CreateShare(Guid id, [FromBody] CreateProcessedShareRequest request)
    {
        var photo = await _db.ProcessedPhotos.FindAsync(id);
        if (photo is null)
        {
            return NotFound();
        }

        // A second share for the same photo gets 409; to change a share, callers use PUT.
        var existing = await _db.ProcessedPhotoShares.AnyAsync(s => s.ProcessedPhotoId == id);
        if (existing)
        {
            return Conflict(new { Message = "A share already exists for this photo." });
        }

        // Both tokens are 32-character hex GUIDs. A null DurationDays means no expiry, and 7 gives
        // now plus 7 days. An empty password leaves the share unprotected; otherwise only the
        // BCrypt hash is stored.
        var share = new ProcessedPhotoShare
        {
            ProcessedPhotoId = id,
            Token = Guid.NewGuid().ToString("N"),
            UnlockToken = Guid.NewGuid().ToString("N"),
            ExpiresAt = request.DurationDays.HasValue ? DateTimeOffset.UtcNow.AddDays(request.DurationDays.Value) : null,
            PasswordHash = string.IsNullOrEmpty(request.Password) ? null : BCrypt.Net.BCrypt.HashPassword(request.Password),
            AllowFits = request.AllowFits,
            AllowHdPng = request.AllowHdPng,
            AllowFullPng = request.AllowFullPng
        };

        _db.ProcessedPhotoShares.Add(share);
        await _db.SaveChangesAsync();

        _logger.LogInformation("Created processed photo share {ShareId} for {PhotoId}", share.Id, id);
        // The Location header points at GetShare using the photo id, since shares are addressed by
        // photo.
        return CreatedAtAction(nameof(GetShare), new { id }, MapShareResponse(share));
    }

    [HttpPut("{id:guid}/share")]
    public async Task<IActionResult> UpdateShare(Guid id, [FromBody] UpdateProcessedShareRequest request)
    {
        var share = await _db.ProcessedPhotoShares.FirstOrDefaultAsync(s => s.ProcessedPhotoId == id);
        if (share is null)
        {
            return NotFound();
        }

        // UpdateDuration separates "leave expiry alone" from "set it". When set, a null
        // DurationDays removes the expiry, and a value counts from now, not from creation.
        if (request.UpdateDuration)
        {
            share.ExpiresAt = request.DurationDays.HasValue
                ? DateTimeOffset.UtcNow.AddDays(request.DurationDays.Value)
                : null;
        }

        // ClearPassword takes precedence over a supplied password. A new UnlockToken is generated
        // whenever the password is cleared or replaced, and an empty password with no clear flag
        // changes nothing.
        if (request.ClearPassword)
        {
            share.PasswordHash = null;
            share.UnlockToken = Guid.NewGuid().ToString("N");
        }
        else if (!string.IsNullOrEmpty(request.Password))
        {
            share.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password);
            share.UnlockToken = Guid.NewGuid().ToString("N");
        }

        // Each permission changes only when its value is supplied; null leaves the current
        // setting.
        if (request.AllowFits.HasValue) share.AllowFits = request.AllowFits.Value;
        if (request.AllowHdPng.HasValue) share.AllowHdPng = request.AllowHdPng.Value;
        if (request.AllowFullPng.HasValue) share.AllowFullPng = request.AllowFullPng.Value;

        await _db.SaveChangesAsync();
        return Ok(MapShareResponse(share));
    }

    [HttpDelete("{id:guid}/share")]
    public async Task<IActionResult> RevokeShare(Guid id)
    {
        var share = await _db.ProcessedPhotoShares.FirstOrDefaultAsync(s => s.ProcessedPhotoId == id);
        if (share is null)
        {
            return NotFound();
        }

        _db.ProcessedPhotoShares.Remove(share);
        await _db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Requires SpaceObject to be loaded, which is why every caller uses Include or an explicit
    /// reference load first.
    /// </summary>
    private static ProcessedPhotoResponse MapResponse(ProcessedPhoto p) =>
        new(p.Id, p.SpaceObjectId, p.SpaceObject.Name, p.FileName,
            p.FileSizeBytes, p.Width, p.Height, p.UploadedAt, p.Description, p.IsFeatured);

    public record SetFeaturedRequest(bool Featured);

    [HttpPut("{id:guid}/featured")]
    public async Task<IActionResult> SetFeatured(Guid id, [FromBody] SetFeaturedRequest request)
    {
        var photo = await _db.ProcessedPhotos
            .Include(p => p.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo is null)
            return NotFound();

        // Turning a photo on clears the flag on the same object's other featured photos, so at
        // most one stays featured. Turning it off touches only this photo, and both changes are
        // saved together.
        if (request.Featured)
        {
            var others = await _db.ProcessedPhotos
                .Where(p => p.SpaceObjectId == photo.SpaceObjectId && p.IsFeatured && p.Id != id)
                .ToListAsync();
            foreach (var other in others)
                other.IsFeatured = false;
        }

        photo.IsFeatured = request.Featured;
        await _db.SaveChangesAsync();

        return Ok(MapResponse(photo));
    }

    /// <summary>
    /// The share URL is built from the current request's scheme and host; HasPassword is true
    /// whenever a hash is stored.
    /// </summary>
    private ProcessedPhotoShareResponse MapShareResponse(ProcessedPhotoShare share)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        return new ProcessedPhotoShareResponse(
            share.Id,
            share.Token,
            $"{baseUrl}/share/{share.Token}",
            share.PasswordHash != null,
            share.CreatedAt,
            share.ExpiresAt,
            share.AllowFits,
            share.AllowHdPng,
            share.AllowFullPng);
    }
}
