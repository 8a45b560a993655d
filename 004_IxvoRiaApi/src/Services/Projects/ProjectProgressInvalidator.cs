/*
 * Propagates a progress change for one project, or for every project linked to a session, by
 * reconciling the project's stored status, then waking the scheduler for it and, when an event
 * sink was supplied, emitting a progress-changed event.
 */
namespace IxvoRia.Api.Services.Projects;

public interface IProjectProgressInvalidator
{
    Task InvalidateAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>
    /// Implementations that do not override this make session invalidation a no-op.
    /// </summary>
    Task InvalidateSessionAsync(Guid sessionId, CancellationToken ct = default)
        => Task.CompletedTask;
}

internal sealed class ProjectProgressInvalidator(
    ProjectProgressService progress,
    IProjectSchedulerWakeSignal wakeSignal,
    ProjectEvents? events = null) : IProjectProgressInvalidator
{
    public async Task InvalidateAsync(Guid projectId, CancellationToken ct = default)
    {
        await progress.ReconcileStatusAsync(projectId, ct);
        wakeSignal.Wake(projectId, ProjectSchedulerWakeReason.ProgressChanged);
        if (events is not null)
            await events.EmitProgressChangedAsync(projectId, ct);
    }

    public async Task InvalidateSessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        // Linked projects are handled one after another, each fully reconciled before the next
        // starts.
        foreach (var projectId in await progress.GetLinkedProjectIdsAsync(sessionId, ct))
            await InvalidateAsync(projectId, ct);
    }
}
