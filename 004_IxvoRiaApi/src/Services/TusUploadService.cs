/*
 * Connects tusdotnet resumable uploads to the UploadFile and UploadBatch rows in the database and
 * turns completed batches into unpack jobs. BuildConfiguration returns a disk-store configuration
 * whose event hooks run in this order: create is allowed only for a Pending file in an Uploading
 * batch; the tus id is then recorded on the row; each write pushes the batch expiry forward, at
 * most once every 15 minutes; on completion the file is moved into uploads/<batchId>. The
 * completion that leaves every file in the batch Moved flips the batch to ReadyToIngest and queues
 * the unpack. _lastActivityBump is the only in-memory state, keyed by tus file id and shared by
 * the write, complete and abort paths.
 */
using System.Collections.Concurrent;
using System.Text;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;
using tusdotnet.Interfaces;
using tusdotnet.Models;
using tusdotnet.Models.Configuration;
using tusdotnet.Models.Expiration;
using tusdotnet.Stores;


namespace IxvoRia.Api.Services;

public sealed class TusUploadService
{
    public const string UrlPath = "/api/uploads/tus";
    public const string CollabUrlPath = "/api/collab/tus";
    /// <summary>
    /// Used both for the tus sliding expiration and for the batch ExpiresAt bump, so the store and
    /// the database keep the same 48-hour window.
    /// </summary>
    public const int ExpiryHours = 48;

    public const string TusStoreFolderName = ".tus-incoming";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ITaskQueue _taskQueue;
    private readonly ILogger<TusUploadService> _logger;

    /// <summary>
    /// Maps a tus file id to the last time its batch's activity was written. Entries are removed on
    /// completion and on abort, but not for uploads that are left unfinished and never aborted.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastActivityBump = new();

    /// <summary>
    /// Throttle window for OnBeforeWriteAsync: a chunk at 10:00 updates the batch, a chunk at 10:10
    /// is skipped, and one at 10:16 updates again.
    /// </summary>
    private static readonly TimeSpan ActivityBumpInterval = TimeSpan.FromMinutes(15);

    public TusUploadService(
        IServiceScopeFactory scopeFactory,
        IStoragePathResolver pathResolver,
        ITaskQueue taskQueue,
        ILogger<TusUploadService> logger)
    {
        _scopeFactory = scopeFactory;
        _pathResolver = pathResolver;
        _taskQueue = taskQueue;
        _logger = logger;
    }

    /// <summary>
    /// Recomputed on each access from BasePath, so every store and the direct file paths in
    /// MoveCompletedFileAsync point at the same folder.
    /// </summary>
    public string StorePath => Path.Combine(_pathResolver.BasePath, TusStoreFolderName);

    private string EnsureStoreDir()
    {
        Directory.CreateDirectory(StorePath);
        return StorePath;
    }

    /// <summary>
    /// Each call builds a new store instance, and creates the folder first if it is missing. All
    /// instances share the on-disk state.
    /// </summary>
    public TusDiskStore CreateStore() => new(EnsureStoreDir());

    /// <summary>
    /// The HttpContext is ignored, so every request gets the same general configuration.
    /// </summary>
    public Task<DefaultTusConfiguration> CreateConfigurationAsync(HttpContext _) =>
        Task.FromResult(BuildConfiguration(collaborationOnly: false));

    public Task<DefaultTusConfiguration> CreateCollaborationConfigurationAsync(HttpContext _) =>
        Task.FromResult(BuildConfiguration(collaborationOnly: true));

    /// <summary>
    /// The lambda captures collaborationOnly, so one method serves both endpoints. A null
    /// MaxAllowedUploadSizeInBytes leaves upload size uncapped by this configuration.
    /// </summary>
    private DefaultTusConfiguration BuildConfiguration(bool collaborationOnly)
    {
        return new DefaultTusConfiguration
        {
            Store = CreateStore(),

            MaxAllowedUploadSizeInBytes = null,

            Expiration = new SlidingExpiration(TimeSpan.FromHours(ExpiryHours)),

            Events = new tusdotnet.Models.Configuration.Events
            {
                OnBeforeCreateAsync = ctx => OnBeforeCreateAsync(ctx, collaborationOnly),
                OnCreateCompleteAsync = OnCreateCompleteAsync,
                OnBeforeWriteAsync = OnBeforeWriteAsync,
                OnFileCompleteAsync = OnFileCompleteAsync,
            },
        };
    }

