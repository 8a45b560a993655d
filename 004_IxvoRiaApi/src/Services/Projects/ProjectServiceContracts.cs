using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Raises an early scheduler pass after something a project depends on changed.
/// </summary>
public interface IProjectSchedulerWakeSignal
{
    void Wake(Guid projectId, ProjectSchedulerWakeReason reason);
}

/// <summary>
/// The scheduler's side of the wake signal: waits for a wake or the next periodic pass.
/// </summary>
public interface IProjectSchedulerSignal
{
    /// <summary>Returns true when woken, false when the timeout passed first.</summary>
    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct);
}

/// <summary>
/// Starts the sequence for a reserved project execution.
/// </summary>
public interface IProjectAcquisitionLauncher
{
    Task<ProjectAcquisitionLaunchResult> LaunchAsync(
        ProjectAllocationReservation reservation,
        CancellationToken ct = default);
}

/// <summary>
/// Reserves the next frames a telescope should capture as a new project execution.
/// </summary>
public interface IProjectAllocationService
{
    Task<ProjectAllocationReservation> ReserveNextAsync(
        Guid telescopeId,
        DateTimeOffset now,
        CancellationToken ct = default);
}

public interface IProjectAssignmentReadinessService
{
    Task<ProjectAssignmentReadiness> EvaluateAsync(
        Guid assignmentId,
        Guid targetId,
        ProjectReadinessMode mode,
        IReadOnlyDictionary<Guid, int>? requestedFrames = null,
        CancellationToken ct = default);
}

public interface IProjectExecutionStopService
{
    Task<ProjectStopRequestResult> RequestAsync(
        Guid executionId,
        string reasonCode,
        string message,
        CancellationToken ct = default);
}

public interface IProjectRandomSource
{
    /// <summary>Returns a value in [0, 1).</summary>
    double NextUnit();
}

/// <summary>
/// Cached discovery of what a telescope's controller can do for Projects.
/// </summary>
public interface IProjectRigCapabilityProbe
{
    Task<RigOperationVerdict> ProbeOperationAsync(
        SequencerRunContext rig,
        string operationId,
        CancellationToken ct = default);

    Task<ProjectFilterListVerdict> GetFilterNamesAsync(SequencerRunContext rig, CancellationToken ct = default);

    void InvalidateController(Guid controllerId);
}
