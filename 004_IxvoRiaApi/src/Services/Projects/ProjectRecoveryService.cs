/*
 * Closes out or restarts project executions left in an active status, but only while project
 * availability reports Offline. ReconcileAsync lists the ids of active executions oldest first and
 * passes each one to ReconcileOneAsync. ReconcileOneAsync reloads the execution and does one of
 * three things: it finalizes the execution through the finalizer, leaves it to a live sequence
 * run, or relaunches a bare reservation through the launcher. Executions are handled one at a time
 * on the shared database context, and the per-outcome tallies become a ProjectRecoveryResult.
 */
using System.Linq.Expressions;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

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
    /// <summary>
    /// Only executions in one of these statuses are picked up; EF Core turns the Contains check
    /// into an SQL IN filter.
    /// </summary>
    private static readonly ProjectExecutionStatus[] ActiveStatuses =
    [
        ProjectExecutionStatus.Reserved,
        ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running,
        ProjectExecutionStatus.StopRequested
    ];

    public async Task<ProjectRecoveryResult> ReconcileAsync(CancellationToken ct = default)
    {
        // Any availability state other than Offline returns an all-zero result without querying
        // executions.
        if (availability.Current.State != ProjectsAvailabilityState.Offline)
            return new(0, 0, 0, 0, 0, 0);

        // Only ids are loaded up front; each row is re-read later, so every decision sees its
        // current state.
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
            // Cancellation is checked between executions, so work already done stays applied and
            // the method throws instead of returning partial counts.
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
        // The total is the listed id count, including vanished rows that returned None; with five
        // ids and one removed, the total is 5 while the tallies sum to 4.
        return new(ids.Count, launched, running, finalized, stopping, failed);
    }

    /// <summary>
    /// Checks run in order: a stop request comes first, then an attached sequence run decides, and
    /// only a plain reservation may be launched.
    /// </summary>
    private async Task<RecoveryOutcome> ReconcileOneAsync(Guid executionId, CancellationToken ct)
    {
        // Executions with no sequence instance read its status and error as null.
        var row = await db.ProjectExecutions.AsNoTracking().Where(x => x.Id == executionId)
            .Select(x => new RecoveryRow(x.Id, x.ProjectId, x.TargetId, x.AssignmentId,
                x.Assignment.TelescopeId, x.Status, x.PlannedRequestJson,
                x.SequenceInstance == null ? null : x.SequenceInstance.Id,
                x.SequenceInstance == null ? null : x.SequenceInstance.Status,
                x.SequenceInstance == null ? null : x.SequenceInstance.ErrorMessage))
            .FirstOrDefaultAsync(ct);
        // The execution may have been removed since the ids were listed; it is skipped and
        // counted nowhere.
        if (row == null)
            return RecoveryOutcome.None;

        if (row.Status == ProjectExecutionStatus.StopRequested)
        {
            // A stop was requested before the restart, so the run is closed out rather than
            // relaunched.
            await finalizer.FinalizeAsync(executionId, ProjectExecutionOutcome.Canceled, null, ct);
            return RecoveryOutcome.Finalized;
        }

        if (row.SequenceInstanceId != null)
        {
            // A sequence still pending, running or paused is resumed by the sequence runner; the
            // execution follows it.
            if (row.SequenceStatus is SequenceInstanceStatus.Pending or SequenceInstanceStatus.Running
                or SequenceInstanceStatus.Paused)
                return RecoveryOutcome.Running;
            // Any sequence status other than Succeeded or Canceled finalizes the execution as
            // Failed.
            var outcome = row.SequenceStatus switch
            {
                SequenceInstanceStatus.Succeeded => ProjectExecutionOutcome.Succeeded,
                SequenceInstanceStatus.Canceled => ProjectExecutionOutcome.Canceled,
                _ => ProjectExecutionOutcome.Failed
            };
            // The sequence's own error message, which may be null, becomes the finalization
            // message.
            await finalizer.FinalizeAsync(executionId, outcome, row.SequenceError, ct);
            return RecoveryOutcome.Finalized;
        }

        // A reservation that never launched is launched now; any later status without a sequence
        // run has nothing left that could finish it.
        if (row.Status != ProjectExecutionStatus.Reserved)
        {
            await finalizer.FinalizeAsync(executionId, ProjectExecutionOutcome.Failed,
                "Project launch recovery found no sequence run for this execution.", ct);
            return RecoveryOutcome.Failed;
        }
        try
        {
            // The reservation is rebuilt from the stored row; a launch reporting not started
            // counts as Failed and is not finalized here.
            var launch = await launcher.LaunchAsync(new ProjectAllocationReservation(
                executionId, row.TargetId, row.AssignmentId, row.TelescopeId, null, row.PlannedRequestJson, row.ProjectId), ct);
            return launch.Started ? RecoveryOutcome.Launched : RecoveryOutcome.Failed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; a cancellation exception from any other
            // source reaches the general handler and finalizes the execution as Failed.
            throw;
        }
        catch (Exception ex)
        {
            // The exception is logged and its message recorded, and the loop then goes on to the
            // remaining executions.
            logger.LogError(ex,
                "Project launch recovery failed for execution {ExecutionId}.", executionId);
            await finalizer.FinalizeAsync(executionId, ProjectExecutionOutcome.Failed, ex.Message, ct);
            return RecoveryOutcome.Failed;
        }
    }

    private sealed record RecoveryRow(
        Guid Id, Guid ProjectId, Guid TargetId, Guid AssignmentId, Guid TelescopeId,
        ProjectExecutionStatus Status, string PlannedRequestJson, Guid? SequenceInstanceId,
        SequenceInstanceStatus? SequenceStatus, string? SequenceError);

    /// <summary>
    /// None is returned for vanished executions and matches no tally case.
    /// </summary>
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