    private async Task OnBeforeCreateAsync(BeforeCreateContext ctx, bool collaborationOnly)
    {
        // The filename is read but not required at this stage. Only the two ids must be present
        // and parse as GUIDs.
        if (!TryReadIds(ctx.Metadata, out var batchId, out var fileId, out _))
        {
            ctx.FailRequest("Missing batchId / uploadFileId / filename metadata.");
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // The batch is included so that the status and collaboration checks below need no second
        // query.
        var uploadFile = await db.UploadFiles
            .Include(f => f.UploadBatch)
            .FirstOrDefaultAsync(f => f.Id == fileId, ctx.CancellationToken);

        // The batchId in the metadata must match the row's own batch, not just any existing batch.
        if (uploadFile is null || uploadFile.UploadBatchId != batchId || uploadFile.UploadBatch is null)
        {
            ctx.FailRequest("Unknown upload — call /manual-upload/init first.");
            return;
        }
        if (uploadFile.UploadBatch.Status != UploadBatchStatus.Uploading)
        {
            ctx.FailRequest("This upload batch is no longer accepting files.");
            return;
        }
        if (collaborationOnly && !uploadFile.UploadBatch.CollaborationProjectId.HasValue)
        {
            ctx.FailRequest("This endpoint only accepts collaboration uploads.");
            return;
        }
        // This check has no return because it is the last one, and FailRequest alone rejects the
        // create.
        if (uploadFile.Status != UploadFileStatus.Pending)
        {
            ctx.FailRequest("This file has already been uploaded.");
        }
    }

    private async Task OnCreateCompleteAsync(CreateCompleteContext ctx)
    {
        // If the metadata can't be read, nothing is recorded and the row stays Pending.
        // OnFileCompleteAsync would then find no row by tus id.
        if (!TryReadIds(ctx.Metadata, out _, out var fileId, out _)) return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var uploadFile = await db.UploadFiles.FindAsync([fileId], ctx.CancellationToken);
        if (uploadFile is null) return;

        // The later hooks only know the tus-assigned id, so this column is what links them back to
        // the row.
        uploadFile.TusFileId = ctx.FileId;
        uploadFile.Status = UploadFileStatus.Uploading;
        await db.SaveChangesAsync(ctx.CancellationToken);
    }

    private async Task OnBeforeWriteAsync(BeforeWriteContext ctx)
    {
        var fileId = ctx.FileId;
        if (string.IsNullOrEmpty(fileId)) return;

        var now = DateTimeOffset.UtcNow;
        // A missing entry yields default(DateTimeOffset), far in the past, so the first write for
        // a file always bumps.
        var last = _lastActivityBump.GetValueOrDefault(fileId);
        if (now - last < ActivityBumpInterval) return;
        // The timestamp is set before the database call, so a failed update is also not retried
        // until the interval passes.
        _lastActivityBump[fileId] = now;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // This is a set-based update with no tracked entities. It only touches a batch that is
            // still Uploading and owns this tus file, so finished or aborted batches are left
            // alone.
            await db.UploadBatches
                .Where(b => b.Status == UploadBatchStatus.Uploading
                    && db.UploadFiles.Any(f => f.UploadBatchId == b.Id && f.TusFileId == fileId))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.LastActivityAt, now)
                    .SetProperty(b => b.ExpiresAt, now.AddHours(ExpiryHours)),
                    ctx.CancellationToken);
        }
        catch (Exception ex)
        {
            // Failures are swallowed at debug level so a bookkeeping error never fails the chunk
            // write itself.
            _logger.LogDebug(ex, "tus activity-bump failed for file {FileId}", fileId);
        }
    }

    private async Task OnFileCompleteAsync(FileCompleteContext ctx)
    {
        _lastActivityBump.TryRemove(ctx.FileId, out _);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var uploadFile = await db.UploadFiles
            .Include(f => f.UploadBatch)
            .FirstOrDefaultAsync(f => f.TusFileId == ctx.FileId, ctx.CancellationToken);
        // The null-conditional covers both a missing row and a row without a batch.
        if (uploadFile?.UploadBatch is null)
        {
            _logger.LogWarning("tus file {FileId} completed but no matching UploadFile row", ctx.FileId);
            return;
        }

        var batch = uploadFile.UploadBatch;
        // This is the same spool directory that AbortBatchAsync deletes and that the unpack job
        // receives.
        var batchDir = Path.Combine(_pathResolver.BasePath, "uploads", batch.Id.ToString());
        Directory.CreateDirectory(batchDir);
        // Sanitize so an uploaded filename like "../../x" can't escape the batch dir.
        var destination = Path.Combine(batchDir, Path.GetFileName(uploadFile.FileName));

        try
        {
            await MoveCompletedFileAsync(ctx, destination);
        }
        catch (Exception ex)
        {
            // A Failed file never becomes Moved, so the batch can no longer reach ReadyToIngest
            // through the transition below.
            _logger.LogError(ex, "tus batch {BatchId}: failed to relocate {File}", batch.Id, uploadFile.FileName);
            uploadFile.Status = UploadFileStatus.Failed;
            await db.SaveChangesAsync(ctx.CancellationToken);
            return;
        }

        // This is saved before the transition query because that query reads file statuses from
        // the database, not from tracked entities.
        uploadFile.Status = UploadFileStatus.Moved;
        batch.LastActivityAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ctx.CancellationToken);

        // Only the request that flips the batch to ReadyToIngest queues the unpack.
        var transitioned = await db.UploadBatches
            .Where(b => b.Id == batch.Id
                && b.Status == UploadBatchStatus.Uploading
                && !db.UploadFiles.Any(f => f.UploadBatchId == batch.Id && f.Status != UploadFileStatus.Moved))
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.Status, UploadBatchStatus.ReadyToIngest),
                ctx.CancellationToken);

        // ExecuteUpdateAsync returns the number of rows changed. If the last two files of a 3-file
        // batch finish at once, only the update that still sees Uploading matches (1); the other
        // sees ReadyToIngest and gets 0, so the job is queued once.
        if (transitioned == 1)
        {
            await _taskQueue.EnqueueAsync(
                "UnpackArchive",
                $"Unpacking {batch.TotalFiles} uploaded file(s)",
                new ManualUploadJob(
                    batch.Id,
                    batchDir,
                    batch.TelescopeId,
                    batch.SpaceObjectId,
                    null,
                    batch.CollaborationProjectId,
                    batch.CollaboratorDisplayName,
                    batch.CollaboratorTelescopeName,
                    batch.CollaboratorKind,
                    batch.RemoteInstallationId,
                    batch.ContributorReturnToken,
                    IsApplication: batch.IsApplication,
                    TargetBucketId: batch.TargetBucketId),
                batch.Id.ToString(),
                null,
                ctx.CancellationToken);

            _logger.LogInformation(
                "Manual upload (tus) batch {BatchId}: all {Count} file(s) received; queued for unpack",
                batch.Id, batch.TotalFiles);
        }
    }

    /// <summary>
    /// Returns after the fast path, or copies the content through the store, and throws on I/O
    /// errors so the caller can mark the file Failed.
    /// </summary>
    private async Task MoveCompletedFileAsync(FileCompleteContext ctx, string dest)
    {
        // Clear any stale file at the destination.
        if (File.Exists(dest)) File.Delete(dest);

        // With TusDiskStore, FileId == the on-disk filename, so a direct File.Move from
        // `.tus-incoming/<fileId>` to dest avoids copying the content.
        var diskPath = Path.Combine(StorePath, ctx.FileId);
        if (File.Exists(diskPath))
        {
            File.Move(diskPath, dest);
            // Remove the store's side files for this upload so the
            // .tus-incoming/ folder doesn't accumulate orphaned metadata.
            foreach (var stale in Directory.EnumerateFiles(StorePath, ctx.FileId + ".*"))
            {
                try { File.Delete(stale); } catch { /* best-effort cleanup */ }
            }
            return;
        }

        // Fallback: copy the content through the store, then delete the tus file.
        var file = await ctx.GetFileAsync();
        // Both streams are disposed at the end of the method, after the store deletion below.
        await using var src = await file.GetContentAsync(ctx.CancellationToken);
        await using var fs = File.Create(dest);
        await src.CopyToAsync(fs, ctx.CancellationToken);
        // A fresh store is used just for its termination API. Deletion is skipped if the store
        // does not provide one.
        var terminationStore = CreateStore() as ITusTerminationStore;
        if (terminationStore is not null)
            await terminationStore.DeleteFileAsync(ctx.FileId, ctx.CancellationToken);
    }

    /// <summary>
    /// Deletes the tus partial for every file in the batch, removes the spool directory
    /// and deletes the batch.
    /// </summary>
    public async Task AbortBatchAsync(IxvoRiaDbContext db, UploadBatch batch, CancellationToken ct)
    {
        // A loaded navigation collection is reused. If it is empty, the files are queried, which
        // also covers batches loaded without their files.
        var files = batch.Files.Count > 0 ? batch.Files.ToList() : await db.UploadFiles
            .Where(f => f.UploadBatchId == batch.Id).ToListAsync(ct);

        var store = CreateStore();
        foreach (var f in files)
        {
            _lastActivityBump.TryRemove(f.TusFileId ?? "", out _);
            // Moved files are no longer in the store; their copies sit in batchDir, which is
            // deleted below.
            if (f.Status != UploadFileStatus.Moved && !string.IsNullOrEmpty(f.TusFileId))
            {
                try
                {
                    if (store is not null)
                        await store.DeleteFileAsync(f.TusFileId, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "tus terminate failed for {FileId}", f.TusFileId);
                }
            }
        }

        var batchDir = Path.Combine(_pathResolver.BasePath, "uploads", batch.Id.ToString());
        try
        {
            // If deletion fails, only a warning is logged; the batch row is still removed.
            if (Directory.Exists(batchDir)) Directory.Delete(batchDir, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete spool dir for batch {BatchId}", batch.Id);
        }

        db.UploadBatches.Remove(batch);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Safety-net for the `.tus-incoming/` folder: removes stale partials past their
    /// expiration so a crashed batch doesn't leak forever. No-op when the store doesn't
    /// expose an expiration-removal API.
    /// </summary>
    public async Task<int> RemoveExpiredTusFilesAsync(CancellationToken ct)
    {
        // Returns the number of partials removed, or 0 when the store has no expiration support.
        var store = CreateStore() as ITusExpirationStore;
        if (store is null) return 0;
        return await store.RemoveExpiredFilesAsync(ct);
    }

    /// <summary>
    /// Returns true only when batchId and uploadFileId both exist and parse as GUIDs; filename is
    /// optional and stays "" when absent. The outputs are reset first, so after an early false any
    /// id that was not reached is still Guid.Empty.
    /// </summary>
    private static bool TryReadIds(
        Dictionary<string, Metadata>? meta,
        out Guid batchId,
        out Guid fileId,
        out string fileName)
    {
        batchId = Guid.Empty;
        fileId = Guid.Empty;
        fileName = "";

        if (meta is null) return false;
        if (!meta.TryGetValue("batchId", out var batchMeta)
            || !Guid.TryParse(batchMeta.GetString(Encoding.UTF8), out batchId)) return false;
        if (!meta.TryGetValue("uploadFileId", out var fileMeta)
            || !Guid.TryParse(fileMeta.GetString(Encoding.UTF8), out fileId)) return false;
        if (meta.TryGetValue("filename", out var nameMeta))
            fileName = nameMeta.GetString(Encoding.UTF8);
        return true;
    }
}
