/*
 * Builds read-only status views of imaging projects: a project list, a per-target requirement
 * check, and an execution history. Each public query projects a project through the shared
 * ProjectSelector expression into plain records, then maps those records in memory into DTOs.
 * MapRequirementStatus checks every target and each of its goals against fixed rules and turns
 * each failed rule into a blocker entry. The execution view also merges sequence-instance rows
 * with assignment rows that have no sequence yet. It decodes each row's stored request JSON into a
 * summary and falls back to placeholder values when decoding fails.
 */
using System.Linq.Expressions;
using System.Text.Json;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Devices;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService(AppDbContext db) : IProjectStatusReadService
{
    /// <summary>
    /// Lists every project, most recently updated first, each with its assignment count and full
    /// requirement status.
    /// </summary>
    public async Task<IReadOnlyList<ProjectListItemDto>> ListAsync(CancellationToken ct)
    {
        var projects = await db.ImagingProjects
            .AsNoTracking()
            .OrderByDescending(project => project.UpdatedAt)
            .Select(ProjectSelector)
            .ToListAsync(ct);

        // Mapping runs after ToListAsync because MapRequirementStatus is ordinary C# and only runs
        // in memory, on the records the query has already loaded.
        return projects.Select(MapProjectListItem).ToList();
    }

    /// <summary>
    /// Returns null when no project has the given id; otherwise returns the same requirement status
    /// that ListAsync computes for each project.
    /// </summary>
    public async Task<ProjectRequirementStatusDto?> GetRequirementStatusAsync(Guid projectId, CancellationToken ct)
    {
        var project = await db.ImagingProjects
            .AsNoTracking()
            .Where(item => item.Id == projectId)
            .Select(ProjectSelector)
            .FirstOrDefaultAsync(ct);

        return project is null ? null : MapRequirementStatus(project);
    }

    /// <summary>
    /// Combines the project's requirement status with its execution rows, newest first.
    /// </summary>
    public async Task<ProjectExecutionStatusDto?> GetExecutionStatusAsync(Guid projectId, CancellationToken ct)
    {
        var project = await db.ImagingProjects
            .AsNoTracking()
            .Where(item => item.Id == projectId)
            .Select(ProjectSelector)
            .FirstOrDefaultAsync(ct);
        if (project is null)
        {
            return null;
        }

        // Execution rows are only queried once the project is known to exist, so an unknown id
        // costs a single query.
        var executions = await GetLatestExecutionsAsync(projectId, ct);
        return new ProjectExecutionStatusDto(
            project.Id,
            project.Name,
            project.Status,
            MapRequirementStatus(project),
            executions.Select(MapExecution).ToList(),
            project.UpdatedAt);
    }

    /// <summary>
    /// Kept as an expression tree so that all three queries can reuse it and EF Core can translate
    /// it, including the nested ordering by SortOrder, into one SQL projection. Targets, goals,
    /// constraints and geofence points come back already sorted, and a target without a telescope
    /// gets a null telescope name.
    /// </summary>
    private static readonly Expression<Func<ImagingProject, ProjectBase>> ProjectSelector = x => new ProjectBase(
            x.Id,
            x.Name,
            x.Priority,
            x.Status,
            x.UpdatedAt,
            x.Targets.OrderBy(target => target.SortOrder).Select(target => new TargetBase(
                target.Id,
                target.Label,
                target.DisplayName,
                target.SortOrder,
                target.SpaceObjectId,
                target.RaHours,
                target.DecDegrees,
                target.Mode,
                target.TelescopeId,
                target.Telescope == null ? null : target.Telescope.DisplayName,
                target.PanelCount,
                target.GridRows,
                target.GridColumns,
                target.DarknessRequirement,
                target.SunsetOffsetMinutes,
                target.SunriseOffsetMinutes,
                target.Goals.OrderBy(goal => goal.SortOrder).Select(goal => new GoalBase(
                    goal.Id,
                    goal.Filter,
                    goal.TargetFrames,
                    goal.CompletedFrames,
                    goal.SingleSubSeconds,
                    goal.TargetIntegrationSeconds,
                    goal.CompletedIntegrationSeconds,
                    goal.Gain,
                    goal.Offset,
                    goal.Binning,
                    goal.CoolingTargetC,
                    goal.Priority,
                    goal.Status)).ToList(),
                target.Constraints.OrderBy(constraint => constraint.SortOrder).Select(constraint => new ConstraintBase(
                    constraint.Id,
                    constraint.Type,
                    constraint.Label,
                    constraint.MinAltitudeDegrees,
                    constraint.MaxAltitudeDegrees,
                    constraint.ExpectedMaterial,
                    constraint.HardConstraint,
                    constraint.Points.OrderBy(point => point.SortOrder).Select(point => new GeoConstraintPointBase(
                        point.Id,
                        point.Latitude,
                        point.Longitude,
                        point.RadiusMeters)).ToList())).ToList()))
                .ToList(),
            x.Assignments.Select(assignment => new AssignmentBase(
                assignment.Id,
                assignment.TelescopeId,
                assignment.Telescope.DisplayName,
                assignment.Source,
                assignment.Priority,
                assignment.RequestJson,
                assignment.Enabled,
                assignment.Status,
                assignment.UpdatedAt)).ToList());

    /// <summary>
    /// Merges two sources into one history. Each sequence instance becomes a row whose AssignmentId
    /// is the instance's ProjectExecutionAssignmentId. Each assignment that no instance refers to
    /// becomes an extra row.
    /// </summary>
    private async Task<IReadOnlyList<ExecutionRowShape>> GetLatestExecutionsAsync(Guid projectId, CancellationToken ct)
    {
        // Sequence-instance rows carry run data but leave PanelLabel and PlannedRequestJson null,
        // set Status to Ready, and pass an empty goal list. A null telescope name becomes "Unknown
        // telescope".
        var executionRows = await (
            from sequenceInstance in db.SequenceInstances.AsNoTracking()
            where sequenceInstance.ProjectId == projectId
            orderby sequenceInstance.CreatedAt descending
            select new ExecutionRowShape(
                sequenceInstance.Id,
                sequenceInstance.ProjectId,
                sequenceInstance.ProjectExecutionAssignmentId,
                sequenceInstance.TelescopeId,
                sequenceInstance.TelescopeName ?? "Unknown telescope",
                sequenceInstance.TargetId,
                sequenceInstance.TargetLabel,
                sequenceInstance.MosaicPanelId,
                null,
                ProjectExecutionStatus.Ready,
                null,
                Array.Empty<ProjectExecutionGoalDto>(),
                sequenceInstance.Id,
                sequenceInstance.Status,
                sequenceInstance.CreatedAt,
                sequenceInstance.StartedAt,
                sequenceInstance.EndedAt,
                sequenceInstance.StopRequestedAt,
                sequenceInstance.StopReason,
                sequenceInstance.ErrorMessage)
            ).ToListAsync(ct);

        // This set of assignment ids is what stops an assignment from being listed twice. For
        // example, if instance S points at assignment A, A's own row is dropped further down and S
        // stands for it.
        var assignmentIds = new HashSet<Guid>(executionRows.Select(x => x.AssignmentId));
        // Assignment rows use the assignment id as both Id and AssignmentId and carry the planned
        // request JSON and the target's goals. All sequence and run-time fields are null. The
        // panel label is taken from the panel whose PanelIndex equals CurrentPanelIndex, or is
        // null when no panel matches.
        var assignmentRows = await (
            from assignment in db.ProjectExecutionAssignments.AsNoTracking()
            where assignment.Project.Id == projectId
            orderby assignment.UpdatedAt descending
            select new ExecutionRowShape(
                assignment.Id,
                assignment.Project.Id,
                assignment.Id,
                assignment.TelescopeId,
                assignment.Telescope.DisplayName,
                assignment.Target.Id,
                assignment.Target.Label,
                null,
                assignment.Target.Panels.Where(panel => panel.PanelIndex == assignment.CurrentPanelIndex).Select(panel => panel.Label).FirstOrDefault(),
                assignment.Status,
                assignment.RequestJson,
                assignment.Target.Goals.OrderBy(goal => goal.SortOrder).Select(goal => new ProjectExecutionGoalDto(
                    goal.Id,
                    goal.Filter,
                    goal.TargetFrames,
                    goal.CompletedFrames,
                    goal.SingleSubSeconds,
                    goal.TargetIntegrationSeconds,
                    goal.CompletedIntegrationSeconds)).ToList(),
                null,
                null,
                assignment.CreatedAt,
                null,
                null,
                null,
                null,
                null)
            ).ToListAsync(ct);

        var extraRows = assignmentRows
            .Where(row => !assignmentIds.Contains(row.AssignmentId))
            .ToList();

        // The two row kinds share one CreatedAt ordering. For an instance this is the instance's
        // creation time; for an assignment it is the assignment's creation time.
        return executionRows.Concat(extraRows).OrderByDescending(x => x.CreatedAt).ToList();
    }

    /// <summary>
    /// AssignmentCount counts assignment records, so two assignments to the same telescope count as
    /// two.
    /// </summary>
    private static ProjectListItemDto MapProjectListItem(ProjectBase x)
    {
        var requirementStatus = MapRequirementStatus(x);
        return new ProjectListItemDto(
            x.Id,
            x.Name,
            x.Priority,
            x.Status,
            x.UpdatedAt,
            x.Assignments.Count,
            requirementStatus);
    }

    /// <summary>
    /// The allowed set holds the telescope id of every assignment and is passed to each target
    /// check. The option list has one entry per assignment, so the same telescope can appear more
    /// than once in it.
    /// </summary>
    private static ProjectRequirementStatusDto MapRequirementStatus(ProjectBase project)
    {
        var allowedTelescopeIds = project.Assignments.Select(x => x.TelescopeId).ToHashSet();
        var telescopeOptions = project.Assignments.Select(x => new ProjectEligibleTelescopeDto(x.TelescopeId, x.TelescopeName)).ToList();

        return new ProjectRequirementStatusDto(
            project.Id,
            project.Name,
            project.Status,
            telescopeOptions,
            project.Targets.Select(target => MapTargetRequirementStatus(target, allowedTelescopeIds)).ToList());
    }

    /// <summary>
    /// Builds one target's status. Target-level checks run first, then per-goal checks, and the
    /// goal blockers are appended to the target's list. The target is ready only when neither level
    /// produced any blocker.
    /// </summary>
    private static ProjectTargetRequirementStatusDto MapTargetRequirementStatus(TargetBase target, IReadOnlySet<Guid> allowedTelescopeIds)
    {
        // An altitude window counts only when both bounds and a non-blank ExpectedMaterial are
        // present; an incomplete window is left out silently and adds no blocker.
        var constraintWindows = target.Constraints
            .Where(constraint => constraint.Type == ProjectConstraintType.AltitudeWindow
                && constraint.MinAltitudeDegrees.HasValue
                && constraint.MaxAltitudeDegrees.HasValue
                && !string.IsNullOrWhiteSpace(constraint.ExpectedMaterial))
            .Select(constraint => new ProjectConstraintWindowStatusDto(
                constraint.ExpectedMaterial!,
                constraint.MinAltitudeDegrees!.Value,
                constraint.MaxAltitudeDegrees!.Value,
                constraint.HardConstraint))
            .ToList();

        // A geofence needs at least three points, so a constraint with two points is dropped.
        var geofences = target.Constraints
            .Where(constraint => constraint.Type == ProjectConstraintType.GeoFence && constraint.Points.Count >= 3)
            .Select(constraint => new GeofenceDefinition(
                constraint.Label,
                constraint.Points.Select(point => new GeofencePoint(point.Latitude, point.Longitude, point.RadiusMeters)).ToList()))
            .ToList();

        var totalGoals = target.Goals.Count;
        // readyGoals counts goals whose stored Status is Ready. It does not depend on the blocker
        // checks below, so a goal can be counted here and still have blockers.
        var readyGoals = target.Goals.Count(x => x.Status == ProjectGoalStatus.Ready);
        var blockers = new List<ProjectRequirementBlockerDto>();

        // An empty Guid is treated as "no catalog object linked".
        if (target.SpaceObjectId == Guid.Empty)
        {
            blockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingSpaceObject, "This target is not linked to an approved catalog object.", "target", new { target.Label }));
        }

        // The else-if means the allowed-telescope check only runs when the target has both a
        // telescope id and a non-blank name. A target without a telescope therefore gets only the
        // MissingTelescopeScope blocker.
        if (target.TelescopeId is null || string.IsNullOrWhiteSpace(target.TelescopeName))
        {
            blockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingTelescopeScope, "This target has no assigned telescope scope.", "target", new { target.Label }));
        }
        else if (!allowedTelescopeIds.Contains(target.TelescopeId.Value))
        {
            blockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.DisabledTelescopeAssignment, $"{target.TelescopeName} is not allowed to execute this imaging project.", "target", new { target.Label }));
        }

        // Grid dimensions are only required for mosaics. PanelCount 4 with GridRows 0 adds a
        // blocker, while PanelCount 1 with 0×0 passes.
        if (target.PanelCount > 1 && (target.GridRows <= 0 || target.GridColumns <= 0))
        {
            blockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingMosaicGridDimensions, "This multi-panel mosaic target has no grid dimensions.", "target", new { target.Label }));
        }

        // A target with no goals is blocked here, and the goal loop below then adds nothing.
        if (totalGoals == 0)
        {
            blockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingGoals, "This target has no imaging goal.", "target", new { target.Label }));
        }

        // Each goal is checked on its own and can collect all three blockers at once. For example,
        // a blank filter with TargetFrames 0 yields two.
        var goals = target.Goals.Select(goal =>
        {
            var goalBlockers = new List<ProjectRequirementBlockerDto>();
            if (string.IsNullOrWhiteSpace(goal.Filter))
            {
                goalBlockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingFilter, "This imaging goal has no selected filter.", "goal", new { goal.Id, goal.Filter }));
            }
            if (goal.TargetFrames <= 0)
            {
                goalBlockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingTargetFrames, "This imaging goal has no target frame count.", "goal", new { goal.Id, goal.Filter }));
            }
            if (goal.SingleSubSeconds <= 0)
            {
                goalBlockers.Add(new ProjectRequirementBlockerDto(ProjectRequirementBlockerCode.MissingSingleSubDuration, "This imaging goal has no single sub duration.", "goal", new { goal.Id, goal.Filter }));
            }

            // The goal's ready flag is true only when none of its own checks failed; target-level
            // blockers do not affect it.
            return new ProjectRequirementGoalDto(
                goal.Id,
                goal.Filter,
                goal.TargetFrames,
                goal.CompletedFrames,
                goal.SingleSubSeconds,
                goal.TargetIntegrationSeconds,
                goal.CompletedIntegrationSeconds,
                goal.Gain,
                goal.Offset,
                goal.Binning,
                goal.CoolingTargetC,
                goal.Priority,
                goal.Status,
                goalBlockers.Count == 0,
                goalBlockers);
        }).ToList();

        // Goal blockers are flattened into the target's list. Because of this, the target's
        // overall readiness also reflects every goal problem.
        blockers.AddRange(goals.SelectMany(x => x.Blockers));

        // Summed as double so large per-goal totals cannot overflow an int. For example, goals of
        // 3600 and 1800 seconds give 5400.0.
        var totalTargetIntegrationSeconds = target.Goals.Sum(goal => (double)goal.TargetIntegrationSeconds);
        // Grid rows and columns are passed through as stored; no check here stops them from being
        // zero for single-panel targets.
        var requiredGeometryRows = target.GridRows;
        var requiredGeometryColumns = target.GridColumns;
        var supportsTelescopeMap = IxvoRia.Devices.IndiClient.IndiSubframeGeometry.TryNormalizeTelescopeSensorSize(120, 3024, 4032, out _, out _, out _);

        return new ProjectTargetRequirementStatusDto(
            target.Id,
            target.Label,
            target.DisplayName,
            target.SortOrder,
            target.SpaceObjectId,
            target.RaHours,
            target.DecDegrees,
            target.Mode,
            target.TelescopeId,
            target.TelescopeName,
            target.PanelCount,
            totalTargetIntegrationSeconds,
            target.DarknessRequirement,
            target.SunsetOffsetMinutes,
            target.SunriseOffsetMinutes,
            constraintWindows.Count > 0,
            readyGoals,
            totalGoals,
            requiredGeometryRows,
            requiredGeometryColumns,
            supportsTelescopeMap,
            goals,
            blockers.Count == 0,
            blockers,
            constraintWindows,
            geofences);
    }

    /// <summary>
    /// Goals default to an empty list when the row has none. The planned request is always returned
    /// as a summary, even when the row has no JSON.
    /// </summary>
    private static ProjectExecutionRequestStatusDto MapExecution(ExecutionRowShape execution)
    {
        // Sequence-instance rows have a null request JSON, so they always get the fallback
        // summary.
        var request = MapPlannedRequest(execution.PlannedRequestJson);
        var goals = execution.Goals ?? Array.Empty<ProjectExecutionGoalDto>();
        return new ProjectExecutionRequestStatusDto(
            execution.Id,
            execution.AssignmentId,
            execution.TelescopeId,
            execution.TelescopeName,
            execution.TargetId,
            execution.TargetLabel,
            execution.MosaicPanelId,
            execution.PanelLabel,
            execution.Status,
            execution.SequenceInstanceId,
            execution.SequenceStatus,
            execution.CreatedAt,
            execution.StartedAt,
            execution.EndedAt,
            execution.StopRequestedAt,
            execution.StopReason,
            execution.ErrorMessage,
            request,
            goals);
    }

    /// <summary>
    /// Any failure, including a null string (the serializer throws on null), malformed JSON or a
    /// JSON "null" literal, returns the fallback summary instead of throwing.
    /// </summary>
    private static ProjectPlannedRequestSummaryDto MapPlannedRequest(string? requestJson)
    {
        try
        {
            // The null-forgiving operator only silences the compiler. A null requestJson still
            // throws, and the catch below turns that into the fallback summary.
            var request = JsonSerializer.Deserialize<StartImagingSequenceRequestDto>(requestJson!);
            if (request is null)
            {
                return CreateFallbackRequestSummary(null);
            }

            return new ProjectPlannedRequestSummaryDto(
                request.TargetLabel,
                request.FilterName,
                request.TargetCount,
                request.ExposureSeconds,
                request.Gain,
                request.Offset,
                request.BinX,
                request.BinY,
                request.CoolerTargetC,
                request.MosaicPanelId,
                request.Geometry,
                request.DarknessRequirement,
                request.SunsetOffsetMinutes,
                request.SunriseOffsetMinutes);
        }
        catch
        {
            return CreateFallbackRequestSummary(null);
        }
    }

    /// <summary>
    /// Every call in this file passes null, so the result is always the placeholder set: "Unknown
    /// planned target", "Unknown filter", zero counts and offsets, nulls for optional settings, and
    /// darkness requirement None.
    /// </summary>
    private static ProjectPlannedRequestSummaryDto CreateFallbackRequestSummary(StartImagingSequenceRequestDto? request) => new(
        request?.TargetLabel ?? "Unknown planned target",
        request?.FilterName ?? "Unknown filter",
        request?.TargetCount ?? 0,
        request?.ExposureSeconds ?? 0,
        request?.Gain,
        request?.Offset,
        request?.BinX,
        request?.BinY,
        request?.CoolerTargetC,
        request?.MosaicPanelId,
        request?.Geometry,
        request?.DarknessRequirement ?? ProjectDarknessRequirement.None,
        request?.SunsetOffsetMinutes ?? 0,
        request?.SunriseOffsetMinutes ?? 0);

    private sealed partial record ExecutionRowShape(
        Guid Id,
        Guid ProjectId,
        Guid AssignmentId,
        Guid TelescopeId,
        string TelescopeName,
        Guid TargetId,
        string TargetLabel,
        Guid? MosaicPanelId,
        string? PanelLabel,
        ProjectExecutionStatus Status,
        string? PlannedRequestJson,
        IReadOnlyList<ProjectExecutionGoalDto>? Goals,
        Guid? SequenceInstanceId,
        SequenceInstanceStatus? SequenceStatus,
        DateTimeOffset CreatedAt,
        DateTimeOffset? StartedAt,
        DateTimeOffset? EndedAt,
        DateTimeOffset? StopRequestedAt,
        string? StopReason,
        string? ErrorMessage);

    /// <summary>
    /// The in-memory shape that ProjectSelector produces. It is shared by the list, requirement and
    /// execution views, so a field added here must also be filled in by the selector.
    /// </summary>
    private sealed record ProjectBase(
        Guid Id,
        string Name,
        int Priority,
        ImagingProjectStatus Status,
        DateTimeOffset UpdatedAt,
        IReadOnlyList<TargetBase> Targets,
        IReadOnlyList<AssignmentBase> Assignments);

    private sealed partial record TargetBase(
        Guid Id,
        string Label,
        string DisplayName,
        int SortOrder,
        Guid SpaceObjectId,
        double RaHours,
        double DecDegrees,
        ProjectTargetMode Mode,
        Guid? TelescopeId,
        string? TelescopeName,
        int PanelCount,
        int GridRows,
        int GridColumns,
        ProjectDarknessRequirement DarknessRequirement,
        int SunsetOffsetMinutes,
        int SunriseOffsetMinutes,
        IReadOnlyList<GoalBase> Goals,
        IReadOnlyList<ConstraintBase> Constraints);
}
