/*
 * Records capture intents for frames a Project execution is about to take, moves them from Armed
 * to ExposureCompleted or Expired, and counts completed frames against each goal's allocation.
 * ArmAsync validates the request and the execution, then stores an Armed intent whose match window
 * is the exposure length plus ten minutes. MarkExposureCompletedAsync increments the goal's
 * CapturedFrames, narrows MatchUntil to the completion time plus IngestionGrace (never past the
 * original window), and sets the state with a bulk update. ExpireAsync expires one intent;
 * ExpireDueAsync sweeps every unmatched intent whose window has passed. All methods share one
 * DbContext, so tracked entities are reloaded after bulk updates.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Correlates controlled Project execution frames with the shared ingestion pipeline.
/// An exposure completion narrows ingestion matching to a short grace period after the frame ends.
/// </summary>
public sealed class ProjectCaptureIntentService
{
    /// <summary>
    /// How long after an exposure completes ingestion may still match it; shared with the
    /// registry's DefaultLinger so both use the same window.
    /// </summary>
    public static readonly TimeSpan IngestionGrace
        = IxvoRia.Api.Services.Sequencing.ActiveCaptureRegistry.DefaultLinger;

    /// <summary>
    /// Hard cap after the expected exposure end: an intent armed at 12:00:00 for 300 s can never
    /// match after 12:15:00.
    /// </summary>
    public static readonly TimeSpan MaximumPostExposureGrace = TimeSpan.FromMinutes(10);

    private readonly IxvoRiaDbContext _db;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional; when null, completion and expiry skip progress invalidation.
    /// </summary>
    private readonly IProjectProgressInvalidator? _progressInvalidator;
    private readonly ILogger<ProjectCaptureIntentService>? _logger;

    public ProjectCaptureIntentService(
        IxvoRiaDbContext db,
        TimeProvider timeProvider,
        IProjectProgressInvalidator? progressInvalidator = null,
        ILogger<ProjectCaptureIntentService>? logger = null)
    {
        _db = db;
        _clock = timeProvider;
        _progressInvalidator = progressInvalidator;
        _logger = logger;
    }

    public async Task<ProjectCaptureIntent> ArmAsync(
        ProjectCaptureIntentArmRequest request,
        CancellationToken ct = default)
    {
        // Missing telescope or sequence ids are logged as Guid.Empty rather than null.
        var scopeValues = new Dictionary<string, object>
        {
            ["ProjectExecutionId"] = request.ExecutionId,
            ["ProjectGoalId"] = request.GoalId,
            ["TelescopeId"] = request.TelescopeId ?? Guid.Empty,
            ["SequenceInstanceId"] = request.SequenceInstanceId ?? Guid.Empty
        };
        using var logScope = _logger?.BeginScope(scopeValues);

        // IsFinite must come first: NaN compares false against both bounds, so the range pattern
        // alone would let it through.
        if (!double.IsFinite(request.ExposureSeconds) ||
            request.ExposureSeconds is <= 0 or > 86_400)
        {
            throw new InvalidOperationException(
                "A Project capture intent requires an exposure between 0 and 86400 seconds.");
        }

        if (string.IsNullOrWhiteSpace(request.TargetName) ||
            request.TargetName.Length > 200)
        {
            throw new InvalidOperationException(
                "A Project capture intent requires a target name of at most 200 characters.");
        }

        // A null filter name passes, because the null-conditional length compares false against
        // 200.
        if (request.DeviceFilterName?.Length > 200)
        {
            throw new InvalidOperationException(
                "A Project capture intent filter name cannot exceed 200 characters.");
        }

        var execution = await _db.ProjectExecutions
            .Include(x => x.Goals)
            .SingleOrDefaultAsync(x => x.Id == request.ExecutionId, ct)
            ?? throw new InvalidOperationException(
                $"Project execution '{request.ExecutionId}' was not found.");

        // Only Starting or Running executions may arm frames.
        if (execution.Status is not ProjectExecutionStatus.Starting and not ProjectExecutionStatus.Running)
        {
            throw new InvalidOperationException(
                $"Project execution '{execution.Id}' is {execution.Status} and cannot arm another frame.");
        }
        scopeValues["ProjectId"] = execution.ProjectId;

        var goal = execution.Goals.SingleOrDefault(x => x.GoalId == request.GoalId)
            ?? throw new InvalidOperationException(
                $"Goal '{request.GoalId}' is not allocated to Project execution '{execution.Id}'.");

        // Only frames already captured are compared here; the allocation is checked again at
        // completion, where the count actually grows.
        if (goal.CapturedFrames >= goal.PlannedFrames)
        {
            throw new InvalidOperationException(
                $"Goal '{request.GoalId}' has already consumed its entire allocation.");
        }

        var now = _clock.GetUtcNow();

        // Window example: armed at 12:00:00 for 120 s gives MatchUntil 12:12:00. A blank filter
        // name is stored as null, otherwise trimmed.
        var intent = new ProjectCaptureIntent
        {
            ExecutionId = request.ExecutionId,
            TargetId = execution.TargetId,
            GoalId = request.GoalId,
            MosaicPanelId = execution.MosaicPanelId,
            TelescopeId = request.TelescopeId,
            ControllerId = request.ControllerId,
            SequenceInstanceId = request.SequenceInstanceId,
            SequenceStepRunId = request.SequenceStepRunId,
            ChannelId = request.ChannelId,
            DeviceFilterName = string.IsNullOrWhiteSpace(request.DeviceFilterName)
                ? null
                : request.DeviceFilterName.Trim(),
            ExposureSeconds = request.ExposureSeconds,
            Gain = request.Gain,
            TargetName = request.TargetName.Trim(),
            State = ProjectCaptureIntentState.Armed,
            ArmedAt = now,
            MatchUntil = now + TimeSpan.FromSeconds(request.ExposureSeconds) +
                MaximumPostExposureGrace
        };
        scopeValues["ProjectCaptureIntentId"] = intent.Id;

        _db.ProjectCaptureIntents.Add(intent);
        await _db.SaveChangesAsync(ct);
        _logger?.LogInformation("Armed Project capture intent {ProjectCaptureIntentId}", intent.Id);

        return intent;
    }

    public async Task<bool> MarkExposureCompletedAsync(
        Guid intentId,
        DateTimeOffset? completedAt = null,
        CancellationToken ct = default)
    {
        var intent = await _db.ProjectCaptureIntents
            .Include(x => x.Execution)
            .SingleOrDefaultAsync(x => x.Id == intentId, ct)
            ?? throw new InvalidOperationException(
                $"Project capture intent '{intentId}' was not found.");

        // Repeated completion or completion after expiry is a no-op returning false, not an error.
        if (intent.State == ProjectCaptureIntentState.Expired)
            return false;
        if (intent.ExposureCompletedAt != null)
            return false;

        // SingleAsync throws if the execution has no row for this goal.
        var goal = await _db.ProjectExecutionGoals.SingleAsync(
            x => x.ExecutionId == intent.ExecutionId && x.GoalId == intent.GoalId, ct);
        if (goal.CapturedFrames >= goal.PlannedFrames)
        {
            throw new InvalidOperationException(
                $"Project execution '{intent.ExecutionId}' cannot exceed goal '{intent.GoalId}' allocation.");
        }

        var completed = completedAt ?? _clock.GetUtcNow();
        intent.ExposureCompletedAt = completed;
        // Rebuilds the arm-time window; the null-forgiving operator relies on ArmAsync having set
        // ArmedAt.
        var maximumMatchUntil = intent.ArmedAt!.Value +
            TimeSpan.FromSeconds(intent.ExposureSeconds) +
            MaximumPostExposureGrace;
        // Example: armed 12:00:00 for 120 s, completed 12:02:05, so MatchUntil is the earlier of
        // 12:02:05 + IngestionGrace and 12:12:00.
        intent.MatchUntil = new[] { completed + IngestionGrace, maximumMatchUntil }.Min();
        // The increment and the new timestamps are saved in the same SaveChangesAsync call.
        goal.CapturedFrames++;

        await _db.SaveChangesAsync(ct);

        // ExecuteUpdateAsync bypasses SaveChangesInterceptors. Store the state change and
        // refresh the tracked intent so no later caller can write a stale Armed state back.
        await _db.ProjectCaptureIntents
            .Where(x => x.Id == intentId && x.State == ProjectCaptureIntentState.Armed)
            .ExecuteUpdateAsync(s => s.SetProperty(
                x => x.State,
                ProjectCaptureIntentState.ExposureCompleted), ct);

        // After the reload the tracked entity shows the database state: ExposureCompleted if it
        // was Armed, otherwise whatever state it already had.
        await _db.Entry(intent).ReloadAsync(ct);

        _logger?.LogInformation(
            "Completed Project capture intent {ProjectCaptureIntentId} for execution {ProjectExecutionId}",
            intent.Id, intent.ExecutionId);

        // Invalidation runs only after both writes, so readers see the new frame count.
        if (_progressInvalidator is not null)
            await _progressInvalidator.InvalidateAsync(intent.Execution.ProjectId, ct);

        return true;
    }

    public async Task<bool> ExpireAsync(Guid intentId, CancellationToken ct = default)
    {
        var intent = await _db.ProjectCaptureIntents
            .Include(x => x.Execution)
            .SingleOrDefaultAsync(x => x.Id == intentId, ct);

        // An unknown id returns false instead of throwing; Armed and ExposureCompleted intents can
        // both be expired here.
        if (intent is null ||
            intent.State is ProjectCaptureIntentState.Matched
                or ProjectCaptureIntentState.Expired)
        {
            return false;
        }

        // Uses change tracking, so any interceptors on SaveChanges see this transition, unlike the
        // bulk path in ExpireDueAsync.
        intent.State = ProjectCaptureIntentState.Expired;
        await _db.SaveChangesAsync(ct);

        if (_progressInvalidator is not null)
            await _progressInvalidator.InvalidateAsync(intent.Execution.ProjectId, ct);

        return true;
    }

    public async Task<IReadOnlyList<Guid>> ExpireDueAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        // Read without tracking; projecting Execution.ProjectId yields each owning project without
        // loading the execution entity.
        var due = await _db.ProjectCaptureIntents
            .AsNoTracking()
            .Where(x => (x.State == ProjectCaptureIntentState.Armed ||
                        x.State == ProjectCaptureIntentState.ExposureCompleted) &&
                        x.MatchedPhotoId == null &&
                        x.MatchUntil != null &&
                        x.MatchUntil <= now)
            .Select(x => new { x.Id, x.Execution.ProjectId })
            .ToListAsync(ct);
        // With nothing due, no update is issued.
        if (due.Count == 0) return Array.Empty<Guid>();

        var ids = due.Select(x => x.Id).ToList();
        // The state and MatchedPhotoId conditions are repeated so an intent matched or otherwise
        // changed between the query and the update keeps its state.
        await _db.ProjectCaptureIntents
            .Where(x => ids.Contains(x.Id) && x.MatchedPhotoId == null &&
                        (x.State == ProjectCaptureIntentState.Armed ||
                         x.State == ProjectCaptureIntentState.ExposureCompleted))
            .ExecuteUpdateAsync(s => s.SetProperty(
                x => x.State,
                ProjectCaptureIntentState.Expired), ct);
        // Refreshes any tracked copies so a later SaveChangesAsync on this context cannot write an
        // old state back.
        foreach (var entry in _db.ChangeTracker.Entries<ProjectCaptureIntent>()
            .Where(e => ids.Contains(e.Entity.Id)).ToList())
        {
            await entry.ReloadAsync(ct);
        }
        // Project ids come from the earlier query, one per project; the caller handles
        // invalidation, since this method does not use the invalidator.
        return due.Select(x => x.ProjectId).Distinct().ToArray();
    }
}
