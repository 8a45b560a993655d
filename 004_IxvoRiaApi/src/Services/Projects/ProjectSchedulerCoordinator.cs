/*
 * Runs one scheduling pass for Projects automation across telescopes and returns a snapshot of
 * what it saw and did. It gathers the telescopes that have enabled assignments on online
 * controllers, or a running execution with frames still outstanding, and evaluates each one in
 * turn. For each telescope it checks every assignment-target pair against project status, retry
 * backoff, allocatable goals and the readiness service, then picks the best eligible candidate. A
 * running execution that has lost eligibility, or been outranked by another project, is asked to
 * stop. Only telescopes left with no current execution and a winner go through the optional Get
 * Ready gate, a reservation and a launch.
 */
using Microsoft.EntityFrameworkCore;

using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Procedures;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectSchedulerCoordinator(
    IxvoRiaDbContext db,
    ProjectProgressService progress,
    IProjectAssignmentReadinessService readiness,
    IProjectAllocationService allocations,
    IProjectAcquisitionLauncher launcher,
    IProjectExecutionStopService stops,
    IProjectsAvailability availability,
    TimeProvider timeProvider,
    ILogger<ProjectSchedulerCoordinator> logger,
    AutomaticGetReadyService? getReady = null)
{
    /// <summary>
    /// Back-off used for retryable readiness problems and readiness exceptions. It is also the
    /// window within which a pending retry with zero recorded failures is still honoured by
    /// EvaluateCandidateAsync and left alone by DeferUnknownAsync.
    /// </summary>
    private static readonly TimeSpan UnknownRetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Evaluates every rig before any reservation or launch, so the second loop works on a complete
    /// rig list built from one timestamp.
    /// </summary>
    public async Task<ProjectSchedulerSnapshot> EvaluateAllAsync(CancellationToken ct = default)
    {
        // Captured once and reused for every rig, candidate, retry check and reservation in this
        // pass.
        var now = timeProvider.GetUtcNow();
        List<Guid> telescopeIds;
        try
        {
            // Telescopes with at least one enabled assignment whose controller is present and
            // online.
            telescopeIds = await db.ProjectTelescopeAssignments
                .Where(x => x.IsEnabled)
                .Join(db.Telescopes.Where(x => x.TelescopeController != null && x.TelescopeController.IsOnline),
                    assignment => assignment.TelescopeId,
                    telescope => telescope.Id,
                    (assignment, _) => assignment.TelescopeId)
                .Distinct()
                .ToListAsync(ct);

            // Telescopes whose Running or StopRequested execution still has unfinished frames on
            // some goal, even if the controller is offline or the assignment was disabled, so such
            // an execution is still evaluated and can be asked to stop. Example: planned 10,
            // captured 6, released 4 leaves 0, so that goal does not count.
            var recoverableTelescopeIds = await db.ProjectExecutionGoals
                .Where(x => x.PlannedFrames - x.CapturedFrames - x.ReleasedFrames > 0)
                .Join(db.ProjectExecutions.Where(x => x.Status == ProjectExecutionStatus.Running
                         || x.Status == ProjectExecutionStatus.StopRequested),
                    goal => goal.ExecutionId,
                    execution => execution.Id,
                    (_, execution) => execution.Assignment.TelescopeId)
                .Join(db.Telescopes,
                    telescopeId => telescopeId,
                    telescope => telescope.Id,
                    (telescopeId, _) => telescopeId)
                .Distinct()
                .ToListAsync(ct);

            // Union already drops duplicates; the result is the set of telescopes evaluated this
            // pass.
            telescopeIds = telescopeIds
                .Union(recoverableTelescopeIds)
                .Distinct()
                .ToList();
        }
        catch (Exception ex)
        {
            // If the telescope list cannot be read, the pass returns an empty snapshot instead of
            // throwing.
            logger.LogWarning(ex, "Failed to enumerate assigned telescopes");
            return new ProjectSchedulerSnapshot(now, []);
        }

        var rigs = new List<RigWork>();
        // Rigs are evaluated one at a time in Guid order because they share one DbContext, which
        // does not support concurrent operations.
        foreach (var telescopeId in telescopeIds.OrderBy(x => x))
        {
            // EvaluateRigAsync catches its own failures and returns a failed rig, so one bad
            // telescope does not stop the others.
            rigs.Add(await EvaluateRigAsync(telescopeId, now, ct));
        }

        // Only rigs still Free with a winner reach reservation. Owned or Stopping rigs are
        // skipped, and so are failed rigs, which have no winner.
        foreach (var rig in rigs
                     .Where(x => x.Owner.Kind == ProjectRigOwnerKind.Free && x.Winner is not null)
                     .OrderBy(x => x.TelescopeId))
        {
            var telescopeId = rig.TelescopeId;
            try
            {
                // Get Ready is an optional dependency; without it, reservation goes straight
                // ahead.
                if (getReady is not null)
                {
                    var automaticGetReady = await getReady.BeforeProjectWorkAsync(
                        telescopeId,
                        ct);

                    // While Get Ready runs or has just failed, reservation waits for a later pass.
                    if (!automaticGetReady.MayStartProjectWork)
                    {
                        // The rig keeps its winner in the snapshot but stays Free with a waiting
                        // message, and no reservation is attempted this pass.
                        rig.Actions.Add("GetReadySettingsApplied");
                        rig.Owner = new ProjectRigOwnerSnapshot(
                            ProjectRigOwnerKind.Free,
                            telescopeId,
                            null,
                            null,
                            null,
                            "Waiting for automatic Get Ready settings to be applied.");
                        continue;
                    }
                }

                // Reservation uses the same timestamp as the evaluation. A failed reservation is
                // only recorded as an action, and the rig is left as evaluated.
                var reservation = await allocations.ReserveNextAsync(telescopeId, now, ct);
                if (!reservation.Succeeded)
                {
                    rig.Actions.Add("NoReservationAvailable");
                    continue;
                }

                var launch = await launcher.LaunchAsync(reservation, ct);

                // The owner snapshot is not updated here, so the returned snapshot still shows the
                // rig as Free even after a launch has started.
                rig.Actions.Add(launch.Started ? "DevicesPrepared" : "LaunchBlocked");

                // Actions[^1] is the action just added for this rig.
                logger.LogInformation(
                    "Evaluated Projects rig {TelescopeId}: winner Project {ProjectId}, target {TargetId}, reservation {ReservationId}, {Action}",
                    telescopeId,
                    rig.Winner.ProjectId,
                    rig.Winner.TargetId,
                    reservation.ExecutionId,
                    rig.Actions[^1]);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation of the pass itself propagates; any other exception is attached to
                // this rig as Error and the loop moves on.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Projects evaluation failed for rig {TelescopeId}",
                    telescopeId);

                rig.Error = ex.Message;
            }
        }

        // Snapshots are ordered by telescope id, matching the evaluation order.
        return new ProjectSchedulerSnapshot(
            now,
            rigs.OrderBy(x => x.TelescopeId).Select(x => x.ToSnapshot()).ToArray());
    }

    /// <summary>
    /// Builds the RigWork for one telescope: current owner, ranked candidates, winner and any stop
    /// request. Any exception thrown here becomes a failed rig with a Free owner and no candidates.
    /// </summary>
    private async Task<RigWork> EvaluateRigAsync(Guid telescopeId, DateTimeOffset now,
        CancellationToken ct)
    {
        try
        {
            // At most one execution is taken. A StopRequested execution counts as current, so the
            // rig is reported as Stopping rather than Free.
            var currentExecutionId = await db.ProjectExecutions
                .AsNoTracking()
                .Where(x => x.Assignment.TelescopeId == telescopeId
                    && (x.Status == ProjectExecutionStatus.Running
                        || x.Status == ProjectExecutionStatus.StopRequested))
                .Select(x => (Guid?)x.Id)
                .FirstOrDefaultAsync(ct);

            var current = currentExecutionId is { } executionId
                ? await LoadCurrentProjectAsync(executionId, ct)
                : null;
            // Projects are read with query filters ignored, so filtered-out projects still yield
            // rows and get a verdict. One row is produced for each enabled assignment and each
            // target of that project on this telescope.
            var assignments = await db.ProjectTelescopeAssignments
                .AsNoTracking()
                .Where(x => x.TelescopeId == telescopeId && x.IsEnabled)
                .Join(db.ImagingProjects.IgnoreQueryFilters().AsNoTracking(),
                    assignment => assignment.ProjectId,
                    project => project.Id,
                    (assignment, project) => new { assignment, project })
                // Each of the project's targets on this telescope is a candidate of the assignment.
                .Join(db.ProjectTargets.IgnoreQueryFilters().AsNoTracking().Where(target => target.TelescopeId == telescopeId),
                    x => x.project.Id,
                    target => target.ProjectId,
                    (x, target) => new AssignmentRow(
                        x.assignment.Id,
                        x.project.Id,
                        x.project.Name,
                        x.project.Priority,
                        x.project.Status,
                        x.project.ActivatedAt,
                        x.project.IsDeleted,
                        x.assignment.IsEnabled,
                        x.assignment.RetryNotBefore,
                        x.assignment.FailurePausedAt,
                        x.assignment.ConsecutiveFailures,
                        target.Id,
                        target.Label ?? target.SpaceObject.Name,
                        target.SortOrder))
                .ToListAsync(ct);

            var candidates = new List<EvaluatedCandidate>();
            // Candidates are evaluated in rank order: higher Priority first, then earlier
            // ActivatedAt with never-activated projects last, then ProjectId, TargetSortOrder and
            // TargetId as tie-breakers. This is the same key that Rank computes.
            foreach (var assignment in assignments
                         .OrderByDescending(x => x.Priority)
                         .ThenBy(x => x.ActivatedAt ?? DateTimeOffset.MaxValue)
                         .ThenBy(x => x.ProjectId)
                         .ThenBy(x => x.TargetSortOrder)
                         .ThenBy(x => x.TargetId)
                         .ToList())
            {
                // Evaluated one at a time because candidate evaluation queries and updates the
                // database through the shared context.
                candidates.Add(await EvaluateCandidateAsync(assignment, current, now, ct));
            }

            // The winner is the first eligible candidate by Rank; it is null when no candidate is
            // eligible.
            var winner = candidates
                .Where(x => x.Verdict.Eligible)
                .OrderBy(x => Rank(x.Verdict))
                .FirstOrDefault();
            var winnerTargetId = winner?.TargetId;

            // Eligible verdicts are relabelled Winner or LowerPriority, and ineligible ones keep
            // their own reason. The comparison with winner runs against the unmodified list, so it
            // matches the winning candidate itself.
            var ranked = candidates
                .Select(candidate => candidate with
                {
                    Verdict = candidate.Verdict.Eligible
                        ? candidate.Verdict with
                        {
                            ReasonCode = candidate == winner ? "Winner" : "LowerPriority",
                            Summary = candidate == winner
                                ? "This is the current scheduler winner."
                                : $"'{winner?.Verdict.TargetLabel}' in Project '{winner?.Verdict.ProjectName}' ranks ahead.",
                        }
                        : candidate.Verdict,
                })
                .ToList();

            // Because with produces new records, the winner is looked up again in the relabelled
            // list by target and assignment, so the snapshot carries its Winner verdict.
            winner = winner is null
                ? null
                : ranked.FirstOrDefault(x => x.Verdict.TargetId == winnerTargetId
                    && x.Verdict.AssignmentId == winner!.Verdict.AssignmentId);

            // Free when nothing runs, Stopping when a stop is already requested, otherwise Owned.
            // Only Free rigs go on to reservation in EvaluateAllAsync.
            var owner = current is null
                ? new ProjectRigOwnerSnapshot(
                    ProjectRigOwnerKind.Free,
                    telescopeId,
                    null, null, null,
                    "The telescope is available for Projects automation.")
                : current.ExecutionStatus == ProjectExecutionStatus.StopRequested
                    ? new ProjectRigOwnerSnapshot(
                        ProjectRigOwnerKind.Stopping,
                        telescopeId,
                        null,
                        current.ExecutionId,
                        current.ProjectId,
                        "The owner's current exposure is stopping.")
                    : new ProjectRigOwnerSnapshot(
                        ProjectRigOwnerKind.Owned,
                        telescopeId,
                        null,
                        current.ExecutionId,
                        current.ProjectId,
                        $"Project '{current.ProjectName}' owns this telescope.");

            var rig = new RigWork(telescopeId, telescopeId.ToString(), owner, ranked, winner);

            // A stop is only requested for a Running execution; one that is already StopRequested
            // is not asked again.
            if (current is not null
                && current.ExecutionStatus != ProjectExecutionStatus.StopRequested
                && StopDecision(current, winner, ranked) is { } decision)
            {
                var stop = await stops.RequestAsync(
                    current.ExecutionId,
                    decision.Code ?? "ReadinessLost",
                    decision.Summary ?? "The current target lost eligibility.",
                    ct);

                // A stop that recorded nothing new is labelled ScheduledLaunchBlocked. The
                // owner is still shown as Stopping.
                rig.Actions.Add(stop.Changed
                    ? "RigStopRequested"
                    : "ScheduledLaunchBlocked");
                // Setting the owner to Stopping keeps EvaluateAllAsync from reserving on this rig
                // in the same pass, whether or not the stop changed anything.
                rig.Owner = new ProjectRigOwnerSnapshot(
                    ProjectRigOwnerKind.Stopping,
                    telescopeId,
                    null,
                    current.ExecutionId,
                    current.ProjectId,
                    "Waiting for the active Project to stop.");
            }

            return rig;
        }
        catch (Exception ex)
        {
            // The rig is still returned, so the snapshot lists it with its error.
            logger.LogWarning(ex, "Failed to evaluate Projects rig {TelescopeId}", telescopeId);
            return RigWork.Failed(telescopeId, telescopeId.ToString(), ex.Message);
        }
    }

    /// <summary>
    /// Produces a verdict for one assignment-target pair. Checks run in a fixed order and the first
    /// failing one decides: feature availability, project status, assignment enabled, failure
    /// pause, pending retry, allocatable goals, then the readiness service.
    /// </summary>
    private async Task<EvaluatedCandidate> EvaluateCandidateAsync(
        AssignmentRow assignment,
        CurrentProject? current,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Builds an ineligible verdict; only the eligible path below builds a verdict with
        // Eligible set to true.
        ProjectCandidateVerdict Verdict(
            string code,
            string summary,
            DateTimeOffset? next = null,
            IReadOnlyList<Constraints.ProjectConstraintEvaluationResult>? constraints = null)
            => new(
                assignment.ProjectId,
                assignment.AssignmentId,
                assignment.TargetId,
                assignment.TargetLabel,
                assignment.TargetSortOrder,
                assignment.ProjectName,
                assignment.Priority,
                assignment.ActivatedAt,
                false,
                code,
                summary,
                next,
                constraints);

        if (!availability.CanStartNewWork)
        {
            return new(Verdict(
                "FeatureUnavailable",
                "Projects automation is unavailable."),
                null);
        }

        if (assignment.ProjectStatus != ImagingProjectStatus.Active)
        {
            return new(Verdict(
                "ProjectNotActive",
                $"Project is {assignment.ProjectStatus}."),
                null);
        }

        if (!assignment.IsEnabled)
        {
            return new(Verdict(
                "AssignmentDisabled",
                "This telescope assignment is disabled."),
                null);
        }

        // A paused assignment is never eligible, but its constraints are still evaluated in
        // DefinitionReview mode so the snapshot can show them.
        if (assignment.FailurePausedAt is not null)
        {
            var evaluations = await EvaluateConstraintsForStatusAsync(
                assignment.AssignmentId,
                assignment.TargetId,
                ct);

            return new(Verdict(
                "AssignmentFailurePaused",
                "Automation is paused after three consecutive runtime failures.",
                constraints: evaluations),
                null);
        }

        // A future retry defers the candidate when failures have been recorded, or when it falls
        // within UnknownRetryDelay of now. Example with now 12:00:00 and no failures: a retry at
        // 12:00:20 defers, while 12:05:00 is ignored and evaluation continues.
        if (assignment.RetryNotBefore is { } retryNotBefore
            && retryNotBefore > now
            && (assignment.ConsecutiveFailures > 0
                || retryNotBefore <= now + UnknownRetryDelay))
        {
            var evaluations = await EvaluateConstraintsForStatusAsync(
                assignment.AssignmentId,
                assignment.TargetId,
                ct);

            return new(Verdict(
                "RetryPending",
                $"Retry is deferred until {retryNotBefore:O}.",
                retryNotBefore,
                evaluations),
                null);
        }

        var progressDto = await progress.GetAsync(assignment.ProjectId, ct);
        var assignedTarget = progressDto?.Targets.FirstOrDefault(
            target => target.TargetId == assignment.TargetId);
        // Maps goal id to frames that can still be allocated, limited to enabled goals with work
        // left. It is empty when the project or target has no progress entry.
        var availableGoals = assignedTarget?.Goals
            .Where(x => x.IsEnabled && x.AvailableToAllocate > 0)
            .ToDictionary(x => x.GoalId, x => x.AvailableToAllocate) ?? new Dictionary<Guid, int>();

        // The active goal can replace a parked earlier goal, so account for
        // the rig's already-reserved work when evaluating remaining concurrency.
        if (current is not null
            && current.TargetId == assignment.TargetId
            && current.AssignmentId == assignment.AssignmentId)
        {
            // Remaining frames already reserved by the current execution, per goal. Example:
            // planned 10, captured 4, released 1 gives 5.
            var reservedByGoal = await db.ProjectExecutionGoals
                .AsNoTracking()
                .Where(x => x.ExecutionId == current.ExecutionId
                    && x.PlannedFrames - x.CapturedFrames - x.ReleasedFrames > 0)
                .Select(x => new
                {
                    x.GoalId,
                    Reserved = x.PlannedFrames - x.CapturedFrames - x.ReleasedFrames,
                })
                .ToDictionaryAsync(x => x.GoalId, x => x.Reserved, ct);

            foreach (var (goalId, reserved) in reservedByGoal)
            {
                // Reserved frames replace the allocatable count rather than add to it. This keeps
                // the running target eligible after its own reservation has used up the
                // allocatable work.
                availableGoals[goalId] = reserved;
            }
        }

        // Checked after the reserved-work merge, so a running target with only reserved frames
        // still goes on to readiness.
        if (availableGoals.Count == 0)
        {
            return new(Verdict(
                "NoAllocatableWork",
                $"'{assignment.TargetLabel}' has no enabled goal with allocatable work."),
                null);
        }

        try
        {
            var readinessResult = await readiness.EvaluateAsync(
                assignment.AssignmentId,
                assignment.TargetId,
                ProjectReadinessMode.Runtime,
                availableGoals,
                ct);

            // All is true for an empty constraint list, so a target without constraints passes
            // this check.
            var constraintsSatisfied = readinessResult.Constraints.All(
                x => x.Verdict == Constraints.ProjectConstraintVerdict.Satisfied);

            // Eligibility needs a non-Blocked level, at least one feasible goal that requests
            // frames, and every constraint Satisfied.
            if (readinessResult.Level != ProjectReadinessLevel.Blocked
                && readinessResult.Goals.Any(x => x.Feasible && x.RequestedFrames > 0)
                && constraintsSatisfied)
            {
                return new(new ProjectCandidateVerdict(
                    assignment.ProjectId,
                    assignment.AssignmentId,
                    assignment.TargetId,
                    assignment.TargetLabel,
                    assignment.TargetSortOrder,
                    assignment.ProjectName,
                    assignment.Priority,
                    assignment.ActivatedAt,
                    true,
                    "Eligible",
                    $"'{assignment.TargetLabel}' is eligible on this telescope.",
                    readinessResult.NextEvaluationAt,
                    readinessResult.Constraints), readinessResult);
            }

            // The first Blocking issue supplies the reason code and message; with none, a generic
            // ReadinessFailed verdict is used.
            var blocking = readinessResult.Issues.FirstOrDefault(
                x => x.Severity == ProjectReadinessIssueSeverity.Blocking);

            var nextEvaluation = readinessResult.NextEvaluationAt;
            // A retryable blocker other than an unsatisfied constraint is retried after
            // UnknownRetryDelay, and that time is written to the assignment. An unsatisfied
            // constraint keeps the readiness service's own next evaluation time.
            if (blocking?.Retryable == true
                && blocking.Code != "ConstraintUnsatisfied")
            {
                nextEvaluation = now + UnknownRetryDelay;
                await DeferUnknownAsync(assignment.AssignmentId, now, nextEvaluation.Value, ct);
            }

            return new(Verdict(
                    blocking?.Code ?? "ReadinessFailed",
                    blocking?.Message ?? "The assignment is not currently ready.",
                    nextEvaluation,
                    readinessResult.Constraints),
                readinessResult);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A readiness exception is handled like a retryable unknown: the assignment is
            // deferred by UnknownRetryDelay and the candidate is ineligible.
            var retryAt = now + UnknownRetryDelay;
            await DeferUnknownAsync(assignment.AssignmentId, now, retryAt, ct);

            return new(Verdict(
                "ReadinessException",
                $"Readiness evaluation failed: {ex.Message}",
                retryAt),
                null);
        }
    }

    /// <summary>
    /// Reads constraint results for display only, in DefinitionReview mode with no goal map. A
    /// failure is logged and yields an empty list, so the deferred candidate's verdict still
    /// builds.
    /// </summary>
    private async Task<IReadOnlyList<Constraints.ProjectConstraintEvaluationResult>>
        EvaluateConstraintsForStatusAsync(
            Guid assignmentId,
            Guid targetId,
            CancellationToken ct)
    {
        try
        {
            var readinessResult = await readiness.EvaluateAsync(
                assignmentId,
                targetId,
                ProjectReadinessMode.DefinitionReview,
                null,
                ct);

            return readinessResult.Constraints;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Could not refresh Project constraints while assignment {AssignmentId} is deferred",
                assignmentId);

            return [];
        }
    }

    /// <summary>
    /// Sets RetryNotBefore directly in the database, outside the change tracker. The filter leaves
    /// an active failure backoff untouched and never moves a failure-free retry that is already due
    /// within UnknownRetryDelay. It does pull in a failure-free retry that is set further out.
    /// </summary>
    private async Task DeferUnknownAsync(Guid assignmentId, DateTimeOffset now,
        DateTimeOffset retry, CancellationToken ct)
    {
        await db.ProjectTelescopeAssignments
            .Where(x => x.Id == assignmentId && (x.RetryNotBefore == null || x.RetryNotBefore <= now
                    || (x.ConsecutiveFailures == 0 && x.RetryNotBefore > now + UnknownRetryDelay)))
            .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.RetryNotBefore, retry), ct);
    }

    /// <summary>
    /// Sort key for candidates. Priority is negated so higher priority sorts first, a missing
    /// ActivatedAt sorts last, and the tuple compares element by element.
    /// </summary>
    private static (int, DateTimeOffset, Guid, int, Guid) Rank(ProjectCandidateVerdict verdict)
        => (-verdict.Priority, verdict.ActivatedAt ?? DateTimeOffset.MaxValue,
            verdict.ProjectId, verdict.TargetSortOrder, verdict.TargetId ?? Guid.Empty);

    /// <summary>
    /// Project-level part of Rank, without the target fields, so that only a different project
    /// ranking strictly ahead can cause preemption.
    /// </summary>
    private static (int Priority, DateTimeOffset ActivatedAt, Guid ProjectId) ProjectRank(
        ProjectCandidateVerdict verdict)
        => (-verdict.Priority, verdict.ActivatedAt ?? DateTimeOffset.MaxValue, verdict.ProjectId);

    /// <summary>
    /// Decides whether the running execution must stop, returning a code and summary, or null to
    /// keep it running. Project-level reasons come first, then the current target's own verdict,
    /// then preemption by a higher-ranked project.
    /// </summary>
    private (string? Code, string? Summary)? StopDecision(CurrentProject current,
        EvaluatedCandidate? winner, IReadOnlyList<EvaluatedCandidate> candidates)
    {
        if (!availability.CanStartNewWork)
            return ("FeatureUnavailable", "Projects automation became unavailable.");

        // A missing project row is loaded as deleted, so once availability passes it stops here
        // with ProjectDeleted.
        if (current.ProjectDeleted)
            return ("ProjectDeleted", "The Project was deleted.");

        if (!current.AssignmentEnabled)
            return ("AssignmentDisabled", "The current telescope assignment was disabled.");

        if (current.ProjectStatus != ImagingProjectStatus.Active)
        {
            return current.ProjectStatus switch
            {
                ImagingProjectStatus.Paused => ("ProjectPaused", "The Project was paused."),
                ImagingProjectStatus.Completed => ("ProjectCompleted", "The Project completed."),
                ImagingProjectStatus.Archived => ("ProjectArchived", "The Project was archived."),
                _ => ("ReadinessLost", $"The Project is {current.ProjectStatus}."),
            };
        }

        // Looks up the running target in the relabelled list. A pair no longer produced by the
        // assignment query yields null and is treated as lost.
        var currentCandidate = candidates.FirstOrDefault(x =>
            x.Verdict.TargetId == current.TargetId && x.Verdict.AssignmentId == current.AssignmentId);

        if (currentCandidate is null || !currentCandidate.Verdict.Eligible)
        {
            // Only these three reason codes are passed through. Any other ineligible reason, such
            // as a pending retry or a readiness exception, is reported as ReadinessLost with the
            // candidate's own summary.
            var code = currentCandidate?.Verdict.ReasonCode is "ConstraintUnsatisfied"
                or "ConstraintUnknown"
                or "NoAllocatableWork"
                    ? currentCandidate.Verdict.ReasonCode
                    : "ReadinessLost";

            return (code, currentCandidate?.Verdict.Summary ?? "The current target lost eligibility.");
        }

        // Another target of the same project never preempts, and neither does a winner of equal
        // project rank, since CompareTo must be negative.
        if (winner is not null && winner.Verdict.ProjectId != current.ProjectId
            && ProjectRank(winner.Verdict).CompareTo(ProjectRank(currentCandidate.Verdict)) < 0)
        {
            return ("HigherPriorityProject",
                $"Project '{winner.Verdict.ProjectName}' ranks ahead and became eligible.");
        }

        return null;
    }

    /// <summary>
    /// Loads the running execution together with its project and assignment state. Returns null if
    /// the execution row is gone. A missing project falls back to deleted and Archived, and a
    /// missing assignment reads as disabled.
    /// </summary>
    private async Task<CurrentProject?> LoadCurrentProjectAsync(Guid executionId,
        CancellationToken ct)
    {
        var execution = await db.ProjectExecutions
            .AsNoTracking()
            .Where(x => x.Id == executionId)
            .Select(x => new
            {
                x.Id,
                x.ProjectId,
                x.TargetId,
                x.AssignmentId,
                x.Status,
                x.StopRequestedAt,
            })
            .SingleOrDefaultAsync(ct);

        if (execution is null)
            return null;

        var project = await db.ImagingProjects
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(x => x.Id == execution.ProjectId)
            .Select(x => new { x.Name, x.Priority, x.Status, x.IsDeleted })
            .SingleOrDefaultAsync(ct);

        // The nullable projection tells a missing assignment (null) apart from a disabled one;
        // both become false below.
        var assignmentEnabled = await db.ProjectTelescopeAssignments
            .AsNoTracking()
            .Where(x => x.Id == execution.AssignmentId)
            .Select(x => (bool?)x.IsEnabled)
            .SingleOrDefaultAsync(ct);

        return new CurrentProject(
            execution.Id,
            execution.ProjectId,
            execution.TargetId,
            execution.AssignmentId,
            project?.Name ?? "Unknown Project",
            project?.Priority ?? int.MinValue,
            project?.Status ?? ImagingProjectStatus.Archived,
            project?.IsDeleted ?? true,
            assignmentEnabled == true,
            execution.Status,
            execution.StopRequestedAt);
    }

    /// <summary>
    /// One row for each enabled assignment and target on the evaluated telescope. It carries
    /// project and assignment state, and the target label falls back to the space object name.
    /// </summary>
    private sealed record AssignmentRow(
        Guid AssignmentId,
        Guid ProjectId,
        string ProjectName,
        int Priority,
        ImagingProjectStatus ProjectStatus,
        DateTimeOffset? ActivatedAt,
        bool ProjectDeleted,
        bool IsEnabled,
        DateTimeOffset? RetryNotBefore,
        DateTimeOffset? FailurePausedAt,
        int ConsecutiveFailures,
        Guid TargetId,
        string TargetLabel,
        int TargetSortOrder);

    /// <summary>
    /// Mutable working state for one telescope during a pass. Owner, Actions and Error are updated
    /// by EvaluateRigAsync and EvaluateAllAsync before ToSnapshot copies them into the result.
    /// </summary>
    private sealed class RigWork(
        Guid telescopeId,
        string telescopeName,
        ProjectRigOwnerSnapshot owner,
        IReadOnlyList<EvaluatedCandidate> candidates,
        EvaluatedCandidate? winner)
    {
        public List<string> Actions { get; } = [];

        public Guid TelescopeId { get; } = telescopeId;

        public string TelescopeName { get; } = telescopeName;

        public ProjectRigOwnerSnapshot Owner { get; set; } = owner;

        public IReadOnlyList<EvaluatedCandidate> Candidates { get; } = candidates;

        public EvaluatedCandidate? Winner { get; set; } = winner;

        public string? Error { get; set; }

        /// <summary>
        /// Earliest non-null next evaluation time among candidates, computed once at construction.
        /// It is null when there are no candidates or none has a time.
        /// </summary>
        public DateTimeOffset? NextEvaluationAt { get; } = candidates.Min(x => x.Verdict.NextEvaluationAt);

        public ProjectRigSchedulerSnapshot ToSnapshot()
            => new(
                TelescopeId,
                TelescopeName,
                Owner,
                Candidates.Select(x => x.Verdict).ToArray(),
                Winner?.ProjectId,
                Winner?.TargetId,
                Actions.ToArray(),
                Error,
                NextEvaluationAt);

        /// <summary>
        /// Failed rigs are Free with no candidates and no winner, so EvaluateAllAsync never
        /// reserves on them.
        /// </summary>
        public static RigWork Failed(Guid telescopeId, string telescopeName, string error)
            => new(telescopeId, telescopeName, new ProjectRigOwnerSnapshot(
                ProjectRigOwnerKind.Free,
                telescopeId,
                null,
                null,
                null,
                "Rig evaluation failed."),
                [],
                null)
            {
                Error = error,
            };
    }

    /// <summary>
    /// The running execution plus its project and assignment state, as used by StopDecision.
    /// </summary>
    private sealed record CurrentProject(
        Guid ExecutionId,
        Guid ProjectId,
        Guid TargetId,
        Guid AssignmentId,
        string ProjectName,
        int Priority,
        ImagingProjectStatus ProjectStatus,
        bool ProjectDeleted,
        bool AssignmentEnabled,
        ProjectExecutionStatus ExecutionStatus,
        DateTimeOffset? StopRequestedAt);

    /// <summary>
    /// Readiness is null when the candidate was decided before the Runtime readiness call, or when
    /// that call threw.
    /// </summary>
    private sealed record EvaluatedCandidate(
        ProjectCandidateVerdict Verdict,
        ProjectAssignmentReadiness? Readiness)
    {
        public Guid ProjectId => Verdict.ProjectId;

        public Guid AssignmentId => Verdict.AssignmentId;

        public Guid? TargetId => Verdict.TargetId;
    }
}
