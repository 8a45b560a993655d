/*
 * Runs archive-unpack tasks and, during recovery, re-queues unpack work that uploads left behind.
 * ExecuteAsync reads a ManualUploadJob payload, hands it to ManualUploadProcessor, and returns the
 * result as JSON only when no file failed. RecoverAsync first re-queues upload batches in
 * ReadyToIngest or Ingesting that have no queued or running unpack task. It then scans the uploads
 * folder for legacy manifest directories, deleting those with no manifest or with one that fails
 * to parse or reads as null. Each recovered task uses the upload ID as its correlation ID, which
 * is how later recovery passes detect work that is already queued.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

public sealed class UnpackArchiveTaskHandler : ITaskHandler, ITaskRecoveryParticipant
{
    public const string TaskType = "UnpackArchive";
    private ManualUploadProcessor _processor;
    private Microsoft.Extensions.Logging.ILogger<UnpackArchiveTaskHandler> _logger;
    
    public UnpackArchiveTaskHandler(ManualUploadProcessor processor, Microsoft.Extensions.Logging.ILogger<UnpackArchiveTaskHandler> logger) {
        _processor = processor;
        _logger = logger;
    }
    
    public string Type => TaskType;
    public bool IsResumable => true;

    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        // A missing or unreadable payload fails the task at once, before the processor is called.
        var job = context.Payload<ManualUploadJob>()
                  ?? throw new InvalidOperationException("UnpackArchive task has no/invalid payload.");

        var result = await _processor.ProcessAsync(job, context, ct);
        // Any archive member that failed to ingest moves the task to Error,
        // so the upload is not silently treated as complete.
        if (result.Errors > 0)
            throw new InvalidOperationException(
                $"Ingested {result.Ingested}, skipped {result.Skipped}, {result.Errors} file(s) failed. " +
                "The upload is kept for inspection.");

        // This JSON becomes the task's result string and is produced only when Errors is zero.
        return JsonSerializer.Serialize(result);
    }

    public async Task RecoverAsync(IServiceProvider sp, CancellationToken ct)
    {
        var db = sp.GetRequiredService<IxvoRiaDbContext>();
        var pathResolver = sp.GetRequiredService<IStoragePathResolver>();

        // Null correlation IDs are dropped after the query runs. The set compares
        // case-insensitively, so a stored "ABC" still matches the lower-case text that
        // Guid.ToString gives for batch.Id.
        var activeCorrelations = (await db.WorkTasks
                .Where(t => t.Type == TaskType &&
                            (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running))
                .Select(t => t.CorrelationId)
                .ToListAsync(ct))
            .Where(c => c is not null)
            .Select(c => c!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 1) Tus-era batches.
        var tusBatches = await db.UploadBatches
            .Where(b => b.Status == UploadBatchStatus.ReadyToIngest ||
                        b.Status == UploadBatchStatus.Ingesting)
            .ToListAsync(ct);

        foreach (var batch in tusBatches)
        {
            // The batch ID serves as both the correlation key and the staging folder name,
            // uploads/<id> under BasePath.
            var correlationId = batch.Id.ToString();
            if (activeCorrelations.Contains(correlationId))
                continue;

            var job = new ManualUploadJob(
                UploadId: batch.Id,
                TempDirAbs: Path.Combine(pathResolver.BasePath, "uploads", correlationId),
                TelescopeId: batch.TelescopeId,
                SpaceObjectId: batch.SpaceObjectId,
                SpaceObjectName: null,
                CollaborationProjectId: batch.CollaborationProjectId,
                CollaboratorDisplayName: batch.CollaboratorDisplayName,
                CollaboratorTelescopeName: batch.CollaboratorTelescopeName,
                CollaboratorKind: batch.CollaboratorKind,
                RemoteInstallationId: batch.RemoteInstallationId);

            // Each task is saved as soon as it is created, so if a later step throws, the tasks
            // already recovered stay committed.
            await CreateRecoveredTaskAsync(db, job, ct);
            // Keeps the active set in step with the task just queued during this pass.
            activeCorrelations.Add(correlationId);
            _logger.LogInformation("Recovered tus batch {BatchId} as an UnpackArchive task", batch.Id);
        }

        // 2) Legacy single-archive uploads from manifest.json (pre-tus).
        //    Directories whose suffix matches an UploadBatch.Id are tus
        //    terminals owned by the batch loop above — never claimed here;
        //    that loop is row-driven and this one only scans the directory.
        var ownedDirs = (await db.UploadBatches.Select(b => b.Id).ToListAsync(ct))
            .Select(id => id.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Legacy uploads that already have a task, whatever its status (queued, running, or one
        // kept after an Error), are not queued again.
        var knownCorrelations = (await db.WorkTasks
                .Where(t => t.Type == TaskType && t.CorrelationId != null)
                .Select(t => t.CorrelationId!)
                .ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var uploadsRoot = Path.Combine(pathResolver.BasePath, "uploads");
        // With no uploads folder there is nothing legacy to scan, but batch recovery has already
        // finished by this point.
        if (!Directory.Exists(uploadsRoot))
            return;

        foreach (var dir in Directory.EnumerateDirectories(uploadsRoot))
        {
            var dirName = Path.GetFileName(dir);
            // Any directory named after a batch is skipped whatever the batch status, so a
            // finished batch's folder is neither re-queued nor pruned here.
            if (ownedDirs.Contains(dirName))
                continue;
            // The match is made on the directory name, not on the UploadId inside the manifest.
            if (knownCorrelations.Contains(dirName))
                continue;

            var manifestPath = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                // No manifest, no batch: orphaned staging. Remove best-effort.
                _logger.LogInformation("Pruning orphan upload dir {Dir} (no manifest, no batch)", dir);
                TryDeleteDirectory(dir);
                continue;
            }

            UploadManifest? manifest;
            try
            {
                var json = await File.ReadAllTextAsync(manifestPath, ct);
                manifest = JsonSerializer.Deserialize<UploadManifest>(json);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation propagate, so a shutdown does not count as a
                // corrupt manifest and never deletes the directory.
                _logger.LogWarning(ex, "Failed to parse manifest at {Path}; deleting upload dir", manifestPath);
                TryDeleteDirectory(dir);
                continue;
            }

            // Deserialize yields null for a manifest that contains the JSON literal null. That
            // directory is removed in the same way as an unparseable one.
            if (manifest is null)
            {
                TryDeleteDirectory(dir);
                continue;
            }

            // Legacy jobs keep their files in the scanned directory itself and carry no
            // collaboration data, so those fields are null.
            var job = new ManualUploadJob(
                UploadId: manifest.UploadId,
                TempDirAbs: dir,
                TelescopeId: manifest.TelescopeId,
                SpaceObjectId: manifest.SpaceObjectId,
                SpaceObjectName: manifest.SpaceObjectName,
                CollaborationProjectId: null,
                CollaboratorDisplayName: null,
                CollaboratorTelescopeName: null,
                CollaboratorKind: null,
                RemoteInstallationId: null);

            await CreateRecoveredTaskAsync(db, job, ct);
            _logger.LogInformation("Recovered legacy manifest upload {UploadId} as an UnpackArchive task",
                manifest.UploadId);
        }
    }

    /// <summary>
    /// Adds a queued task whose payload is the serialized job and whose correlation ID is
    /// job.UploadId, then saves it immediately.
    /// </summary>
    private static async Task CreateRecoveredTaskAsync(IxvoRiaDbContext db, ManualUploadJob job, CancellationToken ct)
    {
        db.WorkTasks.Add(new WorkTask
        {
            Type = TaskType,
            Title = "Unpacking upload",
            Status = WorkTaskStatus.Queued,
            PayloadJson = JsonSerializer.Serialize(job),
            CorrelationId = job.UploadId.ToString()
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Failures are only logged at debug level. A directory that survives is found again on the
    /// next recovery pass, where the same checks apply.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete {Path}", path);
        }
    }
}
