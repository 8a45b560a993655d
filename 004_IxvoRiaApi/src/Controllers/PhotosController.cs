/*
 * Serves HTTP endpoints for photo buckets and their photos: listing, queueing downloads,
 * re-downloading, streaming a bucket as a ZIP, serving single files, thumbnails and cached PNG
 * previews, and setting bucket defaults and targets. Photo records hold relative paths, and
 * `_pathResolver` turns them into absolute paths before any disk access. The download endpoints
 * follow one order: change statuses and save, optionally run project frame assessment, then hand
 * photo IDs to the download service. Each endpoint that changes state first checks
 * `CollaborationLockGuard` and returns its locked result if the bucket is locked.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api")]
public partial class PhotosController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IFileDownloadService _downloadService;
    private readonly IStoragePathResolver _pathResolver;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly IChannelCatalog _channelCatalog;
    private readonly SessionLockManager _sessionLocks;
    private readonly ILogger<PhotosController> _logger;
    /// <summary>
    /// These four collaborators are optional and stay null when the constructor gets no instance,
    /// so code must null-check them before use, as the download endpoints do for
    /// `_projectAssessments`.
    /// </summary>
    private readonly PhotoApprovalService? _photoApprovals;
    private readonly ProjectFrameAssessmentCoordinator? _projectAssessments;
    private readonly ProjectCaptureAttributionCoordinator? _projectAttribution;
    private readonly IProjectProgressInvalidator? _projectProgress;

    /// <summary>
    /// The trailing parameters default to null, so the controller can still be built when those
    /// services are not registered.
    /// </summary>
    public PhotosController(IxvoRiaDbContext db, IFileDownloadService downloadService, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hubContext, SmbWatcherService smbWatcher, IChannelCatalog channelCatalog, SessionLockManager sessionLocks, ILogger<PhotosController> logger, PhotoApprovalService? photoApprovals = null, ProjectFrameAssessmentCoordinator? projectAssessments = null, ProjectCaptureAttributionCoordinator? projectAttribution = null, IProjectProgressInvalidator? projectProgress = null)
    {
        _db = db;
        _downloadService = downloadService;
        _pathResolver = pathResolver;
        _hubContext = hubContext;
        _channelCatalog = channelCatalog;
        _sessionLocks = sessionLocks;
        _logger = logger;
        _photoApprovals = photoApprovals;
        _projectAssessments = projectAssessments;
        _projectAttribution = projectAttribution;
        _projectProgress = projectProgress;
    }

    [HttpGet("photo-buckets/{bucketId:guid}/photos")]
    public async Task<IActionResult> GetPhotos(Guid bucketId)
    {
        // The bucket is looked up first so a missing bucket gives 404, while an existing bucket
        // with no photos gives 200 with an empty list.
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket == null) return NotFound();

        // `Metadata` is included because `MapPhotoResponse` maps it; ordering by `FileName` keeps
        // the listing stable between calls.
        var photos = await _db.Photos
            .Include(p => p.Metadata)
            .Where(p => p.PhotoBucketId == bucketId)
            .OrderBy(p => p.FileName)
            .ToListAsync();

        return Ok(photos.Select(MapPhotoResponse));
    }

    [HttpPost("photo-buckets/{bucketId:guid}/queue-download")]
    public async Task<IActionResult> QueueBucketDownload(Guid bucketId)
    {
        // Photos are loaded with the bucket because the status filter below runs in memory on this
        // collection.
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Photos)
            .FirstOrDefaultAsync(b => b.Id == bucketId);

        if (bucket == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        // Only Pending and Failed photos are picked, so calling this again does not re-enqueue
        // photos that are already Queued or Downloaded. For example, a bucket with 3 Pending, 1
        // Failed and 5 Downloaded photos gives `queued = 4`.
        var photos = bucket.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Pending || p.DownloadStatus == DownloadStatus.Failed)
            .ToList();

        foreach (var photo in photos)
        {
            photo.DownloadStatus = DownloadStatus.Queued;
            // The error message from an earlier failed attempt is cleared so a Queued photo does
            // not show a stale error.
            photo.ErrorMessage = null;
        }

        // The Queued statuses are saved before any ID reaches the download service or the
        // assessment step.
        await _db.SaveChangesAsync();

        // The `finally` block enqueues the photos even if assessment throws or the request is
        // aborted; any exception is still rethrown after enqueueing.
        try
        {
            if (_projectAssessments is not null)
            {
                await _projectAssessments.EvaluatePhotosAsync(
                    photos.Select(x => x.Id),
                    HttpContext.RequestAborted);
            }
        }
        finally
        {
            foreach (var photo in photos)
                _downloadService.Enqueue(photo.Id);
        }

        // This is the number of photos moved to Queued, and it is 0 when nothing was Pending or
        // Failed.
        return Ok(new { queued = photos.Count });
    }

    [HttpPost("photos/{id:guid}/redownload")]
    public async Task<IActionResult> RedownloadPhoto(Guid id)
    {
        // `PhotoBucket` is included because the lock check below needs the parent bucket.
        var photo = await _db.Photos
            .Include(p => p.PhotoBucket)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null) return NotFound();
        if (CollaborationLockGuard.IsLocked(photo.PhotoBucket)) return CollaborationLockGuard.LockedResult();

        // Delete local file
        var absPath = _pathResolver.ToAbsolute(photo.LocalPath);
        // `LocalPath` may be null for a photo that never downloaded, so an empty resolved path
        // skips deletion rather than failing.
        if (!string.IsNullOrEmpty(absPath) && System.IO.File.Exists(absPath))
            System.IO.File.Delete(absPath);

        // Reset to allow re-download.
        photo.DownloadStatus = DownloadStatus.Queued;
        photo.LocalPath = null;
        photo.DownloadedAt = null;
        photo.ErrorMessage = null;

        // Reset derived fields
        photo.ThumbnailPath = null;
        photo.ThumbnailStatus = ThumbnailStatus.None;
        photo.MetadataStatus = MetadataStatus.None;

        var metadata = await _db.PhotoMetadata.FirstOrDefaultAsync(m => m.PhotoId == id);
        // The metadata row is removed in the same `SaveChangesAsync` as the photo reset, so both
        // changes commit together.
        if (metadata != null) _db.PhotoMetadata.Remove(metadata);

        await _db.SaveChangesAsync();

        // Same pattern as the bucket queue: the photo is enqueued even if assessment fails.
        try
        {
            if (_projectAssessments is not null)
            {
                await _projectAssessments.EvaluatePhotosAsync(
                    new[] { id },
                    HttpContext.RequestAborted);
            }
        }
        finally
        {
            _downloadService.Enqueue(id);
        }
        return Ok(new { success = true });
    }

    /// <summary>
    /// This returns `Task` rather than an action result because it writes the archive straight into
    /// `Response.Body`; status codes are therefore set by hand.
    /// </summary>
    [HttpGet("photo-buckets/{bucketId:guid}/download-zip")]
    public async Task DownloadZip(Guid bucketId, CancellationToken ct)
    {
        var bucket = await _db.PhotoBuckets
            .Include(b => b.Photos)
            .FirstOrDefaultAsync(b => b.Id == bucketId, ct);

        if (bucket == null)
        {
            Response.StatusCode = 404;
            return;
        }

        // Only photos marked Downloaded whose file still exists on disk are zipped; photos whose
        // file is missing are skipped silently instead of failing the archive.
        var downloaded = bucket.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded
                        && !string.IsNullOrEmpty(p.LocalPath)
                        && System.IO.File.Exists(_pathResolver.ToAbsolute(p.LocalPath)))
            .OrderBy(p => p.FileName)
            .ToList();

        // 400 is returned when the bucket exists but has nothing to zip.
        if (downloaded.Count == 0)
        {
            Response.StatusCode = 400;
            return;
        }

        var typeLabel = bucket.PhotoType.ToString();
        // For a Light bucket with filter "None", 300 s exposure and 12 usable files, the name
        // becomes `Light_NoFilter_300s_12frames.zip`; the filter check ignores case.
        var filterLabel = string.Equals(bucket.Filter, "None", StringComparison.OrdinalIgnoreCase)
            ? "NoFilter"
            : bucket.Filter;
        var zipName = $"{typeLabel}_{filterLabel}_{bucket.ExposureSeconds}s_{downloaded.Count}frames.zip";

        // `ZipArchive` in Create mode writes synchronously to the non-seekable response stream,
        // which Kestrel rejects unless synchronous IO is allowed for this request.
        HttpContext.Features.Get<IHttpBodyControlFeature>()!.AllowSynchronousIO = true;
        Response.ContentType = "application/zip";
        Response.Headers.ContentDisposition = $"attachment; filename=\"{zipName}\"";

        // `leaveOpen: true` keeps the response body open for the framework; disposing the archive
        // at method exit writes the ZIP central directory.
        await using var archive = new ZipArchive(Response.Body, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var photo in downloaded)
        {
            // On cancellation, entries stop being added, but the archive is still disposed when
            // the method exits.
            if (ct.IsCancellationRequested) break;
            // Entries are stored without compression, and each file's own name is used as the
            // entry name.
            var entry = archive.CreateEntry(photo.FileName, CompressionLevel.NoCompression);
            await using var entryStream = entry.Open();
            // The source is opened for async reads with a 64 KiB buffer and shared read access, so
            // other readers of the same file are not blocked.
            await using var fileStream = new FileStream(_pathResolver.ToAbsolute(photo.LocalPath!), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
            await fileStream.CopyToAsync(entryStream, ct);
        }
    }

    [HttpGet("photos/{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var photo = await _db.Photos
            .Include(p => p.Metadata)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null) return NotFound();
        return Ok(MapPhotoResponse(photo));
    }

    [HttpGet("photos/{id:guid}/download")]
    public async Task<IActionResult> DownloadFile(Guid id)
    {
        var photo = await _db.Photos.FindAsync(id);
        if (photo == null) return NotFound();

        // A file is only served once the photo is Downloaded and has a path; otherwise the client
        // gets 400 rather than 404.
        if (photo.DownloadStatus != DownloadStatus.Downloaded || string.IsNullOrEmpty(photo.LocalPath))
            return BadRequest(new { error = "Photo has not been downloaded yet" });

        var absPath = _pathResolver.ToAbsolute(photo.LocalPath);
        if (!System.IO.File.Exists(absPath))
            return NotFound(new { error = "Local file not found" });

        // The stream is handed to the file result, which disposes it after the response is
        // written.
        var stream = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "application/octet-stream", photo.FileName);
    }

    [HttpGet("photos/{id:guid}/thumbnail")]
    public async Task<IActionResult> GetThumbnail(Guid id)
    {
        var photo = await _db.Photos.FindAsync(id);
        if (photo == null) return NotFound();

        // 202 tells the client the thumbnail is still being made and it can ask again.
        if (photo.ThumbnailStatus == ThumbnailStatus.Generating)
            return StatusCode(StatusCodes.Status202Accepted, new { status = "generating" });

        var absThumb = _pathResolver.ToAbsolute(photo.ThumbnailPath);
        // Any status other than Generated, or a recorded path whose file is gone, is reported as
        // 404.
        if (photo.ThumbnailStatus != ThumbnailStatus.Generated
            || string.IsNullOrEmpty(absThumb)
            || !System.IO.File.Exists(absThumb))
        {
            return NotFound();
        }

        var stream = new FileStream(absThumb, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "image/jpeg");
    }

    /// <summary>
    /// Both constants are part of the cache file name, so changing either one makes older cached
    /// previews unused, because lookups use the new name.
    /// </summary>
    private const int PreviewMaxWidth = 2560;
    private const int PreviewFormatVersion = 7;

    [HttpGet("photos/{id:guid}/preview")]
    public async Task<IActionResult> GetPreview(Guid id)
    {
        var photo = await _db.Photos.FindAsync(id);
        if (photo == null) return NotFound();

        if (photo.DownloadStatus != DownloadStatus.Downloaded || string.IsNullOrEmpty(photo.LocalPath))
            return NotFound();

        var absPath = _pathResolver.ToAbsolute(photo.LocalPath);
        if (string.IsNullOrEmpty(absPath) || !System.IO.File.Exists(absPath))
            return NotFound();

        // Cache sits at the backend storage root (.photo-previews).
        var cacheDir = Path.Combine(_pathResolver.BasePath, ".photo-previews");
        Directory.CreateDirectory(cacheDir);

        // For width 2560 and version 7 the file is `{id}_w2560_v7.png` in the cache folder.
        var previewPath = Path.Combine(cacheDir, $"{id}_w{PreviewMaxWidth}_v{PreviewFormatVersion}.png");

        // Invalidate cache if source is newer than cached preview
        var sourceInfo = new FileInfo(absPath);
        var previewInfo = new FileInfo(previewPath);
        // The preview is rebuilt when no cached file exists or when the source was written after
        // the cached preview, e.g. after a re-download replaced the FITS file.
        if (!previewInfo.Exists || previewInfo.LastWriteTimeUtc < sourceInfo.LastWriteTimeUtc)
        {
            try
            {
                // If reading or rendering fails, the exception is logged and the client gets 404
                // instead of a 500.
                var fits = FitsReader.Read(absPath);
                ThumbnailGenerator.GeneratePreviewPng(fits, previewPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to generate preview for photo {Id}", id);
                return NotFound();
            }
        }

        var stream = new FileStream(previewPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "image/png");
    }

    [HttpGet("photos/{id:guid}/fits")]
    public async Task<IActionResult> GetFitsFile(Guid id)
    {
        var photo = await _db.Photos.FindAsync(id);
        if (photo == null) return NotFound();

        if (photo.DownloadStatus != DownloadStatus.Downloaded || string.IsNullOrEmpty(photo.LocalPath))
            return BadRequest(new { error = "Photo has not been downloaded yet" });

        var absPath = _pathResolver.ToAbsolute(photo.LocalPath);
        if (!System.IO.File.Exists(absPath))
            return NotFound(new { error = "Local file not found" });

        var stream = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Range processing lets clients fetch parts of a large FITS file or resume a download.
        return File(stream, "application/fits", photo.FileName, enableRangeProcessing: true);
    }

    [HttpPut("photo-buckets/{bucketId:guid}/default-dark")]
    public async Task<IActionResult> SetDefaultDark(Guid bucketId, [FromBody] SetDefaultDarkBucketRequest request)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket is null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        // Default calibration buckets can only be set on Light buckets.
        if (bucket.PhotoType != PhotoType.Light)
            return BadRequest(new { error = "Can only set default dark on Light buckets" });

        // A null `DarkBucketId` skips validation and clears the default; a given ID must exist and
        // be a Dark bucket, otherwise 400.
        if (request.DarkBucketId.HasValue)
        {
            var darkBucket = await _db.PhotoBuckets.FindAsync(request.DarkBucketId.Value);
            if (darkBucket is null) return BadRequest(new { error = "Dark bucket not found" });
            if (darkBucket.PhotoType != PhotoType.Dark)
                return BadRequest(new { error = "Specified bucket is not of type Dark" });
        }

        bucket.DefaultDarkBucketId = request.DarkBucketId;
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("photo-buckets/{bucketId:guid}/default-flat")]
    public async Task<IActionResult> SetDefaultFlat(Guid bucketId, [FromBody] SetDefaultFlatBucketRequest request)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket is null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        if (bucket.PhotoType != PhotoType.Light)
            return BadRequest(new { error = "Can only set default flat on Light buckets" });

        // Same rule as the dark default: null clears the setting, and a given ID must point to an
        // existing Flat bucket.
        if (request.FlatBucketId.HasValue)
        {
            var flatBucket = await _db.PhotoBuckets.FindAsync(request.FlatBucketId.Value);
            if (flatBucket is null) return BadRequest(new { error = "Flat bucket not found" });
            if (flatBucket.PhotoType != PhotoType.Flat)
                return BadRequest(new { error = "Specified bucket is not of type Flat" });
        }

        bucket.DefaultFlatBucketId = request.FlatBucketId;
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpPatch("photo-buckets/{bucketId:guid}/target")]
    public async Task<IActionResult> SetBucketTarget(Guid bucketId, [FromBody] SetBucketTargetRequest request)
    {
        var bucket = await _db.PhotoBuckets.FindAsync(bucketId);
        if (bucket is null) return NotFound();
        if (CollaborationLockGuard.IsLocked(bucket)) return CollaborationLockGuard.LockedResult();

        // A null target clears it and zero is accepted; only negative values are rejected.
        if (request.TargetPhotos.HasValue && request.TargetPhotos.Value < 0)
            return BadRequest(new { error = "Target must be non-negative" });

        bucket.TargetPhotos = request.TargetPhotos;
        await _db.SaveChangesAsync();
        return NoContent();
    }

}
