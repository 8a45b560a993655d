namespace IxvoRia.Api.Services;

/// <summary>
/// Queues background work tasks for the task runner.
/// </summary>
public interface ITaskQueue
{
    /// <summary>Hands an already-queued task id to the runner, with no event and no database read.</summary>
    void Enqueue(Guid taskId);

    /// <summary>Persists a new queued task, announces it to clients and queues it; returns its id.</summary>
    Task<Guid> EnqueueAsync(string type, string title, object? payload = null, string? correlationId = null, string? lane = null, CancellationToken ct = default);

    /// <summary>Announces and queues a task row that the caller has already saved.</summary>
    Task EnqueuePersistedAsync(Guid taskId, CancellationToken ct = default);

    /// <summary>The tasks queued or running now, with the space object their payload works on.</summary>
    IReadOnlyList<ActiveTaskSnapshot> SnapshotActive();
}

/// <summary>
/// A queued or running task; SpaceObjectId is the payload's <c>SpaceObjectId</c>, or the <c>Id</c> of a
/// "SpaceObject" cleanup, else null.
/// </summary>
public sealed record ActiveTaskSnapshot(Guid Id, string Type, Models.WorkTaskStatus State, Guid? SpaceObjectId);

/// <summary>
/// Lets startup work wait until the task runner has re-queued the tasks interrupted by a restart.
/// </summary>
public interface ITaskRunnerStartupReadiness
{
    /// <summary>Completes once the interrupted-task recovery pass has queued every resumable task.</summary>
    Task RecoveryCompleted { get; }
}

/// <summary>
/// A task handler that resets its own state at startup, before interrupted tasks are resumed.
/// </summary>
public interface ITaskRecoveryParticipant
{
    /// <summary>Runs once during the task runner's recovery pass, with the recovery scope's services.</summary>
    Task RecoverAsync(IServiceProvider scopedServices, CancellationToken ct);
}

/// <summary>
/// A task handler whose tasks can be asked to stop while they run.
/// </summary>
public interface ICancellableTaskHandler : ITaskHandler
{
    /// <summary>Asks the running task to stop; the handler records the final state itself.</summary>
    Task RequestCancelAsync(Models.WorkTask task, CancellationToken ct);
}
