/*
 * Moves a project execution to a terminal status, releases the unfinished frames of its goals,
 * then saves, invalidates the project's progress and, when events exist, emits an
 * execution-changed event. A call on an execution that is already terminal changes nothing and
 * reports Changed as false along with the current released-frame total.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectExecutionFinalizer(
    IxvoRiaDbContext db,
    IProjectProgressInvalidator invalidator,
    TimeProvider timeProvider,
    ProjectEvents? events = null)
{
    public async Task<ProjectExecutionFinalizationResult> FinalizeAsync(
        Guid executionId,
        ProjectExecutionOutcome outcome,
        string? errorMessage = null,
        CancellationToken ct = default)
    {
        var execution = await db.ProjectExecutions.Include(x => x.Goals)
            .SingleOrDefaultAsync(x => x.Id == executionId, ct)
            ?? throw new KeyNotFoundException($"Project execution '{executionId}' was not found.");

        // Terminal statuses make a repeated finalize return the stored status without touching
        // EndedAt or the error message.
        if (execution.Status is ProjectExecutionStatus.Succeeded
            or ProjectExecutionStatus.Failed or ProjectExecutionStatus.Canceled or ProjectExecutionStatus.Preempted)
        {
            return new ProjectExecutionFinalizationResult(
                execution.Id,
                execution.Status,
                execution.Goals.Sum(x => x.ReleasedFrames),
                false);
        }

        // Released frames are those planned but not captured, floored at zero: planned 10 and
        // captured 4 gives 6, while planned 10 and captured 12 gives 0.
        foreach (var goal in execution.Goals)
            goal.ReleasedFrames = Math.Max(0, goal.PlannedFrames - goal.CapturedFrames);

        // A success after a stop request counts as Preempted.
        execution.Status = outcome switch
        {
            ProjectExecutionOutcome.Succeeded => execution.StopRequestedAt is null
                ? ProjectExecutionStatus.Succeeded
                : ProjectExecutionStatus.Preempted,
            ProjectExecutionOutcome.Failed => ProjectExecutionStatus.Failed,
            ProjectExecutionOutcome.Canceled => ProjectExecutionStatus.Canceled,
            _ => throw new ArgumentOutOfRangeException(nameof(outcome))
        };

        execution.EndedAt = timeProvider.GetUtcNow();
        // A blank message keeps any earlier error, and otherwise the trimmed text is cut to at
        // most 4000 characters.
        execution.ErrorMessage = string.IsNullOrWhiteSpace(errorMessage)
            ? execution.ErrorMessage
            : errorMessage.Trim()[..Math.Min(errorMessage.Trim().Length, 4000)];

        // Saving first means the event's fresh scope reads the new status.
        await db.SaveChangesAsync(ct);
        await invalidator.InvalidateAsync(execution.ProjectId, ct);

        if (events is not null)
            await events.EmitExecutionChangedAsync(execution.Id, ct);

        return new ProjectExecutionFinalizationResult(
            execution.Id,
            execution.Status,
            execution.Goals.Sum(x => x.ReleasedFrames),
            true);
    }
}

/// <summary>
/// Changed is true only when this call made the transition.
/// </summary>
public sealed record ProjectExecutionFinalizationResult(
    Guid ExecutionId,
    ProjectExecutionStatus Status,
    int ReleasedFrames,
    bool Changed);
