/*
 * Keeps the registered optional-tool installers keyed by id, ignoring case, and links each tool to
 * its install work tasks through a correlation id built from that id. GetStateAsync starts from
 * the installer's own state and overlays the newest InstallOptionalTool task for that correlation,
 * so the result can show queued, running or failed installs. QueueInstallAsync checks for an
 * active task and then enqueues one, holding a per-tool lock for those steps.
 */
using System.Collections.Concurrent;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Provisioning;

public record OptionalToolState(
    string Id,
    string Name,
    string Description,
    string Version,
    string Status,
    int Progress,
    long EstimatedDownloadBytes,
    bool CanInstall,
    string? Message,
    Guid? TaskId = null);

public sealed class OptionalToolRegistry
{
    private readonly Dictionary<string, IOptionalToolInstaller> _tools;
    /// <summary>
    /// One semaphore per tool id, created on first use and kept for the life of the registry.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _queueLocks =
        new(StringComparer.OrdinalIgnoreCase);

    public OptionalToolRegistry(IEnumerable<IOptionalToolInstaller> installers)
    {
        // ToDictionary throws if two installers share an id, including ids that differ only in
        // case.
        _tools = installers.ToDictionary(tool => tool.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IOptionalToolInstaller? Find(string id) => _tools.GetValueOrDefault(id);

    /// <summary>
    /// For example, "Foo" gives "optional-tool:foo", so the tag does not depend on the id's casing.
    /// </summary>
    public static string CorrelationFor(string id) => $"optional-tool:{id.ToLowerInvariant()}";

    public async Task<OptionalToolState?> GetStateAsync(string id, IxvoRiaDbContext db,
        CancellationToken ct)
    {
        var tool = Find(id);
        if (tool is null) return null;

        var state = tool.GetState();
        var correlation = CorrelationFor(tool.Id);
        var task = await db.WorkTasks.AsNoTracking()
            .Where(t => t.Type == "InstallOptionalTool" && t.CorrelationId == correlation)
            .OrderByDescending(t => t.CreatedAt)
            .ThenByDescending(t => t.Id)
            .FirstOrDefaultAsync(ct);

        // An installer that reports Ready wins over any task record, and with no task the
        // installer's state is returned as is.
        if (task is null || state.Status == "Ready")
            return state;

        if (task.Status is WorkTaskStatus.Queued or WorkTaskStatus.Running)
        {
            // A queued task shows "Queued"; a running one keeps the installer's Downloading or
            // Installing status and otherwise shows "Installing".
            return state with
            {
                Status = task.Status == WorkTaskStatus.Queued
                    ? "Queued"
                    : state.Status is "Downloading" or "Installing"
                        ? state.Status
                        : "Installing",
                TaskId = task.Id,
                Message = state.Message ?? task.ProgressMessage ?? "Preparing download…"
            };
        }

        if (task.Status == WorkTaskStatus.Failed)
            return state with
            {
                Status = "Failed",
                Message = task.ErrorMessage,
                TaskId = task.Id
            };

        return state;
    }

    public async Task<Guid?> QueueInstallAsync(string id, IxvoRiaDbContext db, ITaskQueue queue,
        CancellationToken ct)
    {
        var tool = Find(id) ?? throw new KeyNotFoundException("Optional tool not found.");
        var gate = _queueLocks.GetOrAdd(tool.Id, _ => new SemaphoreSlim(1, 1));
        // The lock is held across the active-task check and the enqueue, so two calls in this
        // process for one tool cannot both find no task and enqueue twice.
        await gate.WaitAsync(ct);
        try
        {
            var state = tool.GetState();
            if (state.Status == "Ready")
                return null;
            if (!state.CanInstall)
                throw new InvalidOperationException(
                    state.Message ?? "Installation is unavailable on this platform.");

            var correlation = CorrelationFor(tool.Id);
            // Any queued or running task with this correlation counts, whatever its type, and its
            // id is returned instead of a new one.
            var existing = await db.WorkTasks.AsNoTracking()
                .Where(t => t.CorrelationId == correlation
                            && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running))
                .Select(t => (Guid?)t.Id)
                .FirstOrDefaultAsync(ct);
            if (existing.HasValue)
                return existing;

            return await queue.EnqueueAsync(
                "InstallOptionalTool",
                $"Download and install {state.Name}",
                new InstallOptionalToolJob(tool.Id),
                correlation,
                ct: ct);
        }
        finally
        {
            // Releasing in finally frees the lock even when a check throws or the wait is
            // cancelled.
            gate.Release();
        }
    }
}
