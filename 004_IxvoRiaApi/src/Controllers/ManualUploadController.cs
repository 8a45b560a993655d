/*
 * Manages manual upload batches for a telescope. Init validates the declared files and resolves
 * the target space object by id or by name, creating and broadcasting a new one when a name has no
 * match. It then checks free disk space, stores an Uploading batch with one Pending file row per
 * declared file, and returns their ids with the tus endpoint path. Status reads a batch back with
 * its files, and Delete hands an existing batch to the tus upload service to abort.
 * AvailableBytesFor supplies the disk-space figure that Init checks against.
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


    [ApiController]
    [Route("api/sessions/manual-upload")]
    public class ManualUploadController : ControllerBase
    {
        private readonly IxvoRiaDbContext _db;

        private readonly IStoragePathResolver _pathResolver;

        private readonly IHubContext<IxvoRiaHub> _hubContext;

        private readonly TusUploadService _tus;

        private readonly ILogger<ManualUploadController> _logger;

        public ManualUploadController(IxvoRiaDbContext db, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hubContext, TusUploadService tus, ILogger<ManualUploadController> logger)
        {
            _db = db;
            _pathResolver = pathResolver;
            _hubContext = hubContext;
            _tus = tus;
            _logger = logger;
        }

        [HttpPost("init")]
        public async Task<IActionResult> Init([FromBody] InitUploadRequest request, CancellationToken ct)
        {
            // The telescope is looked up by primary key; an unknown telescope ends the request
            // before any file or object handling.
            Telescope? telescope = await _db.Telescopes.FindAsync(new object[1] { request.TelescopeId }, ct);
            if (telescope == null)
            {
                return BadRequest(new { error = "Telescope not found" });
            }

            // Validate up-front: only plain file names with a positive size are
            // accepted; dot-prefixed names are rejected as internal markers.
            List<(string Name, long Size)> declared = (request.Files ?? new List<InitUploadFileRequest>())
                .Select((InitUploadFileRequest f) => (Name: Path.GetFileName(f.Name ?? ""), f.Size))
                .Where(((string Name, long Size) f) => !string.IsNullOrEmpty(f.Name) && !f.Name.StartsWith('.') && f.Size > 0L)
                .ToList();
            // Path.GetFileName drops any directory part, so "lights/m31_001.fits" is kept as
            // "m31_001.fits". Null names become empty and are filtered out, and a missing Files
            // list counts as empty.
            if (declared.Count == 0)
            {
                return BadRequest(new { error = "No valid files to upload" });
            }

            SpaceObject? explicitObject = null;
            // An explicit id takes precedence: when it is set, any name in the request is ignored.
            // With neither an id nor a name, the batch gets no space object.
            if (request.SpaceObjectId.HasValue)
            {
                explicitObject = await _db.SpaceObjects.FindAsync(new object[1] { request.SpaceObjectId.Value }, ct);
                if (explicitObject == null)
                {
                    return BadRequest(new { error = "Space object not found" });
                }
            }
            else if (!string.IsNullOrWhiteSpace(request.SpaceObjectName))
            {
                string name = request.SpaceObjectName.Trim();
                // Both sides are lower-cased, so "m31" matches an existing "M31" instead of
                // creating a duplicate.
                explicitObject = await _db.SpaceObjects.FirstOrDefaultAsync((SpaceObject o) => o.Name.ToLower() == name.ToLower(), ct);
                if (explicitObject == null)
                {
                    explicitObject = new SpaceObject
                    {
                        Name = name
                    };
                    _db.SpaceObjects.Add(explicitObject);
                    // The new object is saved at once so it has its stored Id before the
                    // SpaceObjectCreated event is sent to the "all" group and before the batch
                    // references it.
                    await _db.SaveChangesAsync(ct);
                    await _hubContext.Clients.Group("all").SendAsync("SpaceObjectCreated", new SpaceObjectCreatedEvent(explicitObject.Id, explicitObject.Name, null, null, explicitObject.CreatedAt, 0, 0), ct);
                }
            }

            long totalBytes = declared.Sum(((string Name, long Size) f) => f.Size);

            // Disk-space check. Best-effort: when the target drive can't be
            // determined, fail soft and let the upload proceed.
            long? freeBytes = AvailableBytesFor(_pathResolver.BasePath);
            // The headroom comes from integer division: 2,000,000,000 declared bytes need at least
            // 2,100,000,000 free. When no drive is found, the check is skipped.
            if (freeBytes.HasValue && freeBytes.Value < totalBytes + totalBytes / 20)
            {
                // +5% headroom.
                _logger.LogWarning("Manual upload init rejected: need ~{Need} bytes but only {Free} free on {Path}", totalBytes, freeBytes.Value, _pathResolver.BasePath);
                // 507 is the HTTP Insufficient Storage status.
                return StatusCode(507, new { error = "Not enough free disk space for this upload." });
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The batch starts in Uploading with LastActivityAt equal to CreatedAt, and it expires
            // 48 hours later.
            UploadBatch batch = new UploadBatch
            {
                TelescopeId = request.TelescopeId,
                SpaceObjectId = explicitObject?.Id,
                Status = UploadBatchStatus.Uploading,
                TotalFiles = declared.Count,
                TotalBytes = totalBytes,
                CreatedAt = now,
                LastActivityAt = now,
                ExpiresAt = now.AddHours(48.0)
            };
            _db.UploadBatches.Add(batch);

            List<UploadFile> files = declared.Select((((string Name, long Size) f) => new UploadFile
            {
                UploadBatchId = batch.Id,
                FileName = f.Name,
                DeclaredSizeBytes = f.Size,
                Status = UploadFileStatus.Pending
            })).ToList();
            _db.UploadFiles.AddRange(files);
            // Batch and file rows are written in one save, so they are stored together or not at
            // all.
            await _db.SaveChangesAsync(ct);

            _logger.LogInformation("Manual upload (tus) batch {BatchId}: reserved {Count} file(s), {Bytes} bytes for telescope {TelescopeId}", batch.Id, files.Count, totalBytes, request.TelescopeId);

            // Each file comes back with its generated id, name and declared size, alongside the
            // batch id and the tus endpoint path.
            return Ok(new InitUploadResponse(batch.Id, "/api/uploads/tus", files
                .Select((UploadFile f) => new InitUploadFileResponse(f.Id, f.FileName, f.DeclaredSizeBytes))
                .ToList()));
        }

        [HttpGet("{batchId:guid}/status")]
        public async Task<IActionResult> Status(Guid batchId, CancellationToken ct)
        {
            // Files are eagerly loaded so the response can list them without further queries.
            UploadBatch? batch = await _db.UploadBatches
               .Include(((UploadBatch b) => b.Files))
               .FirstOrDefaultAsync((UploadBatch b) => b.Id == batchId, ct);
            if (batch == null)
            {
                return NotFound();
            }

            // Enum statuses are sent as their names, and files are ordered by file name.
            return Ok(new UploadStatusResponse(
                batch.Id,
                batch.Status.ToString(),
                batch.TotalFiles,
                batch.TotalBytes,
                batch.Files.OrderBy((UploadFile f) => f.FileName)
                    .Select((UploadFile f) => new UploadFileStatusResponse(f.Id, f.FileName, f.DeclaredSizeBytes, f.Status.ToString()))
                    .ToList()));
        }

        [HttpDelete("{batchId:guid}")]
        public async Task<IActionResult> Delete(Guid batchId, CancellationToken ct)
        {
            UploadBatch? batch = await _db.UploadBatches
               .Include((UploadBatch b) => b.Files)
               .FirstOrDefaultAsync((UploadBatch b) => b.Id == batchId, ct);
            if (batch == null)
            {
                // An unknown batch also yields 204, so deleting twice gives the same response.
                return NoContent();
            }

            // Cleanup of the batch and its files is delegated to the tus service, which receives
            // this request's DbContext.
            await _tus.AbortBatchAsync(_db, batch, ct);
            _logger.LogInformation("Manual upload (tus) batch {BatchId} aborted + cleaned up", batchId);
            return NoContent();
        }

        /// <summary>
        /// Returns the free bytes available to the current user on the drive holding path, or null
        /// when the path or drive cannot be resolved. Any exception becomes null rather than
        /// failing the upload.
        /// </summary>
        internal static long? AvailableBytesFor(string path)
        {
            try
            {
                // Pick the ready drive whose root is the longest prefix of the path.
                string root = Path.GetFullPath(path);
                DriveInfo? drive = null;
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Each drive is probed inside its own try, so a drive that throws or is
                        // not ready is skipped without ending the scan.
                        if (!d.IsReady) continue;
                        string dRoot = d.RootDirectory.FullName;
                        if (root.StartsWith(dRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // The longest matching root wins: for "/data/uploads" with drives "/"
                            // and "/data", the "/data" drive is chosen.
                            if (drive == null || dRoot.Length > drive.RootDirectory.FullName.Length)
                            {
                                drive = d;
                            }
                        }
                    }
                    catch { /* drive not accessible */ }
                }
                // Null when no ready drive's root is a prefix of the path.
                return drive?.AvailableFreeSpace;
            }
            catch
            {
                return null;
            }
        }
    }
