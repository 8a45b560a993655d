using System.Linq.Expressions;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Reconciles project executions left active when the service stopped, finalizing, stopping or
/// relaunching each one.
/// </summary>
public sealed class ProjectRecoveryService(
    IxvoRiaDbContext db,
    IProjectAcquisitionLauncher launcher,
    IProjectExecutionStopService stops,
    ProjectExecutionFinalizer finalizer,
    ProjectRetryPolicy retries,
    IProjectsAvailability availability,
    ILogger<ProjectRecoveryService> logger,
    ProjectEvents? events = null)
{
    private static readonly ProjectExecutionStatus[] ActiveStatuses =
    [
        ProjectExecutionStatus.Reserved,
        ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running,
        ProjectExecutionStatus.StopRequested
    ];

    public async Task<ProjectRecoveryResult> ReconcileAsync(CancellationToken ct = default)
    {
        // Recovery runs only while projects are offline; in any other state it does nothing and
        // reports all counts as zero.
        if (availability.Current.State != ProjectsAvailabilityState.Offline)
            return new(0, 0, 0, 0, 0);

        // Only ids are loaded and each execution is read again on its own, so a run changed while
        // earlier ones were reconciled is seen in its current state. Oldest runs come first.
        var ids = await db.ProjectExecutions
            .Where(x => ActiveStatuses.Contains(x.Status))
            .OrderBy(x => x.CreatedAt)
            .Select(x => x.Id)
            .ToListAsync(ct);
        var launched = 0;
        var running = 0;
        var finalized = 0;
        var stopping = 0;
        var failed = 0;
        foreach (var id in ids)
        {
            // Cancellation is checked between executions, so one already in progress is finished
            // before the loop stops.
            ct.ThrowIfCancellationRequested();
            var outcome = await ReconcileOneAsync(id, ct);
            switch (outcome)
            {
                case RecoveryOutcome.Launched: launched++; break;
                case RecoveryOutcome.Running: running++; break;
                case RecoveryOutcome.Finalized: finalized++; break;
                case RecoveryOutcome.StopRequested: stopping++; break;
                case RecoveryOutcome.Failed: failed++; break;
            }
        }
        return new(launched, running, finalized, stopping, failed);
    }

    private async Task<RecoveryOutcome> ReconcileOneAsync(Guid executionId, CancellationToken ct)
    {
        // The left join keeps executions with no sequence instance row; their sequence status and
        // error are then null.
        var row = await db.ProjectExecutions.Where(x => x.Id == executionId)
            .Join(db.ProjectAcquisitionAssignments, e => e.AssignmentId, a => a.Id,
                (e, a) => new RecoveryRow(e.Id, e.ProjectId, e.TargetId, e.AssignmentId,
                    a.TelescopeId, e.Status, e.PlannedRequestJson, e.SequenceInstanceId, null, null))
            .GroupJoin(db.SequenceInstances, e => e.SequenceInstanceId, s => s.Id,
                (e, s) => new { e, s })
            .SelectMany(x => x.s.DefaultIfEmpty(),
                (x, s) => new RecoveryRow(x.e.Id, x.e.ProjectId, x.e.TargetId, x.e.AssignmentId,
                    x.e.TelescopeId, x.e.Status, x.e.PlannedRequestJson, x.e.SequenceInstanceId,
                    s != null ? s.Status : null, s != null ? s.ErrorMessage : null))
            .FirstOrDefaultAsync(ct);
        // The execution may have been removed or become unreadable since the ids were listed; it
        // is skipped and counted nowhere.
        if (row == null)
            return RecoveryOutcome.None;

        if (row.Status == ProjectExecutionStatus.StopRequested)
        {
            // A stop was requested before the restart, so the run is closed out rather than
            // relaunched: partial if any frame was captured, otherwise cancelled.
            var outcome = ProjectCapturePlanCodec.CapturedFrameCount(row.PlannedRequestJson) > 0
                ? ProjectExecutionOutcome.Partial : ProjectExecutionOutcome.Cancelled;
            var finalization = await finalizer.FinalizeAsync(new(executionId, outcome), ct);
            if (finalization.AssignmentId != null && finalization.NewExecutionStatus != null)
                events?.NotifyAssignment(finalization.AssignmentId.Value);
            events?.NotifyExecution(executionId);
            return RecoveryOutcome.Finalized;
        }
        if (!ProjectCapturePlanCodec.IsWorkflow(row.PlannedRequestJson))
        {
            if (row.SequenceInstanceId != null)
            {
                var instanceId = row.SequenceInstanceId.Value;
                // A sequence still marked pending or running is asked to stop. When no live task
                // holds it, the instance is reconciled as stale and marked failed, and it is then
                // finalized below.
                if (row.SequenceStatus is SequenceInstanceStatus.Pending or SequenceInstanceStatus.Running)
                {
                    try
                    {
                        await stops.RequestByInstanceIdAsync(instanceId, ct);
                        return RecoveryOutcome.StopRequested;
                    }
                    catch (KeyNotFoundException)
                    {
                        try
                        {
                            await stops.ReconcileStaleInstanceAsync(instanceId, ct);
                        }
                        catch (InvalidOperationException)
                        {
                            // The stale check refused, so the instance is taken to be still
                            // running and is left alone.
                            return RecoveryOutcome.Running;
                        }
                        await db.SequenceInstances.Where(x => x.Id == instanceId)
                            .ExecuteUpdateAsync(setters => setters
                                .SetProperty(x => x.Status, SequenceInstanceStatus.Failed)
                                .SetProperty(x => x.ErrorMessage,
                                    "Project launch recovery found no durable sequence task lease.")
                                .SetProperty(x => x.CompletedAt, DateTimeOffset.UtcNow), ct);
                    }
                }
                // The status read earlier is used, so an instance marked failed just above is
                // still matched here by its old status and falls to the default, Failed.
                var outcome = row.SequenceStatus switch
                {
                    SequenceInstanceStatus.Completed => ProjectExecutionOutcome.Completed,
                    SequenceInstanceStatus.Interrupted => ProjectExecutionOutcome.Partial,
                    SequenceInstanceStatus.Failed when string.Equals("Cancelled", row.SequenceError,
                        StringComparison.OrdinalIgnoreCase) => ProjectExecutionOutcome.Cancelled,
                    SequenceInstanceStatus.Failed => ProjectExecutionOutcome.Failed,
                    _ => ProjectExecutionOutcome.Failed
                };
                var result = await finalizer.FinalizeAsync(new(executionId, outcome), ct);
                if (result.AssignmentId != null && result.NewExecutionStatus != null)
                    events?.NotifyAssignment(result.AssignmentId.Value);
                events?.NotifyExecution(executionId);
                return RecoveryOutcome.Finalized;
            }
        }
        else
        {
            var plan = ProjectCapturePlanCodec.DecodeWorkflow(row.PlannedRequestJson);
            // Workflow plans with a required forecast are moved to Running before relaunch.
            if (plan.RequiredForecast != null)
            {
                await db.ProjectExecutions.Where(x => x.Id == executionId)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(
                        x => x.Status, ProjectExecutionStatus.Running),
                        ct);
            }
        }

        // Reached by workflow runs and by non-workflow runs with no sequence instance.
        try
        {
            await launcher.LaunchExistingAsync(executionId, ct);
            return RecoveryOutcome.Launched;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Project launch recovery failed for execution {ExecutionId}.", executionId);
            var workflowPlan = ProjectCapturePlanCodec.IsWorkflow(row.PlannedRequestJson);
            // A workflow run that has reached the retry limit ends as cancelled. Other failures
            // end as blocked for invalid operation or argument errors, otherwise as failed.
            var terminalNow = workflowPlan &&
                await retries.HasMaximumAttemptsAsync(executionId, ct);
            var result = await finalizer.FinalizeAsync(new(executionId,
                terminalNow ? ProjectExecutionOutcome.Cancelled :
                    ex is InvalidOperationException or ArgumentException
                    ? ProjectExecutionOutcome.Blocked : ProjectExecutionOutcome.Failed,
                null, ex.Message, terminalNow), ct);
            events?.NotifyExecution(executionId);
            // Backoff is recorded only for workflow runs still under the limit whose finalization
            // left a terminal status.
            if (workflowPlan && result.AssignmentId is Guid backoffAssignmentId &&
                !terminalNow && result.NewExecutionStatus is { } newExecutionStatus &&
                ProjectExecutionStatusMap.IsTerminal(newExecutionStatus))
            {
                var failureBackoff = await retries.RecordExecutionFailureAsync(new(
                    backoffAssignmentId, executionId, result.Outcome ==
                        ProjectExecutionOutcome.Orphaned ? "Orphaned" : "Failed",
                    ex.Message, result.Outcome ==
                        ProjectExecutionOutcome.Orphaned ? "Orphaned" : "Failed"), ct);
                events?.NotifyBackoff(failureBackoff);
                // The assignment is notified when the backoff paused it for failures.
                if (failureBackoff.FailurePausedAt != null)
                    events?.NotifyAssignment(backoffAssignmentId);
            }
            if (result.AssignmentId != null && result.NewExecutionStatus != null)
                events?.NotifyAssignment(result.AssignmentId.Value);
            return RecoveryOutcome.Failed;
        }
    }

    private sealed record RecoveryRow(
        Guid Id, Guid ProjectId, Guid TargetId, Guid AssignmentId, Guid TelescopeId,
        ProjectExecutionStatus Status, string PlannedRequestJson, Guid? SequenceInstanceId,
        SequenceInstanceStatus? SequenceStatus, string? SequenceError);

    private enum RecoveryOutcome
    {
        None,
        Launched,
        Running,
        Finalized,
        StopRequested,
        Failed
    }
}
