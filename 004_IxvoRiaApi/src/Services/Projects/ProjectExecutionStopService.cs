/*
 * Records a stop request on a project execution with one conditional database update, then reads
 * back the stored stop fields and returns them; an execution-changed event is emitted only when
 * this call's own update took effect.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectExecutionStopService : IProjectExecutionStopService
{
    private readonly IxvoRiaDbContext _db;
    private readonly TimeProvider _timeProvider;
    private readonly ProjectEvents? _events;

    public ProjectExecutionStopService(
        IxvoRiaDbContext db,
        TimeProvider timeProvider,
        ProjectEvents? events = null)
    {
        _db = db;
        _timeProvider = timeProvider;
        _events = events;
    }

    public async Task<ProjectStopRequestResult> RequestAsync(
        Guid executionId,
        string reasonCode,
        string message,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reasonCode))
            throw new ArgumentException("A stable Project stop reason code is required.", nameof(reasonCode));
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("A Project stop explanation is required.", nameof(message));

        var now = _timeProvider.GetUtcNow();
        var persisted = $"{reasonCode}: {message.Trim()}";
        // Caps the stored text at 2000 characters, so a 2500-character reason code and message
        // combined keeps only its first 2000.
        if (persisted.Length > 2000) persisted = persisted[..2000];

        // The filter lets only the first request on an unfinished execution win: rows already
        // stop-requested or in a terminal status are left untouched, so updated is 0 for repeats
        // and for finished executions.
        var updated = await _db.ProjectExecutions
            .Where(x => x.Id == executionId &&
                        x.StopRequestedAt == null &&
                        x.Status != ProjectExecutionStatus.Succeeded &&
                        x.Status != ProjectExecutionStatus.Failed &&
                        x.Status != ProjectExecutionStatus.Canceled &&
                        x.Status != ProjectExecutionStatus.Preempted)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.StopRequestedAt, now)
                .SetProperty(x => x.StopReason, persisted)
                .SetProperty(x => x.Status, ProjectExecutionStatus.StopRequested),
                ct);

        // The row is read back even when nothing changed, so a repeat request returns the earlier
        // stop time and reason; a missing execution throws here instead.
        var stored = await _db.ProjectExecutions
            .AsNoTracking()
            .Where(x => x.Id == executionId)
            .Select(x => new { x.StopRequestedAt, x.StopReason })
            .SingleOrDefaultAsync(ct);
        if (stored is null)
            throw new KeyNotFoundException($"Project execution '{executionId}' was not found.");

        // Events are optional and are sent only for the call that actually changed the row.
        if (updated > 0 && _events is not null)
            await _events.EmitExecutionChangedAsync(executionId, ct);

        return new ProjectStopRequestResult(
            executionId,
            updated > 0,
            stored.StopRequestedAt,
            stored.StopReason);
    }
}
