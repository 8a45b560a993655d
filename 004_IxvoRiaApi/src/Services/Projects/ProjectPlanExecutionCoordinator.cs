/*
 * Checks that a Project sequence step still matches the execution's persisted request, and keeps
 * the frame accounting for that execution. ValidateAsync and the snapshot methods read the
 * execution with its goals and count its capture intents by state. TryArmAsync repeats those
 * counts inside a serializable transaction before it arms a new intent, so each check and the arm
 * form one unit. MarkExposureCompletedAsync records completion of a physical exposure and retries
 * on SQLite lock errors until it succeeds or shutdown begins. Every public method opens its own DI
 * scope and DbContext, so nothing database-related is shared between calls.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Holds only injected services and no per-execution state; every public call does its own queries
/// against a fresh scope.
/// </summary>
public sealed class ProjectPlanExecutionCoordinator
{
    /// <summary>
    /// Each public method creates a scope from this factory and resolves IxvoRiaDbContext or
    /// ProjectCaptureIntentService from it, so contexts never outlive one call or one retry
    /// attempt.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    /// <summary>
    /// The single clock for budget evaluation, exposure completion timestamps and autofocus times,
    /// so tests can substitute a fake time source.
    /// </summary>
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Optional; when null, the busy-retry warnings in MarkExposureCompletedAsync are simply not
    /// written.
    /// </summary>
    private readonly ILogger<ProjectPlanExecutionCoordinator>? logger;
    /// <summary>
    /// Optional; when null, the completion retry loop stops only through the caller's token,
    /// because CancellationToken.None is linked instead of ApplicationStopping.
    /// </summary>
    private readonly IHostApplicationLifetime? applicationLifetime;

    public ProjectPlanExecutionCoordinator(
        IServiceScopeFactory scopeFactory,
        TimeProvider timeProvider,
        Microsoft.Extensions.Logging.ILogger<ProjectPlanExecutionCoordinator>? logger = null,
        IHostApplicationLifetime? applicationLifetime = null)
    {
        this.scopeFactory = scopeFactory; this.timeProvider = timeProvider;
        this.logger = logger;
        this.applicationLifetime = applicationLifetime;
    }

    /// <summary>
    /// Runs the checks in a fixed order: the instance link, the execution status, the telescope and
    /// project ownership, then the target, the stored JSON request and the plan allocations. Any
    /// mismatch throws InvalidOperationException before anything is written. On success it may flag
    /// the assignment and then returns a snapshot read from the same context.
    /// </summary>
    public async Task<ProjectPlanExecutionSnapshot> ValidateAsync(
        Guid instanceId, Guid executionId, Guid telescopeId, string targetName,
        ObjectCoordinates target, ProjectCapturePlan plan, ProjectAcquisitionSettings settings, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var instance = await db.SequenceInstances.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == instanceId, ct)
            ?? throw new InvalidOperationException($"Project acquisition sequence instance '{instanceId}' no longer exists.");
        // Both conditions are required: a non-Project instance, or one linked to another
        // execution, must not drive this execution's acquisition.
        if (instance.Origin != SequenceInstanceOrigin.Project || instance.ProjectExecutionId != executionId)
            throw new InvalidOperationException("Execute Project Plan can run only inside the Project sequence instance linked to its execution.");

        // Loaded with tracking, unlike the other queries in this class, because the assignment
        // flag set below is written through SaveChangesAsync.
        var execution = await db.ProjectExecutions
            .Include(x => x.Assignment)
            .Include(x => x.Target)
                .ThenInclude(x => x.SpaceObject)
            .Include(x => x.MosaicPanel)
            .Include(x => x.Goals)
                .ThenInclude(x => x.Goal)
                    .ThenInclude(x => x.Channel)
            .SingleOrDefaultAsync(x => x.Id == executionId, ct)
            ?? throw new InvalidOperationException($"Project execution '{executionId}' no longer exists.");
        // StopRequested is still accepted, so a stopping execution validates and its snapshot
        // reports StopRequested = true rather than failing here.
        if (execution.Status is not (ProjectExecutionStatus.Starting or ProjectExecutionStatus.Running or ProjectExecutionStatus.StopRequested))
            throw new InvalidOperationException($"Project execution '{executionId}' is {execution.Status} and cannot acquire frames.");
        // The execution's assignment and the sequence instance must both name the bound telescope;
        // matching only one of them is not enough.
        if (execution.Assignment.TelescopeId != telescopeId || instance.TelescopeId != telescopeId)
            throw new InvalidOperationException("The Project execution, sequence instance, and bound telescope do not match.");
        if (execution.ProjectId != execution.Assignment.ProjectId)
            throw new InvalidOperationException("The Project execution does not belong to its telescope assignment.");
        ValidateTarget(execution, targetName, target);
        ValidatePlannedRequest(execution.PlannedRequestJson, targetName, target, plan, settings);
        ValidatePlan(execution, plan);
        // Both the status and the timestamp are checked, because either one alone marks a stop;
        // once stopping, the rig flag is left unchanged.
        if (execution.Status != ProjectExecutionStatus.StopRequested && execution.StopRequestedAt is null)
        {
            execution.Assignment.AutomationTouchedRig = true;
            await db.SaveChangesAsync(ct);
        }
        // Called after the save so the snapshot's no-tracking queries read the same state that was
        // just persisted.
        return await SnapshotAsync(db, executionId, ct);
    }

    /// <summary>
    /// Convenience overload that supplies its own scope for callers that have already validated the
    /// execution.
    /// </summary>
    public async Task<ProjectPlanExecutionSnapshot> SnapshotAsync(Guid executionId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        return await SnapshotAsync(scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>(), executionId, ct);
    }

    /// <summary>
    /// Checks that the instance is the Project instance linked to this execution before building
    /// the snapshot, so a wrong pairing throws instead of returning another execution's counts.
    /// </summary>
    public async Task<ProjectPlanExecutionSnapshot> SnapshotForInstanceAsync(
        Guid instanceId, Guid executionId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        if (!await db.SequenceInstances.AsNoTracking().AnyAsync(
            x => x.Id == instanceId
                && x.Origin == SequenceInstanceOrigin.Project
                && x.ProjectExecutionId == executionId, ct))
            throw new InvalidOperationException("The interrupted sequence is not the Project instance linked to this execution.");
        return await SnapshotAsync(db, executionId, ct);
    }

    /// <summary>
    /// Returns null for a soft refusal (stop requested, or no goal budget left) and throws for a
    /// hard mismatch (an unknown execution, a request that differs from the stored plan, a goal not
    /// allocated, or an exhausted allocation). On a throw or a null return the transaction is
    /// disposed without a commit.
    /// </summary>
    public async Task<ProjectCaptureIntent?> TryArmAsync(ProjectCaptureIntentArmRequest request, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // Serializable isolation keeps the count queries and the arm in one unit, so two
        // concurrent arm requests cannot both see the same free frame.
        await using var transaction = await db.Database
            .BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var execution = await db.ProjectExecutions.AsNoTracking()
            .Include(x => x.Assignment)
            .Include(x => x.Goals)
                .ThenInclude(x => x.Goal)
            .SingleOrDefaultAsync(x => x.Id == request.ExecutionId, ct)
            ?? throw new InvalidOperationException($"Project execution '{request.ExecutionId}' was not found.");
        // A stopping execution quietly refuses new frames instead of throwing, so the caller can
        // end the step normally.
        if (execution.Status == ProjectExecutionStatus.StopRequested || execution.StopRequestedAt is not null)
            return null;
        ValidateCaptureRequest(execution.PlannedRequestJson, request);
        var goal = await db.ProjectExecutionGoals.AsNoTracking()
            .SingleOrDefaultAsync(x => x.ExecutionId == request.ExecutionId && x.GoalId == request.GoalId, ct)
            ?? throw new InvalidOperationException(
                $"Goal '{request.GoalId}' is not allocated to Project execution '{request.ExecutionId}'.");
        // The budget is goal-wide (target minus accepted, ingesting and in-flight frames); a
        // missing key also reads as 0 and refuses the arm.
        var budgets = await RemainingGoalBudgetsAsync(db, execution, timeProvider.GetUtcNow(), ct);
        if (budgets.GetValueOrDefault(request.GoalId) == 0)
            return null;
        // Same grouping as in SnapshotAsync: committed intents are exposing, or cancelling after
        // their exposure has completed.
        var committed = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == request.ExecutionId
                && (x.State == ProjectCaptureIntentState.ExposureInProgress
                    || (x.State == ProjectCaptureIntentState.Cancelling
                        && x.ExposureCompletedAt != null)))
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Awaiting intents have not exposed yet: they are waiting for safety, or cancelling before
        // any exposure completed.
        var awaiting = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == request.ExecutionId
                && (x.State == ProjectCaptureIntentState.WaitingForSafety
                    || (x.State == ProjectCaptureIntentState.Cancelling
                        && x.ExposureCompletedAt == null)))
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Unlike the budget, this is the execution's own allocation. Example: 10 planned, 6
        // captured, 1 released, 2 committed and 1 awaiting gives 0, so the arm throws.
        var remainingAtGoal = goal.PlannedFrames
            - goal.CapturedFrames - goal.ReleasedFrames
            - committed.GetValueOrDefault(request.GoalId)
            - awaiting.GetValueOrDefault(request.GoalId);
        if (remainingAtGoal <= 0)
            throw new InvalidOperationException(
                $"Goal '{request.GoalId}' has no safely available frame left in this allocation.");
        var service = scope.ServiceProvider.GetRequiredService<ProjectCaptureIntentService>();
        // Resolved from the same scope as the open transaction, and the commit follows only after
        // ArmAsync returns without throwing.
        var result = await service.ArmAsync(request, ct);
        await transaction.CommitAsync(ct);
        return result;
    }

    public async Task<bool> MarkExposureCompletedAsync(Guid intentId, CancellationToken ct = default)
    {
        // This transition protects accounting for an exposure already
        // physically started. A transient lock must be retried, not converted
        // into an incomplete capture or another shutter actuation.
        var completedAt = timeProvider.GetUtcNow();
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(
            ct, applicationLifetime?.ApplicationStopping ?? CancellationToken.None);
        // The loop ends only by returning a result, by cancellation (the check at the top or the
        // delay), or by an exception that is not a lock error; retries only drives log throttling.
        for (int retries = 0;; )
        {
            stopping.Token.ThrowIfCancellationRequested();
            // A fresh scope on each attempt discards any context state left over from a failed
            // attempt.
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // Use a bounded lock wait and retry until stop, so the completion
            // timestamp is still recorded while another writer holds SQLite's
            // write lock.
            db.Database.SetCommandTimeout(5);
            if (db.Database.GetDbConnection() is SqliteConnection sqlite) sqlite.DefaultTimeout = 5;
            try
            {
                var service = scope.ServiceProvider.GetRequiredService<ProjectCaptureIntentService>();
                return await service.MarkExposureCompletedAsync(intentId, completedAt, stopping.Token);
            }
            catch (Exception ex) when (IsDatabaseBusy(ex))
            {
                retries++;
                // Logs on the first retry and then on every tenth (1, 10, 20, …), so a long lock
                // wait does not flood the log.
                if (retries == 1 || retries % 10 == 0)
                    logger?.LogWarning(ex,
                        "Database busy recording completed Project exposure {IntentId}; retry {Retry}. The shutter will not be repeated.",
                        intentId, retries);
            }
            // A 250 ms pause between attempts; it throws OperationCanceledException once the
            // linked token fires, which leaves the loop.
            await Task.Delay(TimeSpan.FromMilliseconds(250), stopping.Token);
        }
    }

    /// <summary>
    /// SQLite result codes 5 and 6 are SQLITE_BUSY and SQLITE_LOCKED. They are accepted directly,
    /// or wrapped once as the inner exception of a DbUpdateException thrown by SaveChanges.
    /// </summary>
    private static bool IsDatabaseBusy(Exception error)
    {
        return error is SqliteException { SqliteErrorCode: 5 or 6 }
            || (error is DbUpdateException && error.InnerException is SqliteException { SqliteErrorCode: 5 or 6 });
    }

    /// <summary>
    /// Delegates to ProjectCaptureIntentService in a scope of its own, without the lock retry loop
    /// used for completion.
    /// </summary>
    public async Task<bool> ExpireAsync(Guid intentId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ProjectCaptureIntentService>()
            .ExpireAsync(intentId, ct);
    }

    /// <summary>
    /// Returns null when the step never armed an intent; more than one matching intent makes
    /// SingleOrDefaultAsync throw.
    /// </summary>
    public async Task<ProjectCaptureIntentState?> CaptureStateForStepAsync(
        Guid instanceId,
        Guid executionId,
        Guid stepRunId,
        CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        if (!await db.SequenceInstances.AsNoTracking().AnyAsync(
            x => x.Id == instanceId
                && x.Origin == SequenceInstanceOrigin.Project
                && x.ProjectExecutionId == executionId, ct))
            throw new InvalidOperationException("The interrupted capture is not linked to this Project execution.");
        return await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == executionId && x.SequenceInstanceId == instanceId && x.SequenceStepRunId == stepRunId)
            .Select(x => (ProjectCaptureIntentState?)x.State)
            .SingleOrDefaultAsync(ct);
    }

    /// <summary>
    /// ExecuteUpdateAsync writes directly in the database without loading or tracking the
    /// assignment. A count of 0 means the row is gone, so the method throws rather than silently
    /// ignoring the update.
    /// </summary>
    public async Task RecordAutofocusAsync(Guid assignmentId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var updated = await db.ProjectTelescopeAssignments
            .Where(x => x.Id == assignmentId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.LastAutofocusAt, timeProvider.GetUtcNow()), ct);
        if (updated != 1)
            throw new InvalidOperationException($"Project telescope assignment '{assignmentId}' no longer exists.");
    }

    /// <summary>
    /// Builds the snapshot from three sources: per-goal planned, captured and released counts from
    /// the execution's goals, the committed and awaiting intent counts from the queries below, and
    /// the remaining goal budgets.
    /// </summary>
    private async Task<ProjectPlanExecutionSnapshot> SnapshotAsync(
        IxvoRiaDbContext db, Guid executionId, CancellationToken ct)
    {
        var execution = await db.ProjectExecutions.AsNoTracking()
            .Include(x => x.Assignment)
            .Include(x => x.Goals)
                .ThenInclude(x => x.Goal)
                    .ThenInclude(x => x.Channel)
            .SingleOrDefaultAsync(x => x.Id == executionId, ct)
            ?? throw new InvalidOperationException($"Project execution '{executionId}' no longer exists.");
        // Cancelling intents whose exposure has already completed count as committed, because
        // their frame has already been exposed.
        var committed = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == executionId
                && (x.State == ProjectCaptureIntentState.ExposureInProgress
                    || (x.State == ProjectCaptureIntentState.Cancelling
                        && x.ExposureCompletedAt != null)))
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        var awaiting = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == executionId
                && (x.State == ProjectCaptureIntentState.WaitingForSafety
                    || (x.State == ProjectCaptureIntentState.Cancelling
                        && x.ExposureCompletedAt == null)))
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Uses the current time so every snapshot reflects the budget at the moment it is read.
        var budgets = await RemainingGoalBudgetsAsync(db, execution, timeProvider.GetUtcNow(), ct);
        return new ProjectPlanExecutionSnapshot(
            execution.Id, execution.TargetId, execution.AssignmentId, execution.CreatedAt,
            execution.Goals.ToDictionary(x => x.GoalId, x => x.PlannedFrames),
            execution.Goals.ToDictionary(x => x.GoalId, x => x.CapturedFrames), committed,
            execution.Status == ProjectExecutionStatus.StopRequested || execution.StopRequestedAt is not null,
            execution.StopReason, execution.Assignment.LastAutofocusAt, awaiting, budgets,
            execution.Goals.ToDictionary(x => x.GoalId, x => x.ReleasedFrames));
    }

    private static async Task<IReadOnlyDictionary<Guid, int>> RemainingGoalBudgetsAsync(
        IxvoRiaDbContext db, ProjectExecution execution, DateTimeOffset now, CancellationToken ct)
    {
        // The committed and awaiting counts are limited to this execution, while the assessed and
        // ingesting counts below cover every execution on the same goal and panel.
        var committed = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == execution.Id
                && (x.State == ProjectCaptureIntentState.ExposureInProgress
                    || (x.State == ProjectCaptureIntentState.Cancelling
                        && x.ExposureCompletedAt != null)))
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        var awaiting = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => x.ExecutionId == execution.Id
                && (x.State == ProjectCaptureIntentState.WaitingForSafety
                    || (x.State == ProjectCaptureIntentState.Cancelling
                        && x.ExposureCompletedAt == null)))
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Materialised as an array so the Contains filters below can be translated into an IN list
        // in SQL.
        var goalIds = execution.Goals.Select(x => x.GoalId).ToArray();
        // Frames that count toward the goal on this execution's panel (or on no panel): those
        // assessed and not rejected, plus those exposed and still waiting for their file.
        var assessed = await db.ProjectFrameAssessments.AsNoTracking()
            .Where(x => goalIds.Contains(x.GoalId) && x.MosaicPanelId == execution.MosaicPanelId
                && x.EffectiveDecision != ProjectEffectiveDecision.Rejected)
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // ExposureCompleted intents have their exposure but no assessment yet; counting them keeps
        // a frame from dropping out of the budget between exposure and assessment.
        var ingesting = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(x => goalIds.Contains(x.GoalId) && x.MosaicPanelId == execution.MosaicPanelId
                && x.State == ProjectCaptureIntentState.ExposureCompleted)
            .GroupBy(x => x.GoalId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // The budget is the goal's target minus those frames and the in-flight intents for this
        // execution, and it is clamped at zero. The subtraction is done in long so the result
        // cannot wrap below int.MinValue. Example: a target of 10 with 4 committed and 7 awaiting
        // gives max(0, -1) = 0. A disabled goal always gets 0.
        return execution.Goals.ToDictionary(x => x.GoalId, x => x.Goal.IsEnabled
            ? (int)Math.Max(0L, (long)x.Goal.TargetFrames - assessed.GetValueOrDefault(x.GoalId)
                - ingesting.GetValueOrDefault(x.GoalId)
                - committed.GetValueOrDefault(x.GoalId)
                - awaiting.GetValueOrDefault(x.GoalId))
            : 0);
    }

    /// <summary>
    /// A mosaic panel's coordinates override the target's own when a panel is set. Only the
    /// incoming name is trimmed, and coordinates are compared with exact double equality, so any
    /// change in the last digit fails.
    /// </summary>
    private static void ValidateTarget(
        ProjectExecution execution, string targetName, ObjectCoordinates target)
    {
        var expectedName = execution.Target.SpaceObject.Name;
        var expectedRa = execution.MosaicPanel?.RaHours ?? execution.Target.RaHours;
        var expectedDec = execution.MosaicPanel?.DecDegrees ?? execution.Target.DecDegrees;
        var expectedEpoch = execution.MosaicPanel?.Epoch ?? execution.Target.Epoch;
        if (!string.Equals(targetName.Trim(), expectedName, StringComparison.Ordinal)
            || target.RaHours != expectedRa || target.DecDegrees != expectedDec
            || !string.Equals(target.Epoch, expectedEpoch, StringComparison.Ordinal))
            throw new InvalidOperationException("The Project sequence target does not match the execution's pinned target.");
    }

    /// <summary>
    /// Compares the sequence inputs with the execution's stored JSON request. The plan and the
    /// settings are decoded and then re-encoded on both sides before JsonElement.DeepEquals, so
    /// both sides are compared in the same encoded form.
    /// </summary>
    private static void ValidatePlannedRequest(
        string plannedRequestJson,
        string targetName,
        ObjectCoordinates target,
        ProjectCapturePlan plan,
        ProjectAcquisitionSettings settings)
    {
        // JsonDocument.Parse throws JsonException when the stored text is not valid JSON.
        using var document = JsonDocument.Parse(plannedRequestJson);
        var root = document.RootElement;
        // All four properties must be present on an object root; a missing one means the execution
        // predates or lacks the stored request, so the action is refused.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("targetName", out var plannedName)
            || !root.TryGetProperty("target", out var plannedTargetJson)
            || !root.TryGetProperty("capturePlan", out var plannedPlanJson)
            || !root.TryGetProperty("acquisitionSettings", out var plannedSettingsJson))
            throw new InvalidOperationException("The Project execution does not contain the immutable acquisition request required by this action.");
        var plannedTarget = JsonSerializer.Deserialize<ObjectCoordinates>(
            plannedTargetJson, SequenceValueTypeRegistry.JsonOptions)
            ?? throw new InvalidOperationException("The Project execution's pinned target is invalid.");
        var plannedPlan = ProjectSequenceValueCodecs.DecodeCapturePlan(plannedPlanJson);
        var plannedSettings = ProjectSequenceValueCodecs.DecodeAcquisitionSettings(plannedSettingsJson);
        // The name is compared exactly, without trimming, unlike in ValidateTarget.
        if (!string.Equals(plannedName.GetString(), targetName, StringComparison.Ordinal)
            || plannedTarget != target
            || !JsonElement.DeepEquals(
                ProjectSequenceValueCodecs.EncodeCapturePlan(plannedPlan),
                ProjectSequenceValueCodecs.EncodeCapturePlan(plan))
            || !JsonElement.DeepEquals(
                ProjectSequenceValueCodecs.EncodeAcquisitionSettings(plannedSettings),
                ProjectSequenceValueCodecs.EncodeAcquisitionSettings(settings)))
            throw new InvalidOperationException("The Project sequence inputs do not match the execution's immutable acquisition request.");
    }

    /// <summary>
    /// Requires a one-to-one match between plan entries and persisted allocations: the same count,
    /// every allocation found once with the same channel, channel code and frame count, and no
    /// entry for an unallocated goal.
    /// </summary>
    private static void ValidatePlan(ProjectExecution execution, ProjectCapturePlan plan)
    {
        if (plan.Entries.Count != execution.Goals.Count)
            throw new InvalidOperationException("The Project capture plan does not contain exactly the persisted execution allocations.");
        foreach (var allocation in execution.Goals)
        {
            // SingleOrDefault throws if the plan lists the same goal twice, so duplicate entries
            // fail here as well.
            var entry = plan.Entries.SingleOrDefault(x => x.GoalId == allocation.GoalId)
                ?? throw new InvalidOperationException($"Allocated goal '{allocation.GoalId}' is missing from the Project capture plan.");
            var goal = allocation.Goal;
            // A channel without a code is matched by its name, so the plan must carry whichever
            // value the channel provides.
            var channelCode = goal.Channel.Code ?? goal.Channel.Name;
            if (entry.ChannelId != goal.ChannelId || !string.Equals(entry.ChannelCode, channelCode, StringComparison.Ordinal)
                || entry.Frames != allocation.PlannedFrames)
                throw new InvalidOperationException($"The Project capture plan for goal '{goal.Id}' differs from its persisted allocation.");
        }
        var allocated = execution.Goals.Select(x => x.GoalId).ToHashSet();
        if (plan.Entries.Any(x => !allocated.Contains(x.GoalId)))
            throw new InvalidOperationException("The Project capture plan contains a goal that was not allocated to this execution.");
    }

    /// <summary>
    /// Checks a single arm request against its goal's entry in the stored plan: target name,
    /// channel, filter name, exposure seconds and gain must all match exactly.
    /// </summary>
    private static void ValidateCaptureRequest(string plannedRequestJson, ProjectCaptureIntentArmRequest request)
    {
        using var document = JsonDocument.Parse(plannedRequestJson);
        var root = document.RootElement;
        // Unlike ValidatePlannedRequest, only these two properties are needed, because the check
        // here covers one frame rather than the whole request.
        if (!root.TryGetProperty("targetName", out var plannedName)
            || !root.TryGetProperty("capturePlan", out var plannedPlanJson))
            throw new InvalidOperationException("The Project execution has no immutable capture plan for this frame.");
        var plan = ProjectSequenceValueCodecs.DecodeCapturePlan(plannedPlanJson);
        var entry = plan.Entries.SingleOrDefault(x => x.GoalId == request.GoalId)
            ?? throw new InvalidOperationException($"Goal '{request.GoalId}' is absent from the immutable Project capture plan.");
        if (!string.Equals(plannedName.GetString(), request.TargetName, StringComparison.Ordinal)
            || entry.ChannelId != request.ChannelId
            || !string.Equals(entry.DeviceFilterName, request.DeviceFilterName, StringComparison.Ordinal)
            || entry.ExposureSeconds != request.ExposureSeconds || entry.Gain != request.Gain)
            throw new InvalidOperationException("The allocated frame does not match the execution's immutable Project capture plan.");
    }
}
