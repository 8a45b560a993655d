using System.Collections.Concurrent;
using System.Security.Cryptography;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

/// <summary>
/// Siril script runner for stack processing. Each run is tracked in memory by stack ID so it
/// can be cancelled, and stage changes are forwarded over SignalR to the <c>"all"</c> group.
/// </summary>
/// <remarks>
/// <see cref="_running"/> maps a stack ID to the <see cref="CancellationTokenSource"/> driving
/// the one currently running pipeline for it (the outer caller's token is linked into it).
/// When no in-memory worker handle exists, <see cref="CancelAsync"/> flips a persisted
/// <c>Running</c>/<c>Downloading</c> status straight to <c>Canceled</c>.
/// </remarks>
public partial class SirilProcessingService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppSettings _settings;
    private readonly ToolProvisioner _provisioner;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly IFileDownloadService _downloadService;
    private readonly IStoragePathResolver _pathResolver;
    private readonly MasterGenerationService _masterGenerator;
    private readonly GaiaCatalogProvisioner _gaiaCatalog;
    private readonly ILogger<SirilProcessingService> _logger;
    private readonly IGraxpertBackgroundExtractor? _graxpert;
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();

    public SirilProcessingService(
        IServiceScopeFactory scopeFactory,
        IOptions<AppSettings> settings,
        ToolProvisioner provisioner,
        IHubContext<IxvoRiaHub> hubContext,
        IFileDownloadService downloadService,
        IStoragePathResolver pathResolver,
        MasterGenerationService masterGenerator,
        GaiaCatalogProvisioner gaiaCatalog,
        ILogger<SirilProcessingService> logger,
        IGraxpertBackgroundExtractor? graxpert = null)
    {
        _scopeFactory = scopeFactory;
        _settings = settings.Value;
        _provisioner = provisioner;
        _hubContext = hubContext;
        _downloadService = downloadService;
        _pathResolver = pathResolver;
        _masterGenerator = masterGenerator;
        _gaiaCatalog = gaiaCatalog;
        _logger = logger;
        _graxpert = graxpert;
    }

    /// <summary>
    /// Runs the full processing pipeline for <paramref name="stackId"/> tracked under a fresh
    /// <see cref="CancellationTokenSource"/> (linked to <paramref name="outerCt"/>). Returns
    /// the final persisted status, or <c>Canceled</c> when the run was cancelled through
    /// <see cref="CancelAsync"/>.
    /// </summary>
    public async Task<string> RunTrackedAsync(Guid stackId, ProcessStackRequest request, CancellationToken outerCt)
    {
        // The linked source is disposed when the method returns, after the finally block has
        // already removed it from _running.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        // Taking out a stale entry before adding the new one means only the newest attempt is ever
        // tracked; the old source is disposed here, so its own finally block finds a different
        // entry and leaves it alone.
        if (_running.TryRemove(stackId, out var stale))
        {
            // A previous run for the same stack is still tracked — cancel it and take over
            // so CancelAsync always targets the most recent attempt.
            try { stale.Cancel(); } catch { /* best effort */ }
            stale.Dispose();
        }
        _running[stackId] = cts;

        try
        {
            await ProcessAsync(stackId, request, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested && !outerCt.IsCancellationRequested)
        {
            // Cancelled through CancelAsync rather than by the outer token.
            return "Canceled";
        }
        finally
        {
            // Always leave _running in a consistent state so a late/duplicate CancelAsync
            // for a finished run finds nothing to cancel rather than a disposed CTS.
            if (_running.TryGetValue(stackId, out var current) && ReferenceEquals(current, cts))
                _running.TryRemove(stackId, out _);
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // The query runs after the run leaves the try block, so it reads whatever status
        // ProcessAsync persisted; CancellationToken.None lets it finish even when the outer token
        // has fired. A null status maps to "Succeeded" in SQL, and a missing row maps to it here.
        var finalStatus = await db.Stacks.Where(s => s.Id == stackId)
            .Select(s => s.ProcessingStatus ?? "Succeeded")
            .FirstOrDefaultAsync(CancellationToken.None);
        return finalStatus ?? "Succeeded";
    }

    /// <summary>
    /// Best-effort cancel: <c>true</c> if a running pipeline for <paramref name="stackId"/>
    /// was found and signalled, <c>false</c> otherwise.
    /// </summary>
    public async Task<bool> CancelAsync(Guid stackId)
    {
        if (_running.TryGetValue(stackId, out var cts))
        {
            // Cancel can throw if the source was disposed between the lookup and this call by a
            // racing run that replaced it.
            try { cts.Cancel(); } catch { /* best effort */ }
            return true;
        }

        // No in-memory worker for this stack (e.g. after a restart): flip a persisted
        // in-flight status to Canceled directly.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var stack = await db.Stacks.FindAsync(stackId);
        // Only in-flight statuses are changed, so a finished, failed or already canceled run keeps
        // its outcome, and an unknown stack ID changes nothing. The result is still false because
        // no running pipeline was signalled.
        if (stack is { ProcessingStatus: "Running" or "Downloading" })
        {
            stack.ProcessingStatus = "Canceled";
            stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
            stack.ProcessingStage = null;
            stack.ProcessingError = "Run canceled (it had no active worker — likely interrupted by a restart).";
            await db.SaveChangesAsync();
            await _hubContext.Clients.Group("all")
                .SendAsync("StackProcessingUpdated", new StackProcessingUpdatedEvent(stackId, "Canceled"));
        }
        return false;
    }

    /// <summary>
    /// This overload updates a tracked entity and saves the whole context, so any other pending
    /// changes on that context are saved too. With a null stack or db, only the client event is
    /// sent.
    /// </summary>
    private async Task SendStage(Guid stackId, Stack? stack, IxvoRiaDbContext? db, string stage)
    {
        if (stack != null && db != null)
        {
            stack.ProcessingStage = stage;
            await db.SaveChangesAsync();
        }
        await _hubContext.Clients.Group("all")
            .SendAsync("StackProcessingStage", new StackProcessingStageEvent(stackId, stage));
    }

    /// <summary>
    /// This overload needs no loaded entity: it writes the stage with a single UPDATE statement in
    /// its own scope. A missing stack updates zero rows, but the event is still broadcast.
    /// </summary>
    private async Task SendStage(Guid stackId, string stage)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        await db.Stacks.Where(s => s.Id == stackId)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.ProcessingStage, stage));
        await _hubContext.Clients.Group("all")
            .SendAsync("StackProcessingStage", new StackProcessingStageEvent(stackId, stage));
    }

    /// <summary>
    /// On-disk location of a run's full processing log:
    /// <c>{basePath}/stacks/{stackId}/processing.log</c>.
    /// </summary>
    public static string ProcessingLogFilePath(string basePath, Guid stackId)
        => Path.Combine(basePath, "stacks", stackId.ToString(), "processing.log");

    /// <summary>
    /// Best-effort delete of a stack's on-disk processing log. Swallows all errors since a
    /// missing/locked file must never fail the caller.
    /// </summary>
    public static void DeleteProcessingLogFile(string basePath, Guid stackId)
    {
        try
        {
            var path = ProcessingLogFilePath(basePath, stackId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Deletes a stack's working directory under <c>{basePath}/stacks/{stackId}/</c>.
    /// </summary>
    /// <remarks>
    /// With <paramref name="keepResults"/> set, a <c>results</c> subdirectory directly under
    /// the work dir is preserved and only the other subdirectories are deleted; otherwise the
    /// whole directory is removed.
    /// </remarks>
    internal static void CleanUpStackWorkDir(string basePath, Guid stackId, ILogger logger, bool keepResults)
    {
        var stackDir = Path.Combine(basePath, "stacks", stackId.ToString());
        // A missing directory is a no-op, so cleanup can be called again for the same stack.
        if (!Directory.Exists(stackDir)) return;
        if (!keepResults)
        {
            TryDeletePath(stackDir, logger);
            return;
        }
        foreach (var childDir in Directory.EnumerateDirectories(stackDir))
        {
            // The match is ordinal, so only a directory named exactly "results" is kept. Files
            // directly under the work dir, such as processing.log, are never deleted in this
            // branch.
            if (string.Equals(Path.GetFileName(childDir), "results", StringComparison.Ordinal)) continue;
            TryDeletePath(childDir, logger);
        }
    }

    private static void TryDeletePath(string path, ILogger logger)
    {
        // Each failure is logged and skipped, so one locked directory does not stop the other
        // siblings from being deleted.
        try { Directory.Delete(path, recursive: true); }
        catch (Exception ex) { logger.LogWarning(ex, "Failed to delete stack intermediate {Path}", path); }
    }

    /// <summary>
    /// Resolves a run's full processing log text: the DB copy when it is non-empty, otherwise
    /// the on-disk file when it exists, otherwise <c>null</c>.
    /// </summary>
    public static string? LoadProcessingLog(Guid stackId, string? dbLogColumn, string basePath)
    {
        // An empty string counts as no DB copy, so the method falls through to the file.
        if (!string.IsNullOrEmpty(dbLogColumn)) return dbLogColumn;
        var path = ProcessingLogFilePath(basePath, stackId);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    private async Task<bool> PersistLogToFileAsync(Guid stackId, string workDir, string log)
    {
        try
        {
            // The file path is built from the resolver's base path, not from workDir, so creating
            // workDir only ensures the log's parent exists when workDir is that same
            // stacks/{stackId} folder.
            Directory.CreateDirectory(workDir);
            await File.WriteAllTextAsync(ProcessingLogFilePath(_pathResolver.BasePath, stackId), log);
            return true;
        }
        catch (Exception ex)
        {
            // A false result tells the caller the file was not written, so the log text is still
            // held only by the caller.
            _logger.LogWarning(ex, "Failed to persist processing log for stack {StackId} to disk; keeping DB copy", stackId);
            return false;
        }
    }
}
