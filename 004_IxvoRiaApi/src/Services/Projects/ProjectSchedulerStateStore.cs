namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// What the last scheduler passes found: the latest snapshot, its safe-idle decisions and the
/// last error.
/// </summary>
public sealed class ProjectSchedulerRuntimeState
{
    public DateTimeOffset GeneratedAt { get; init; }
    public ProjectSchedulerSnapshot? Scheduler { get; init; }
    public DateTimeOffset? LastSuccessfulPassAt { get; init; }
    public string LastError { get; init; } = string.Empty;
    public IReadOnlyList<ProjectSafeIdleDecision> SafeIdle { get; init; } = [];
}

/// <summary>
/// Singleton holder of the scheduler's latest state; readers get an immutable copy.
/// </summary>
public sealed class ProjectSchedulerStateStore
{
    private volatile ProjectSchedulerRuntimeState _snapshot = new() { GeneratedAt = DateTimeOffset.UtcNow };

    public ProjectSchedulerRuntimeState Snapshot => _snapshot;

    public void RecordPass(ProjectSchedulerSnapshot scheduler, IReadOnlyList<ProjectSafeIdleDecision> safeIdle)
        => _snapshot = new ProjectSchedulerRuntimeState
        {
            GeneratedAt = scheduler.EvaluatedAt,
            Scheduler = scheduler,
            LastSuccessfulPassAt = scheduler.EvaluatedAt,
            SafeIdle = safeIdle,
        };

    /// <summary>Keeps the last good snapshot and notes why the latest pass failed.</summary>
    public void RecordError(DateTimeOffset at, string error)
    {
        var current = _snapshot;
        _snapshot = new ProjectSchedulerRuntimeState
        {
            GeneratedAt = at,
            Scheduler = current.Scheduler,
            LastSuccessfulPassAt = current.LastSuccessfulPassAt,
            SafeIdle = current.SafeIdle,
            LastError = error,
        };
    }
}
