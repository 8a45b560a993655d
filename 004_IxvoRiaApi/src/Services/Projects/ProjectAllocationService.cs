/*
 * Picks and reserves the next block of frames a telescope should capture for an imaging project.
 * ReserveNextAsync rejects a telescope that already has an active execution. Otherwise it loads
 * the eligible assignment and target pairs, ranks them, and for each one builds goal readiness
 * from current progress and compiles a capture plan. It skips candidates that yield no plan or
 * fail to compile or decode. The first candidate that succeeds is saved as a Reserved execution
 * with per-goal frame counts and a JSON request built by SerializeRequest, after which project
 * progress is invalidated and a change event is raised.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Carries either a saved reservation or a rejection: the Rejected factory leaves ExecutionId null,
/// the ids as Guid.Empty and Plan null, and sets only the code and reason.
/// </summary>
public sealed record ProjectAllocationReservation(
    Guid? ExecutionId,
    Guid TargetId,
    Guid AssignmentId,
    Guid TelescopeId,
    ProjectCapturePlan? Plan,
    string? PlannedRequestJson,
    Guid ProjectId = default,
    string? RejectionCode = null,
    string? RejectionReason = null)
{
    /// <summary>An execution row was created and holds the planned frames.</summary>
    public bool Succeeded => ExecutionId is not null;

    public static ProjectAllocationReservation Rejected(Guid telescopeId, string code, string reason)
        => new(null, Guid.Empty, Guid.Empty, telescopeId, null, null, RejectionCode: code, RejectionReason: reason);
}

/// <summary>
/// The ProjectEvents dependency is optional; when it is null, ReserveNextAsync saves the
/// reservation without emitting a change event.
/// </summary>
public sealed class ProjectAllocationService(
    IxvoRiaDbContext db,
    ProjectProgressService progress,
    ProjectCapturePlanCompiler compiler,
    IProjectProgressInvalidator invalidator,
    TimeProvider timeProvider,
    ProjectEvents? events = null) : IProjectAllocationService
{
    /// <summary>
    /// Executions in any of these statuses count as holding the telescope in the busy check of
    /// ReserveNextAsync.
    /// </summary>
    private static readonly ProjectExecutionStatus[] ActiveStatuses =
    [
        ProjectExecutionStatus.Reserved,
        ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running,
        ProjectExecutionStatus.StopRequested
    ];

    /// <summary>
    /// Runs after the execution row is saved and before progress invalidation and event emission,
    /// so it observes the committed row.
    /// </summary>
    internal Func<CancellationToken, Task>? AfterExecutionInsertForTests { get; init; }

    /// <summary>
    /// Reserves the frames the telescope captures next: the highest-ranked active assignment on it
    /// (priority, earliest activation, project, target order) whose enabled goals still have
    /// frames to allocate becomes one Reserved execution holding those frames. A rig that already
    /// runs a Project execution gets none.
    /// </summary>
    public async Task<ProjectAllocationReservation> ReserveNextAsync(
        Guid telescopeId,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // An active execution reached through any assignment on this telescope blocks reservation,
        // whatever its project.
        if (await db.ProjectExecutions.AnyAsync(x => x.Assignment.TelescopeId == telescopeId && ActiveStatuses.Contains(x.Status), ct))
            return ProjectAllocationReservation.Rejected(telescopeId, "RigBusy", "A Project execution already holds this telescope.");

        // The filter keeps assignments that are enabled, not failure-paused, past any retry time,
        // and belong to an active, undeleted project. Retry at a later time than now excludes the
        // assignment. Each is then paired with every target of the same project on this telescope,
        // giving one candidate per target.
        var candidates = await db.ProjectTelescopeAssignments.AsNoTracking()
            .Where(x => x.TelescopeId == telescopeId && x.IsEnabled && x.FailurePausedAt == null
                && (x.RetryNotBefore == null || x.RetryNotBefore <= now)
                && x.Project.Status == ImagingProjectStatus.Active && !x.Project.IsDeleted)
            .Join(db.ProjectTargets.Where(target => target.TelescopeId == telescopeId), x => x.ProjectId, target => target.ProjectId,
                (x, target) => new { AssignmentId = x.Id, x.ProjectId, x.Project.Priority, x.Project.ActivatedAt, TargetId = target.Id, target.SortOrder })
            .ToListAsync(ct);

        // Ranking runs in memory: higher Priority first, then earlier ActivatedAt with an unset
        // value sorting last, and ties are broken by project id, target SortOrder and target id.
        // Of two priority-5 projects, the activated one comes before one never activated.
        foreach (var candidate in candidates
                     .OrderByDescending(x => x.Priority)
                     .ThenBy(x => x.ActivatedAt ?? DateTimeOffset.MaxValue)
                     .ThenBy(x => x.ProjectId)
                     .ThenBy(x => x.SortOrder)
                     .ThenBy(x => x.TargetId))
        {
            // SingleAsync throws unless exactly one row matches, and that exception is not caught
            // here.
            var project = await db.ImagingProjects.AsNoTracking().SingleAsync(x => x.Id == candidate.ProjectId, ct);
            // The split query loads the object, goals with channels, and panels that plan
            // compilation, panel choice and SerializeRequest all read.
            var target = await db.ProjectTargets.AsNoTracking().AsSplitQuery()
                .Include(x => x.SpaceObject)
                .Include(x => x.Goals).ThenInclude(x => x.Channel)
                .Include(x => x.Panels)
                .SingleAsync(x => x.Id == candidate.TargetId, ct);
            var projectProgress = await progress.GetAsync(candidate.ProjectId, ct);
            // Only enabled goals of this target with AvailableToAllocate above zero take part,
            // mapped to that count; a duplicate GoalId would make ToDictionary throw.
            var available = projectProgress.Goals
                .Where(x => x.TargetId == target.Id && x.IsEnabled && x.AvailableToAllocate > 0)
                .ToDictionary(x => x.GoalId, x => x.AvailableToAllocate);
            // An Auto goal captures through its channel's filter name.
            var readiness = target.Goals.Where(goal => available.ContainsKey(goal.Id)).Select(goal =>
            {
                // An Auto goal is treated as SelectNamedFilter using its channel's filter name;
                // other modes keep the goal's own device filter name.
                var auto = goal.SelectionMode == ProjectChannelSelectionMode.Auto;
                var filter = auto ? goal.Channel.FilterName : goal.DeviceFilterName;
                var mode = auto ? ProjectChannelSelectionMode.SelectNamedFilter : goal.SelectionMode;
                // KeepCurrentFilter is always feasible and carries a null filter;
                // SelectNamedFilter is feasible only with a non-blank name, so an Auto goal whose
                // channel filter is blank is infeasible; any other mode is infeasible.
                var feasible = mode == ProjectChannelSelectionMode.KeepCurrentFilter
                    || (mode == ProjectChannelSelectionMode.SelectNamedFilter && !string.IsNullOrWhiteSpace(filter));
                return new ProjectGoalReadiness(goal.Id, target.Id, goal.ChannelId, goal.Channel.Code ?? goal.Channel.Name,
                    available[goal.Id], feasible, mode, mode == ProjectChannelSelectionMode.KeepCurrentFilter ? null : filter,
                    goal.ExposureSeconds, goal.Gain, []);
            }).ToArray();
            ProjectCapturePlan? plan;
            ProjectAcquisitionSettings settings;
            // JsonException or InvalidOperationException from compiling or decoding skips this
            // candidate, while any other exception propagates out of ReserveNextAsync.
            try
            {
                plan = compiler.Compile(target, readiness);
                using var document = JsonDocument.Parse(target.AcquisitionSettingsJson);
                settings = ProjectSequenceValueCodecs.DecodeAcquisitionSettings(document.RootElement);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                continue;
            }
            // A null plan means this target has nothing to reserve, so ranking moves on to the
            // next candidate.
            if (plan is null) continue;

            // A mosaic captures its first panel, in panel order, that still misses frames.
            var panel = target.Mode != ProjectTargetMode.Mosaic ? null : target.Panels.OrderBy(x => x.SortOrder)
                .FirstOrDefault(x => projectProgress.Targets.FirstOrDefault(t => t.TargetId == target.Id)?.Panels
                    .FirstOrDefault(p => p.PanelId == x.Id)?.Goals.Any(g => g.Accepted < g.TargetFrames) ?? true);
            // MosaicPanelId stays null for a non-mosaic target, and also for a mosaic whose panels
            // all have every goal's accepted frames at their target. A panel without a progress
            // row counts as still missing frames.
            var execution = new ProjectExecution
            {
                ProjectId = project.Id,
                TargetId = target.Id,
                AssignmentId = candidate.AssignmentId,
                MosaicPanelId = panel?.Id,
                Status = ProjectExecutionStatus.Reserved,
                PlannedRequestJson = SerializeRequest(project, target, plan, settings, projectProgress, panel),
                CreatedAt = timeProvider.GetUtcNow(),
            };
            // Goal rows are added to the execution's collection so one SaveChanges stores them
            // with the execution, one row per plan entry with its planned frame count.
            foreach (var entry in plan.Entries)
                execution.Goals.Add(new ProjectExecutionGoal { ExecutionId = execution.Id, GoalId = entry.GoalId, PlannedFrames = entry.Frames });
            db.ProjectExecutions.Add(execution);
            await db.SaveChangesAsync(ct);
            if (AfterExecutionInsertForTests is not null) await AfterExecutionInsertForTests(ct);
            // Invalidation follows the save so that progress recomputed afterwards includes the
            // newly reserved frames.
            await invalidator.InvalidateAsync(project.Id, ct);
            if (events is not null) await events.EmitExecutionChangedAsync(execution.Id, ct);
            return new ProjectAllocationReservation(execution.Id, target.Id, candidate.AssignmentId, telescopeId, plan,
                execution.PlannedRequestJson, project.Id);
        }

        // Reached when no candidate exists or every candidate was skipped.
        return ProjectAllocationReservation.Rejected(telescopeId, "NoAllocatableWork", "No active Project target on this telescope has frames to allocate.");
    }

    /// <summary>
    /// Builds the JSON request stored on the execution; it throws InvalidOperationException when a
    /// plan goal lacks a progress row or the target lacks a required camera rotation.
    /// </summary>
    internal static string SerializeRequest(
        ImagingProject project,
        ProjectTarget target,
        ProjectCapturePlan plan,
        ProjectAcquisitionSettings settings,
        ProjectProgressDto progress,
        ProjectMosaicPanel? mosaicPanel = null)
    {
        // Each coordinate falls back to the target's value separately when the panel is absent or
        // that panel field is null.
        var coordinates = new ObjectCoordinates(
            mosaicPanel?.RaHours ?? target.RaHours,
            mosaicPanel?.DecDegrees ?? target.DecDegrees,
            mosaicPanel?.Epoch ?? target.Epoch);
        // Progress is indexed by GoalId so each plan entry can carry its goal's target and
        // accepted frame totals alongside the frames allocated now.
        var goalProgress = progress.Goals.ToDictionary(x => x.GoalId);
        var channels = new ProjectChannels(plan.Entries.Select(entry =>
        {
            if (!goalProgress.TryGetValue(entry.GoalId, out var row))
                throw new InvalidOperationException($"Project goal '{entry.GoalId}' has no progress row for its allocation.");
            return new ProjectChannelInput(entry.GoalId, entry.ChannelId, entry.ChannelCode, entry.Frames, row.TargetFrames,
                row.Accepted, entry.ExposureSeconds, entry.Gain, entry.SelectionMode, entry.DeviceFilterName);
        }));
        // allocationIndex is the panel's SortOrder plus one (SortOrder 0 gives 1), or 0 without a
        // panel. allocationCount is the panel count for a mosaic target and 1 otherwise. Channels,
        // plan and settings go through the same codecs that decode the settings in
        // ReserveNextAsync.
        var request = new
        {
            mode = 4,
            image = project.Name,
            introId = target.Id,
            target = target.Label ?? target.SpaceObject.Name,
            targetName = target.SpaceObject.Name,
            coordinates,
            cameraRotationDegrees = target.RequiredCameraRotationDegrees ?? throw new InvalidOperationException("The Project target has no required camera rotation."),
            mosaic = new
            {
                isMosaic = mosaicPanel is not null,
                mosaicPanelId = mosaicPanel?.Id,
                allocationIndex = mosaicPanel is null ? 0 : mosaicPanel.SortOrder + 1,
                allocationCount = target.Mode == ProjectTargetMode.Mosaic ? target.Panels.Count : 1,
                label = mosaicPanel?.Label,
                mode = target.MosaicPlanMode.ToString()
            },
            channels = ProjectSequenceValueCodecs.EncodeChannels(channels),
            capturePlan = ProjectSequenceValueCodecs.EncodeCapturePlan(plan),
            settings = ProjectSequenceValueCodecs.EncodeAcquisitionSettings(settings)
        };
        // The shared SequenceValueTypeRegistry options shape the output; the string is stored as
        // PlannedRequestJson and returned in the reservation.
        return JsonSerializer.Serialize(request, SequenceValueTypeRegistry.JsonOptions);
    }
}
