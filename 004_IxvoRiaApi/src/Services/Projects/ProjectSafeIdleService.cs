/*
 * Decides, one rig at a time, whether to launch the telescope's Stand down procedure after Project
 * executions or after a failed automatic Get ready. EvaluateAsync walks the scheduler snapshot and
 * pairs each rig with its earlier decision. EvaluateRigAsync then runs a chain of early returns:
 * ownership, authorization, time since the last finished work, grace window, pending candidates
 * and an earlier safe-idle run. Only a rig that passes every check reaches the launcher. Database
 * reads use no tracking, so the launcher call is the only step here that can act on the rig.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Procedures;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectSafeIdleService(
    IxvoRiaDbContext db,
    ITelescopeProcedureLauncher launcher,
    TelescopeProcedureResolver procedures,
    TimeProvider timeProvider)
{
    /// <summary>A refused launch is retried, but not in a tight evaluator loop.</summary>
    public static readonly TimeSpan RefusedLaunchRetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Runs the telescope's Stand down procedure now, for an operator's explicit stand-down.
    /// </summary>
    public Task<TelescopeProcedureLaunchResult> StandDownAsync(Guid telescopeId, CancellationToken ct = default)
        => launcher.LaunchAsync(telescopeId, TelescopeProcedureEvent.StandDown, null, ct);

    /// <summary>
    /// Evaluates the frozen Project scheduler snapshot in ascending rig order. The caller owns the
    /// snapshot and locks; this method may create safe-idle rows but never changes Project statuses.
    /// </summary>
    public async Task<IReadOnlyList<ProjectSafeIdleDecision>> EvaluateAsync(
        ProjectSchedulerSnapshot scheduler,
        IReadOnlyList<ProjectSafeIdleDecision>? previous = null,
        CancellationToken ct = default)
    {
        var decisions = new List<ProjectSafeIdleDecision>();
        // Rigs run in ascending telescope id order and one after another, so launches happen in a
        // repeatable order and the shared DbContext is never used concurrently. If earlier
        // decisions hold more than one entry for a telescope, FirstOrDefault picks the first.
        foreach (var rig in scheduler.Rigs.OrderBy(x => x.TelescopeId))
            decisions.Add(await EvaluateRigAsync(
                rig,
                previous?.FirstOrDefault(x => x.TelescopeId == rig.TelescopeId),
                ct));
        return decisions;
    }

    private async Task<ProjectSafeIdleDecision> EvaluateRigAsync(
        ProjectRigSchedulerSnapshot rig,
        ProjectSafeIdleDecision? previous,
        CancellationToken ct)
    {
        // Despite its name, this builds every decision kind, including Started and Failed, always
        // for the current rig.
        ProjectSafeIdleDecision Skip(
            ProjectSafeIdleDecisionKind kind,
            Guid? assignmentId,
            string? procedure,
            string summary,
            DateTimeOffset? next = null,
            Guid? instance = null)
            => new(rig.TelescopeId, kind, assignmentId, procedure, next, instance, summary);

        // Refusals are returned as a timestamped decision instead of being queued or thrown.
        async Task<ProjectSafeIdleDecision> StandDownAsync(
            Guid? sourceAssignmentId,
            (string? name, string? error) standDown,
            string startedSummary)
        {
            var now = timeProvider.GetUtcNow();
            // A Failed decision with a retry time still in the future is handed back unchanged,
            // which limits launch attempts to one per RefusedLaunchRetryDelay. Example: a failure
            // at 10:00 gives a retry time of 10:05. At 10:03 the old decision is returned, and at
            // 10:05 the launch is tried again because the comparison is strict.
            if (previous is not null && previous.Kind == ProjectSafeIdleDecisionKind.Failed &&
                previous.NextEvaluationAt is { } retryAt &&
                retryAt > now)
                return previous;

            // If the procedure could not be resolved, the result is Failed with no procedure name
            // and a retry time, and the launcher is never called.
            if (standDown.error is not null)
                return Skip(ProjectSafeIdleDecisionKind.Failed, sourceAssignmentId, null,
                    standDown.error, now + RefusedLaunchRetryDelay);

            var result = await launcher.LaunchAsync(rig.TelescopeId, TelescopeProcedureEvent.StandDown,
                null, ct);
            if (result.Started)
                return Skip(ProjectSafeIdleDecisionKind.Started, sourceAssignmentId, standDown.name,
                    startedSummary, instance: result.SequenceInstanceId);
            // A busy rig or definition becomes Interrupted with no retry time, so the next
            // evaluation starts again from the ownership checks rather than waiting.
            if (result.FailureCode is "RigBusy" or "DefinitionBusy")
                return Skip(ProjectSafeIdleDecisionKind.Interrupted, sourceAssignmentId, standDown.name,
                    "A manual or Project owner claimed the rig before safe idle could start.");
            return Skip(ProjectSafeIdleDecisionKind.Failed, sourceAssignmentId, standDown.name,
                result.Message ?? "Project safe idle could not start.",
                now + RefusedLaunchRetryDelay);
        }

        // Any owner, a winning Project, or an action that starts with "Started:" or
        // "GetReadyStarted:" (ordinal match) means the rig already has work, so nothing is
        // launched.
        if (rig.Owner.Kind != ProjectRigOwnerKind.Free || rig.WinnerProjectId is not null
            || rig.Actions.Any(x => x.StartsWith("Started:", StringComparison.Ordinal)
                || x.StartsWith("GetReadyStarted:", StringComparison.Ordinal)))
            return Skip(ProjectSafeIdleDecisionKind.Skipped, null, null, "The rig is owned or has Project work ready.");

        var telescope = await db.Telescopes
            .AsNoTracking()
            .Include(x => x.TelescopeController)
            .SingleOrDefaultAsync(x => x.Id == rig.TelescopeId, ct);
        // The automatic Get ready outcome is loaded before the authorization check because a
        // failed run can still require a stand-down on a rig that is not authorized.
        var automatic = telescope is null ? null : await AutomaticGetReadyAsync(telescope, ct);

        // Derive the machine's current authorization. This remains a Skipped tick, not a durable
        // configuration refusal, so equipment availability can change without another observer hop.
        if (telescope is null || !ProjectTelescopeAuthorization.IsReady(telescope, telescope.TelescopeController))
        {
            // On an unauthorized or missing telescope, the only path to a launch is a failed
            // automatic Get ready that still owes a stand-down. Every other case is a plain
            // Skipped.
            var failedGetReady = telescope is not null && automatic is not null && automatic.Failed
                && await OwedAfterFailedGetReadyAsync(telescope, automatic, ct);
            if (!failedGetReady)
                return Skip(ProjectSafeIdleDecisionKind.Skipped, null, null,
                    "Project automation is not authorized for this online session.");

            // This stand-down is not tied to any Project assignment, so no source assignment is
            // recorded.
            var (sourceAssignmentId, standDown) = (null as Guid?, await DescribeProcedureAsync(rig.TelescopeId, ct));
            return await StandDownAsync(
                sourceAssignmentId,
                standDown,
                "Stand down started: the automatic Get ready failed and left the rig open.");
        }

        // A resolution error comes back as targetFault and is only acted on in StandDownAsync,
        // after the timing checks have passed. Here telescope is non-null because the branch above
        // returns otherwise.
        var (procedure, targetFault) = await DescribeProcedureAsync(rig.TelescopeId, ct);

        // The transition path owns stand-down duration. The scheduler owns hard ownership and
        // camera-busy checks, so neither its immediate-stand-down rule nor the short hardware-fault
        // grace applies here. Project safe idle therefore waits one authored night-window duration
        // after the rig's most recent Project or automatic Get ready work.
        var grace = TimeSpan.FromMinutes(telescope.EndOfNightGraceMinutes);
        // Finds the most recent terminal execution on an assignment that touched this rig. A
        // missing EndedAt falls back to CreatedAt, and Id breaks ties so the pick is
        // deterministic. EndOfNightGraceMinutes above is read as whole minutes.
        var latest = await db.ProjectExecutions
            .AsNoTracking()
            .Where(x => x.Assignment.TelescopeId == rig.TelescopeId
                && x.Assignment.AutomationTouchedRig
                && (x.Status == ProjectExecutionStatus.Succeeded || x.Status == ProjectExecutionStatus.Failed
                    || x.Status == ProjectExecutionStatus.Canceled
                    || x.Status == ProjectExecutionStatus.Preempted))
            .OrderByDescending(x => x.EndedAt ?? x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Select(x => new { x.AssignmentId, FinishedAt = x.EndedAt ?? x.CreatedAt })
            .FirstOrDefaultAsync(ct);
        Guid? assignment = latest?.AssignmentId;
        DateTimeOffset? finished = latest?.FinishedAt;
        // A later automatic Get ready replaces the Project execution as the reference point and
        // clears the assignment. Example: an execution ended at 22:00 and the automatic run
        // finished at 22:30, so finished becomes 22:30 with no assignment.
        if (automatic is not null && (finished is null || automatic.FinishedAt > finished.Value))
        {
            assignment = null;
            finished = automatic.FinishedAt;
        }
        if (finished is null)
            return Skip(ProjectSafeIdleDecisionKind.Skipped, null, null, "Projects have not controlled this rig.");

        var now = timeProvider.GetUtcNow();
        // Example: finished at 22:30 with a 30-minute grace gives 23:00. Before then the decision
        // is Waiting, with 23:00 as its next evaluation time.
        var eligibleAt = finished.Value + grace;
        if (now < eligibleAt)
            return Skip(ProjectSafeIdleDecisionKind.Waiting, assignment, procedure, $"Safe idle waits until {eligibleAt:O}.", eligibleAt);

        var graceEnd = now + grace;
        // Looks for the earliest candidate re-evaluation strictly after now and no later than now
        // plus grace. Min over nullable values skips nulls and returns null for an empty sequence,
        // so "no candidates" falls through to the next check.
        var pending = rig.Candidates.Select(x => x.NextEvaluationAt)
            .Where(x => x is not null && x > now && x <= graceEnd)
            .Min();
        if (pending is not null)
            return Skip(ProjectSafeIdleDecisionKind.ProjectPending, assignment, procedure, $"A Project may become eligible at {pending:O}.", pending);

        var lastSafeIdle = await db.SequenceInstances
            .AsNoTracking()
            .Where(x => x.TelescopeId == rig.TelescopeId && x.Origin == SequenceInstanceOrigin.ProjectSafeIdle)
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => (DateTimeOffset?)x.CreatedAt)
            .FirstOrDefaultAsync(ct);
        // A safe-idle instance created at or after the reference finish time (equal counts) means
        // the stand-down already happened, so it is not repeated.
        if (lastSafeIdle is not null && lastSafeIdle.Value >= finished.Value)
            return Skip(ProjectSafeIdleDecisionKind.AlreadyIdle, assignment, procedure, "Safe idle has already run since the most recent Project execution.");
        return await StandDownAsync(assignment, (procedure, targetFault), "Project safe idle started.");
    }

    /// <summary>
    /// FinishedAt falls back to CreatedAt when the run has no completion time. Failed is true only
    /// for the Failed status, not for other terminal statuses.
    /// </summary>
    private sealed record AutomaticGetReady(DateTimeOffset CreatedAt, DateTimeOffset FinishedAt, bool Failed);

    private async Task<(string? procedure, string? targetFault)> DescribeProcedureAsync(Guid telescopeId, CancellationToken ct)
    {
        try
        {
            // Only InvalidOperationException is turned into a fault message. Any other exception
            // propagates to the caller of EvaluateAsync.
            var resolved = await procedures.ResolveAsync(telescopeId, TelescopeProcedureEvent.StandDown, ct);
            return (TelescopeProcedureSummary.Describe(resolved), null);
        }
        catch (InvalidOperationException ex) { return (null, ex.Message); }
    }

    /// <summary>
    /// Returns the outcome of the rig's automatic Get-ready run once that run has reached a
    /// terminal status.
    /// </summary>
    private async Task<AutomaticGetReady?> AutomaticGetReadyAsync(Telescope telescope, CancellationToken ct)
    {
        // Returns null when there is no recorded automatic run, when the row is missing, or when
        // the run is not yet terminal. A running Get ready therefore never moves the reference
        // finish time.
        if (telescope.AutomaticGetReadyInstanceId is not { } runId) return null;
        var run = await db.SequenceInstances.AsNoTracking().Where(x => x.Id == runId)
            .Select(x => new { x.Status, x.CreatedAt, x.CompletedAt }).SingleOrDefaultAsync(ct);
        return run is not null && SequenceInstanceStatuses.IsTerminal(run.Status)
            ? new AutomaticGetReady(run.CreatedAt, run.CompletedAt ?? run.CreatedAt, run.Status == SequenceInstanceStatus.Failed)
            : null;
    }

    /// <summary>
    /// A failed automatic Get-ready still owes a stand-down when no explicit Get-ready is pending,
    /// the controller came online after that run was created, and no safe idle has started since.
    /// </summary>
    private async Task<bool> OwedAfterFailedGetReadyAsync(
        Telescope telescope, AutomaticGetReady automatic, CancellationToken ct)
    {
        // An explicit Get ready that is still pending takes precedence, so the failed automatic
        // run owes nothing.
        if (telescope.GetReadyInstanceId is not null) return false;
        var controller = telescope.TelescopeController;
        // The controller must be online and must have come online strictly after the automatic run
        // was created. An online time equal to or earlier than the run's creation returns false.
        if (controller is null || !TelescopeOnlineStatus.IsOnline(telescope, controller) ||
            controller.OnlineSince is not { } onlineSince || onlineSince <= automatic.CreatedAt) return false;

        var responsibilityStartedAt = await db.SequenceInstances.AsNoTracking()
            .Where(x => x.TelescopeId == telescope.Id && x.Origin == SequenceInstanceOrigin.ProjectSafeIdle)
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => (DateTimeOffset?)x.CreatedAt)
            .FirstOrDefaultAsync(ct);
        // The stand-down is owed when no safe idle has ever run on this telescope, or when the
        // latest one was created before the failed automatic run.
        return responsibilityStartedAt is null || responsibilityStartedAt.Value < automatic.CreatedAt;
    }
}
