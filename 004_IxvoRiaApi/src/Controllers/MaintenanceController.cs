using Microsoft.AspNetCore.Mvc;

using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;

using Microsoft.EntityFrameworkCore;

using System.Diagnostics;
namespace IxvoRia.Api.Controllers;


    [ApiController]
    [Route("api/maintenance")]
    public class MaintenanceController : ControllerBase
    {
        public record CheckFileIntegrityResponse(int Checked, int Requeued, int DurationMs);

        private readonly IxvoRiaDbContext _db;

        private readonly IStoragePathResolver _pathResolver;

        private readonly DuplicateCleanupTaskHandler _duplicateCleanup;

        private readonly ITaskQueue _taskQueue;

        private readonly ILogger<MaintenanceController> _logger;

        private readonly ProjectFrameAssessmentCoordinator? _projectAssessments;

        // The project assessment coordinator is optional; without it the
        // controller still constructs and simply skips re-evaluation.
        public MaintenanceController(IxvoRiaDbContext db, IStoragePathResolver pathResolver, DuplicateCleanupTaskHandler duplicateCleanup, ITaskQueue taskQueue, ILogger<MaintenanceController> logger, ProjectFrameAssessmentCoordinator? projectAssessments = null)
        {
            _db = db;
            _pathResolver = pathResolver;
            _duplicateCleanup = duplicateCleanup;
            _taskQueue = taskQueue;
            _logger = logger;
            _projectAssessments = projectAssessments;
        }

        // Preview of the duplicate cleanup as a dry run — nothing is removed.
        [HttpGet("duplicates")]
        public async Task<ActionResult<DuplicateCleanupReport>> PreviewDuplicates(CancellationToken ct)
        {
            // Reusing the cleanup handler with dryRun keeps the preview and the real cleanup on
            // the same selection rules.
            DuplicateCleanupReport report = await _duplicateCleanup.RunAsync(dryRun: true, context: null, ct: ct);
            return Ok(report);
        }

        [HttpPost("duplicates/cleanup")]
        public async Task<IActionResult> CleanupDuplicates(CancellationToken ct)
        {
            // Run as a queued task instead of inside the HTTP request.
            Guid taskId = await _taskQueue.EnqueueAsync("DuplicateCleanup", "Removing duplicate frames", new DuplicateCleanupJob(false), "duplicate-cleanup", null, ct);
            // Only the task id is returned; progress and results come from the task queue, not
            // from this response.
            return Accepted(new { taskId });
        }

        // Drop the on-disk files behind missing or empty downloads and flip
        // every affected Photo back to Queued so the retry machinery picks
        // them up again. The Photo rows themselves stay in the DB.
        [HttpPost("check-file-integrity")]
        public async Task<IActionResult> CheckFileIntegrity()
        {
            Stopwatch sw = Stopwatch.StartNew();

            List<Photo> allDownloaded = await _db.Photos
                .Where(p => p.DownloadStatus == DownloadStatus.Downloaded && p.LocalPath != null)
                .ToListAsync();

            // A photo counts as corrupt when its path can't be resolved, the file is missing, or
            // the file is zero bytes long.
            List<Photo> corrupt = allDownloaded.Where(delegate (Photo p)
            {
                string? text = _pathResolver.ToAbsolute(p.LocalPath);
                return text == null || !System.IO.File.Exists(text) || new FileInfo(text).Length == 0;
            }).ToList();

            foreach (Photo p in corrupt)
            {
                // The path is resolved again and existence rechecked, so a file already gone is
                // not deleted twice and a null path is skipped.
                string? path = _pathResolver.ToAbsolute(p.LocalPath);
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                p.DownloadStatus = DownloadStatus.Queued;
                p.LocalPath = null;
                p.DownloadedAt = null;
                p.ThumbnailPath = null;
                // Reset downstream statuses too so the next pass re-runs
                // on the freshly-downloaded payload.
                p.ThumbnailStatus = ThumbnailStatus.None;
                p.MetadataStatus = MetadataStatus.None;
            }

            if (corrupt.Count > 0)
            {
                List<Guid> corruptIds = corrupt.Select(p => p.Id).ToList();
                // Metadata rows are bulk-deleted straight in the database before SaveChangesAsync,
                // so they are removed even though the Photo changes are saved afterwards.
                await _db.PhotoMetadata.Where(m => corruptIds.Contains(m.PhotoId)).ExecuteDeleteAsync();
                await _db.SaveChangesAsync();

                // Re-evaluate the project assessments of the re-queued photos.
                if (_projectAssessments != null) await _projectAssessments.EvaluatePhotosAsync(corruptIds, HttpContext.RequestAborted);
            }

            sw.Stop();
            _logger.LogInformation(
                "File-integrity check: {Checked} photo(s) scanned, {Requeued} re-queued in {Ms} ms",
                allDownloaded.Count, corrupt.Count, sw.ElapsedMilliseconds);

            // With nothing corrupt, no database write happens and Requeued is 0.
            return Ok(new CheckFileIntegrityResponse(allDownloaded.Count, corrupt.Count, (int)sw.ElapsedMilliseconds));
        }
    }
