/*
 * Gives a handler its task's snapshot: payload deserialization and progress reporting. Each report
 * updates the in-memory snapshot, and when not throttled writes the three progress columns to the
 * task's row and broadcasts a TaskUpdated event to the "all" group.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace IxvoRia.Api.Services;

public sealed class TaskContext
{
    private IServiceScopeFactory _scopeFactory;
    private IHubContext<IxvoRiaHub> _hubContext;
    private WorkTask _snapshot;
    private DateTimeOffset _lastUpdate;

    private static readonly TimeSpan UpdateThrottle = TimeSpan.FromMilliseconds(750);

    public Guid TaskId => _snapshot.Id;
    public string? PayloadJson => _snapshot.PayloadJson;
    public string? CorrelationId => _snapshot.CorrelationId;

    public TaskContext(IServiceScopeFactory scopeFactory, IHubContext<IxvoRiaHub> hubContext, WorkTask snapshot)
    {
        _scopeFactory = scopeFactory;
        _hubContext = hubContext;
        _snapshot = snapshot;
        // MinValue makes the first report always pass the throttle.
        _lastUpdate = DateTimeOffset.MinValue;
    }

    public T? Payload<T>()
    {
        // A null or empty payload yields default, which the handlers turn into an
        // InvalidOperationException.
        return string.IsNullOrEmpty(_snapshot.PayloadJson)
            ? default
            : JsonSerializer.Deserialize<T>(_snapshot.PayloadJson);
    }

    /// <summary>
    /// Push/persist progress with ~750ms per-task throttling (design: never publish every tick);
    /// force bypasses the throttle. Cancellation checkpoint is the caller's job via
    /// ct.ThrowIfCancellationRequested.
    /// </summary>
    public async Task ReportProgressAsync(int? current, int? total, string? message, CancellationToken ct, bool force = false)
    {
        _snapshot.ProgressCurrent = current;
        _snapshot.ProgressTotal = total;
        _snapshot.ProgressMessage = message;

        var now = DateTimeOffset.UtcNow;
        // Example: reports at 0 ms and 500 ms leave only the first published; one at 800 ms
        // publishes again. A skipped report's values go out only if a later report is published.
        if (!force && now - _lastUpdate < UpdateThrottle) return;
        _lastUpdate = now;

        // A fresh scope per write keeps no DbContext alive across a long-running task.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        await db.WorkTasks.Where(t => t.Id == _snapshot.Id).ExecuteUpdateAsync(s => s
            .SetProperty(t => t.ProgressCurrent, current)
            .SetProperty(t => t.ProgressTotal, total)
            .SetProperty(t => t.ProgressMessage, message), ct);

        await _hubContext.Clients.Group("all").SendAsync("TaskUpdated", new TaskUpdatedEvent(TaskDtoMapper.ToDto(_snapshot)), ct);
    }
}
