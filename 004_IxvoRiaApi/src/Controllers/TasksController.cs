/*
 * Serves the shared task list from the WorkTasks table and lets clients retry, cancel or dismiss
 * tasks. Reads use untracked queries and map rows through ToDto. Each state change is saved first
 * and then broadcast to the SignalR group "all" as TaskUpdated or TaskDeleted. Retried tasks go
 * back on the ITaskQueue by id. Running tasks can only be stopped through a matching
 * ICancellableTaskHandler found among the injected handlers.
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

/// <summary>
/// The app-wide task list. Changes are pushed live over the SignalR hub.
/// </summary>
[ApiController]
[Route("api/tasks")]
public class TasksController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ITaskQueue _taskQueue;
    private readonly IEnumerable<ITaskHandler> _handlers;
    private readonly ILogger<TasksController> _logger;

    public TasksController(
        IxvoRiaDbContext db,
        IHubContext<IxvoRiaHub> hubContext,
        ITaskQueue taskQueue,
        IEnumerable<ITaskHandler> handlers,
        ILogger<TasksController> logger)
    {
        _db = db;
        _hub = hubContext;
        _taskQueue = taskQueue;
        _handlers = handlers;
        _logger = logger;
    }

    /// <summary>
    /// Lists tasks. status=active returns queued/running tasks (oldest first);
    /// status=recent returns finished tasks newest-first; anything else
    /// returns all tasks newest-first.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] string? status, [FromQuery] int? limit, CancellationToken ct)
    {
        // Read-only listing, so change tracking is switched off.
        IQueryable<WorkTask> query = _db.WorkTasks.AsNoTracking();
        if (string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(t => t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running)
                         .OrderBy(t => t.CreatedAt);
        }
        else if (string.Equals(status, "recent", StringComparison.OrdinalIgnoreCase))
        {
            // Finished tasks are ordered by completion time rather than creation, so the task that
            // ended last comes first.
            query = query.Where(t => t.Status == WorkTaskStatus.Succeeded
                            || t.Status == WorkTaskStatus.Failed
                            || t.Status == WorkTaskStatus.Canceled)
                         .OrderByDescending(t => t.CompletedAt);
        }
        else
        {
            query = query.OrderByDescending(t => t.CreatedAt);
        }

        // Missing limit means 200; out-of-range values are clamped, e.g. 0 becomes 1 and 1000
        // becomes 500.
        var rows = await query.Take(Math.Clamp(limit ?? 200, 1, 500)).ToListAsync(ct);
        return Ok(rows.Select(t => t.ToDto()));
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id, CancellationToken ct)
    {
        var task = await _db.WorkTasks.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return task is null ? NotFound() : Ok(task.ToDto());
    }

    /// <summary>Failed or canceled tasks only — re-queues the exact same request.</summary>
    [HttpPost("{id:guid}/retry")]
    public async Task<IActionResult> Retry(Guid id, CancellationToken ct)
    {
        // Tracked query, because the row is modified and saved below.
        var task = await _db.WorkTasks.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (task is null) return NotFound();
        if (task.Status is not (WorkTaskStatus.Failed or WorkTaskStatus.Canceled))
            return Conflict(new { error = "Only failed or canceled tasks can be retried." });

        // Clears every progress, timing, error and result field so the rerun starts from a blank
        // state with the same type and request.
        task.Status = WorkTaskStatus.Queued;
        task.ErrorMessage = null;
        task.ProgressCurrent = null;
        task.ProgressTotal = null;
        task.ProgressMessage = null;
        task.StartedAt = null;
        task.CompletedAt = null;
        task.ResultJson = null;
        await _db.SaveChangesAsync(ct);

        // Saved and broadcast before the id is enqueued, so the row is already Queued in the
        // database when its id enters the queue.
        await _hub.Clients.Group("all")
            .SendAsync("TaskUpdated", new TaskUpdatedEvent(task.ToDto()), ct);
        _taskQueue.Enqueue(task.Id);
        _logger.LogInformation("Task {TaskId} ({Type}) retried", task.Id, task.Type);
        return Ok(task.ToDto());
    }

    /// <summary>
    /// Cancels a still-queued task immediately, or asks a running task's
    /// handler to stop cooperatively. Running tasks whose handler can't be
    /// interrupted are rejected with a conflict.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, CancellationToken ct)
    {
        var task = await _db.WorkTasks.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (task is null) return NotFound();
        if (task.Status is not (WorkTaskStatus.Queued or WorkTaskStatus.Running))
            return Conflict(new { error = "That task has already finished." });

        // A queued task has not reached a handler, so it is marked Canceled directly without
        // involving one.
        if (task.Status == WorkTaskStatus.Queued)
        {
            // Not started yet — cancel before it ever runs.
            task.Status = WorkTaskStatus.Canceled;
            task.CompletedAt = DateTimeOffset.UtcNow;
            task.ErrorMessage = "Cancelled before it started.";
            await _db.SaveChangesAsync(ct);
            await _hub.Clients.Group("all")
                .SendAsync("TaskUpdated", new TaskUpdatedEvent(task.ToDto()), ct);
            _logger.LogInformation("Task {TaskId} ({Type}) cancelled before it started", task.Id, task.Type);
            return Ok(task.ToDto());
        }

        // Picks the first handler whose Type matches. If no handler matches, or the match does not
        // implement ICancellableTaskHandler, the cast yields null and the request gets a 409.
        var handler = _handlers.FirstOrDefault(h => h.Type == task.Type) as ICancellableTaskHandler;
        if (handler is null)
        {
            return Conflict(new { error = "This task can't be stopped once it has started. It will finish on its own." });
        }

        // This method does not change the row's status or broadcast anything; it only passes the
        // request to the handler and answers 202.
        await handler.RequestCancelAsync(task, ct);
        _logger.LogInformation("Task {TaskId} ({Type}) asked to stop", task.Id, task.Type);
        return Accepted(new { error = "Stopping — the task will finish its current step." });
    }

    /// <summary>Removes a finished/failed task from the list.</summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var task = await _db.WorkTasks.FirstOrDefaultAsync(x => x.Id == id, ct);
        // Deleting an unknown id still returns 204, so repeating a delete gives the same response.
        if (task is null) return NoContent();
        // Queued tasks count as unfinished too, so only Succeeded, Failed or Canceled rows can be
        // removed.
        if (task.Status is WorkTaskStatus.Queued or WorkTaskStatus.Running)
            return Conflict(new { error = "Can't dismiss a task that is still running." });

        _db.WorkTasks.Remove(task);
        await _db.SaveChangesAsync(ct);
        // The event carries only the id, since the row no longer exists to map to a DTO.
        await _hub.Clients.Group("all")
            .SendAsync("TaskDeleted", new TaskDeletedEvent(id), ct);
        return NoContent();
    }
}
