using System.Linq.Expressions;
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects.Constraints;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService(
    IxvoRiaDbContext db,
    ProjectDefinitionWriter definitions,
    ProjectProgressService progress,
    IProjectAssignmentReadinessService readiness,
    ProjectSchedulerStateStore scheduler,
    TimeProvider timeProvider,
    IxvoRia.Api.Services.Projects.Constraints.ProjectConstraintRegistry constraintRegistry)
{
    /// <summary>
    /// Statuses counted as an active execution in both the list and the detail counts. A run in any
    /// other status is neither counted nor excluded from the totals by this list.
    /// </summary>
    private static readonly ProjectExecutionStatus[] ActiveExecutionStatuses =
    [
        ProjectExecutionStatus.Preparing,
        ProjectExecutionStatus.Requested,
        ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running,
        ProjectExecutionStatus.Stopping
    ];

    /// <summary>
    /// Kept as an expression, not a delegate, so EF Core can translate it into the SELECT. The
    /// paged list and the single lookup share it, so both return the same columns.
    /// </summary>
    private static readonly Expression<Func<ProjectExecution, ExecutionRowShape>> ExecutionProjection = item =>
        new ExecutionRowShape(
            item.Id,
            item.ProjectId,
            item.AssignmentId,
            item.TelescopeId,
            item.TelescopeName,
            item.TargetId,
            item.TargetVersion == null ? null : new TargetLabel(item.TargetVersion.DisplayName, item.TargetVersion.RightAscensionHours, item.TargetVersion.DeclinationDegrees),
            item.MosaicPanelId,
            item.MosaicPanel == null ? null : new PanelLabel(item.MosaicPanel.GridX, item.MosaicPanel.GridY),
            item.Status,
            item.PlannedRequestJson,
            item.Goals,
            item.SequenceInstanceId,
            item.SequenceInstance == null ? null : item.SequenceInstance.Status.ToString(),
            item.CreatedAt,
            item.StartedAt,
            item.EndedAt,
            item.StopRequestedAt,
            item.StopReason,
            item.ErrorMessage);

    private IxvoRiaDbContext db = db;
    private ProjectDefinitionWriter definitions = definitions;
    private ProjectProgressService progress = progress;
    private IProjectAssignmentReadinessService readiness = readiness;
    private ProjectSchedulerStateStore scheduler = scheduler;
    private TimeProvider timeProvider = timeProvider;
    private IxvoRia.Api.Services.Projects.Constraints.ProjectConstraintRegistry constraintRegistry = constraintRegistry;

    public async Task<IReadOnlyList<ProjectStatusSummaryDto>> ListAsync(
        ImagingProjectStatus? status,
        CancellationToken ct = default)
    {
        var query = db.ImagingProjects.AsNoTracking();
        // Without a status filter, projects of every status are listed.
        if (status is not null) query = query.Where(item => item.Status == status);
        var rows = await query
            .OrderByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Name)
            .Select(item => new ProjectStatusSummaryDto(
                item.Id,
                item.Name,
                item.RowVersion,
                item.Status,
                item.PreferredTelescopeId,
                item.Assignments.Select(assignment => assignment.TelescopeName).ToArray(),
                new ProjectStatusCompletionDto(item.Goals.Sum(goal => goal.RequiredCount), item.Goals.Sum(goal => goal.CompletedCount)),
                item.Executions.Count(execution => ActiveExecutionStatuses.Contains(execution.Status)),
                item.Executions.SelectMany(execution => execution.FrameAssessments).Count(assessment => assessment.Decision == ExecutionFrameAssessmentDecision.Rejected),
                item.Executions.SelectMany(execution => execution.FrameAssessments).Count(assessment => assessment.Decision == ExecutionFrameAssessmentDecision.Accepted),
                item.Executions.OrderByDescending(execution => execution.CreatedAt).ThenByDescending(execution => execution.Id)
                    .Select(execution => (Guid?)execution.Id)
                    .FirstOrDefault(),
                item.CreatedAt,
                item.UpdatedAt))
            .ToArrayAsync(ct);
        return rows;
    }

    public async Task<ProjectDetailDto?> DetailAsync(Guid projectId, CancellationToken ct = default)
    {
        // Detail returns null if the project, its definition or its progress summary is missing.
        // No partial detail is ever built.
        var project = await db.ImagingProjects.AsNoTracking().SingleOrDefaultAsync(item => item.Id == projectId, ct);
        if (project is null) return null;
        var definition = await definitions.GetAsync(projectId, ct);
        if (definition is null) return null;
        var progressSummary = await progress.GetAsync(projectId, ct);
        if (progressSummary is null) return null;
        // The scheduler snapshot is read once, so all scheduler fields in this detail come from
        // the same pass.
        var snapshot = scheduler.Snapshot;
        var schedulerFacts = snapshot.Scheduler?.Evaluations
            .Where(candidate => candidate.ProjectId == projectId)
            .Select(candidate => new SchedulerCandidate(
                candidate.TelescopeId,
                snapshot.ObservationInstants.TryGetValue(candidate.TelescopeId, out var instant) ? instant.TelescopeName : candidate.TelescopeId.ToString(),
                candidate))
            .ToArray() ?? [];
        var statusReasons = StatusReasons(definition.Project, schedulerFacts);
        // All counts come from one aggregate query instead of loading executions and frame
        // assessments.
        var counts = await db.ImagingProjects.AsNoTracking()
            .Where(item => item.Id == projectId)
            .Select(item => new
            {
                ActiveExecutions = item.Executions.Count(execution => ActiveExecutionStatuses.Contains(execution.Status)),
                LinkedSessions = item.Sessions.Count(),
                RejectedFrames = item.Executions.SelectMany(execution => execution.FrameAssessments).Count(assessment => assessment.Decision == ExecutionFrameAssessmentDecision.Rejected),
                AcceptedFrames = item.Executions.SelectMany(execution => execution.FrameAssessments).Count(assessment => assessment.Decision == ExecutionFrameAssessmentDecision.Accepted),
                LatestExecutionId = item.Executions.OrderByDescending(execution => execution.CreatedAt).ThenByDescending(execution => execution.Id)
                    .Select(execution => (Guid?)execution.Id).FirstOrDefault(),
            })
            .SingleAsync(ct);

        // Zip pairs the two assignment lists by position and stops at the shorter one. This relies
        // on both lists coming back in the same order and with the same length. Any extra item on
        // either side is silently dropped.
        var assignments = definition.Project.Assignments.Zip(definition.Assignments, (model, row) => new ProjectAssignmentOverviewDto(
            model.Id,
            model.TelescopeId,
            model.TelescopeName,
            model.Enabled,
            model.SafetyMonitorId,
            row.SoftwareUpdatedAt,
            model.SoftwareEffectiveFrom,
            model.SoftwareEffectiveUntil,
            row.Software?.Focuser,
            row.Software?.Guider,
            row.Software?.PlateSolver,
            row.SoftwareIssues.Count > 0,
            row.SoftwareIssues,
            row.UnavailableAt,
            row.UnavailableReason,
            readiness.EvaluateSoftware(row.Software, model.SoftwareEffectiveFrom, model.SoftwareEffectiveUntil)
                .Select(result => new ProjectSoftwareReadinessDto(result.Issue, result.Reason))
                .ToArray())).ToArray();
        // Goals are paired by position in the same way as assignments, so both goal lists must
        // share order and length.
        var goals = definition.Project.Goals.Zip(definition.Goals, (model, row) =>
        {
            // A goal whose request JSON cannot be parsed still produces a row. The fallback object
            // has none of the read keys, so type and filter become null and the numbers become 0.
            var request = ParseJson(row.LiveRequestJson);
            return new ProjectGoalDetailDto(
            model.Id,
            model.DisplayOrder,
            model.Name,
            model.Enabled,
            model.RequiredCount,
            model.CompletedCount,
            model.RemainingCount,
            model.Percent,
            request.TryGetProperty("type", out var type) ? type.GetString() : null,
            request.TryGetProperty("filterName", out var filter) ? filter.GetString() : null,
            request.TryGetProperty("exposureDurationSeconds", out var exposure) ? exposure.GetDouble() : 0,
            request.TryGetProperty("gain", out var gain) && gain.TryGetInt32(out var parsedGain) ? parsedGain : 0,
            request.TryGetProperty("offset", out var offset) && offset.TryGetInt32(out var parsedOffset) ? parsedOffset : 0,
            request.TryGetProperty("binningX", out var binningX) && binningX.TryGetInt32(out var parsedX) ? parsedX : 0,
            request.TryGetProperty("binningY", out var binningY) && binningY.TryGetInt32(out var parsedY) ? parsedY : 0,
            row.SequenceStatus);
        }).ToArray();
        var windows = definition.Project.ObservationWindows
            .Select(item => new ProjectObservationWindowDto(item.Id, item.LocalStartTime, item.Duration, item.TimeZoneId))
            .ToArray();
        var targets = progressSummary.Targets.Select(model =>
        {
            // Targets are matched by id, not position. A progress target without a definition row
            // gets no channels, and its panels get no sequence status.
            var row = definition.Targets.FirstOrDefault(item => item.Id == model.Id);
            var channels = row?.ChannelPlans.Select(plan => new ProjectTargetChannelPlanDto(
                plan.Id,
                plan.StableOrdinal,
                plan.Name,
                plan.Enabled,
                plan.FilterName,
                plan.ExposureDurationSeconds,
                plan.Gain,
                plan.Offset,
                plan.BinningX,
                plan.BinningY,
                plan.RequiredCount,
                plan.CompletedCount,
                plan.RemainingCount,
                plan.Percent,
                plan.SequenceStatus)).ToArray() ?? [];
            var panels = model.Panels.Select(panel =>
            {
                var panelRow = row?.Panels.FirstOrDefault(item => item.Id == panel.Id);
                var panelChannels = panelRow?.ChannelProgress.Select(item => new ProjectMosaicPanelSequenceProgressDto(
                    item.ProjectGoalId,
                    item.Name,
                    item.RequiredCount,
                    item.CompletedCount,
                    item.RemainingCount,
                    item.LiveSequenceStatus));
                return new ProjectMosaicPanelDetailDto(
                    panel.Id,
                    panel.GridX,
                    panel.GridY,
                    panel.Enabled,
                    panel.RequiredCount,
                    panel.CompletedCount,
                    panel.RemainingCount,
                    panel.Percent,
                    panelRow?.SequenceStatus,
                    panelChannels ?? []);
            }).ToArray();
            var geometry = row?.MosaicGeometry;
            return new ProjectTargetDetailDto(
                model.Id,
                model.StableOrdinal,
                model.DisplayName,
                model.Mode,
                model.RightAscensionHours,
                model.DeclinationDegrees,
                model.RequiredCount,
                model.CompletedCount,
                model.RemainingCount,
                model.Percent,
                GridSize(model.Mode, geometry?.PanelCountX, geometry?.MosaicPanelCountX ?? 0),
                GridSize(model.Mode, geometry?.PanelCountY, geometry?.MosaicPanelCountY ?? 0),
                geometry?.MosaicPanelSpacingX ?? 0,
                geometry?.MosaicPanelSpacingY ?? 0,
                geometry?.MosaicRotationDegrees ?? 0,
                geometry?.MosaicRotationDirection,
                progressSummary.Rigs.FirstOrDefault(rig => rig.TelescopeId == model.TelescopeId)?.FirstActiveAt,
                channels,
                panels);
        }).ToArray();

        return new ProjectDetailDto(
            project.Id,
            project.Name,
            project.Description,
            project.RowVersion,
            project.Status,
            project.PreferredTelescopeId,
            project.CreatedAt,
            project.UpdatedAt,
            progressSummary.Executions.Count,
            counts.LatestExecutionId,
            counts.ActiveExecutions,
            progressSummary.Executions.Count(execution => execution.Imaging == ProjectImagingSignal.Failed),
            counts.LinkedSessions,
            counts.RejectedFrames,
            counts.AcceptedFrames,
            project.EligibilityMode,
            ReadMinimumAltitude(project.EligibilityConfigJson),
            project.TrackingSafetyState,
            project.Blocker,
            project.LastError,
            snapshot.SafeIdle,
            project.LastScheduledAt,
            progressSummary.Scheduler.EvaluatedAt,
            progressSummary.Scheduler.Rigs,
            project.RecurrenceJson,
            assignments,
            windows,
            statusReasons,
            goals,
            targets,
            snapshot.LastSuccessfulPassAt,
            snapshot.LastError);
    }

    public Task<ProjectProgressDto?> ProgressAsync(Guid projectId, CancellationToken ct = default)
        => progress.GetAsync(projectId, ct);

    public async Task<ProjectPageDto<ProjectExecutionDto>?> ExecutionsAsync(Guid projectId, int page, int pageSize, CancellationToken ct = default)
    {
        if (!await ExistsAsync(projectId, ct)) return null;
        var (boundedPage, boundedSize) = Page(page, pageSize);
        var query = db.ProjectExecutions.AsNoTracking().Where(item => item.ProjectId == projectId);
        // The total is counted with the same filter before paging, so it covers every page.
        var total = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(item => item.CreatedAt)
            .ThenByDescending(item => item.Id)
            .Skip((boundedPage - 1) * boundedSize)
            .Take(boundedSize)
            .Select(ExecutionProjection)
            .ToListAsync(ct);
        return new ProjectPageDto<ProjectExecutionDto>(rows.Select(ToExecutionDto).ToArray(), boundedPage, boundedSize, total);
    }

    public async Task<ProjectPageDto<ProjectSessionDto>?> SessionsAsync(Guid projectId, int page, int pageSize, CancellationToken ct = default)
    {
        if (!await ExistsAsync(projectId, ct)) return null;
        var (boundedPage, boundedSize) = Page(page, pageSize);
        var query = db.ProjectSessions.AsNoTracking().Where(item => item.ProjectId == projectId);
        var total = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(item => item.Session.StartedAt)
            .ThenByDescending(item => item.SessionId)
            .ThenBy(item => item.TargetId)
            .Skip((boundedPage - 1) * boundedSize)
            .Take(boundedSize)
            .Select(item => new ProjectSessionDto(
                item.SessionId,
                item.TargetId,
                item.FirstExecutionId,
                item.LinkedAt,
                item.Session.TelescopeId,
                item.Session.Telescope == null ? null : item.Session.Telescope.Name,
                item.Session.Status,
                item.Session.StartedAt,
                item.Session.CompletedAt,
                item.Session.PhotoBuckets.SelectMany(bucket => bucket.Photos).Count()))
            .ToListAsync(ct);
        return new ProjectPageDto<ProjectSessionDto>(rows, boundedPage, boundedSize, total);
    }

    public async Task<ProjectPageDto<ProjectFrameDecisionDto>?> FramesAsync(
        Guid projectId,
        string? decision,
        Guid? goalId,
        Guid? targetId,
        Guid? panelId,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        // Only the exact, case-sensitive enum names are accepted. Any other value returns null,
        // the same result as an unknown project, so callers cannot tell the two cases apart.
        if (decision is not null &&
            decision is not (nameof(ExecutionFrameAssessmentDecision.Accepted) or nameof(ExecutionFrameAssessmentDecision.Rejected)))
        {
            return null;
        }

        if (!await ExistsAsync(projectId, ct)) return null;
        // This is null when the singleton quality profile row does not exist.
        var globalMetricsCompletedAt = await db.GlobalSequenceQualityProfiles
            .Where(item => item.Id == GlobalSequenceQualityProfile.SingletonId)
            .Select(item => (DateTimeOffset?)item.MetricsBackfillCompletedAt)
            .FirstOrDefaultAsync(ct);
        var (boundedPage, boundedSize) = Page(page, pageSize);
        var query = db.PhotoQualityAssessments.AsNoTracking()
            .Where(item => item.ProjectId == projectId);
        // The decision is compared through its enum name, which matches the names checked above.
        if (decision is not null) query = query.Where(item => item.Decision.ToString() == decision);
        if (goalId is not null) query = query.Where(item => item.ProjectGoalId == goalId);
        if (targetId is not null) query = query.Where(item => item.TargetId == targetId);
        if (panelId is not null) query = query.Where(item => item.MosaicPanelId == panelId);
        var total = await query.CountAsync(ct);
        var rows = await query.OrderByDescending(item => item.EvaluatedAt).ThenByDescending(item => item.PhotoId)
            .Skip((boundedPage - 1) * boundedSize).Take(boundedSize)
            .Select(item => new ProjectFrameDecisionDto(
                item.PhotoId,
                item.SessionId,
                item.Photo.BucketId,
                item.ExecutionId,
                item.ProjectGoalId,
                item.TargetId,
                item.MosaicPanelId,
                item.Metrics != null ? (DateTimeOffset?)item.Metrics.UpdatedAt : null,
                item.Decision,
                item.EvaluatedAt,
                item.MetricSchemaVersion,
                item.ReasonsJson,
                item.TargetVersionId,
                item.PanelVersionId,
                item.Photo.ThumbnailPath.Value))
            .ToListAsync(ct);
        IReadOnlyList<ProjectFrameDecisionDto> materialized = rows
            .Select(item => Project.Services.ProjectQualityAssessmentService.CurrentOutcome(
                item.Decision,
                item.FileName,
                item.MetricsUpdatedAt,
                item.MetricSchemaVersion,
                globalMetricsCompletedAt))
            .ToArray();
        return new ProjectPageDto<ProjectFrameDecisionDto>(materialized, boundedPage, boundedSize, total);
    }

    public async Task<ProjectEligibilityDto?> EligibilityAsync(Guid projectId, CancellationToken ct = default)
    {
        var project = await db.ImagingProjects.AsNoTracking()
            .Where(item => item.Id == projectId)
            .Select(item => new { item.Id, item.Status, item.EligibilityMode, item.EligibilityConfigJson })
            .SingleOrDefaultAsync(ct);
        if (project is null) return null;
        var targets = await db.ProjectTargets.AsNoTracking().Where(item => item.ProjectId == projectId)
            .Select(item => new
            {
                item.Id,
                item.DisplayName,
                item.TelescopeId,
                constraints = item.Constraints.Select(constraint => new { constraint.Id, constraint.TypeId }).ToArray(),
            })
            .ToArrayAsync(ct);
        var schedulerFacts = scheduler.Snapshot.Scheduler?.Evaluations
            .Where(candidate => candidate.ProjectId == projectId)
            .Select(candidate => new SchedulerCandidate(
                candidate.TelescopeId,
                scheduler.Snapshot.ObservationInstants.TryGetValue(candidate.TelescopeId, out var instant)
                    ? instant.TelescopeName
                    : candidate.TelescopeId.ToString(),
                candidate))
            .ToArray() ?? [];
        var assignments = await db.ProjectAssignments.AsNoTracking().Where(item => item.ProjectId == projectId)
            .Select(item => new { item.Enabled, item.SoftwareAssessment })
            .ToArrayAsync(ct);
        // Targets missing mosaic geometry are counted as one issue, not one issue per target.
        var missingGeometry = await db.ProjectTargets.AsNoTracking().Where(item => item.ProjectId == projectId && item.MosaicGeometry == null).CountAsync(ct);
        var missingMetadata = await db.ProjectTargetChannelPlans.AsNoTracking().Where(item => item.Target.ProjectId == projectId && item.MetadataJson == null).CountAsync(ct);
        var telescopeFacts = await db.ProjectAssignments.AsNoTracking().Where(item => item.ProjectId == projectId)
            .Join(db.Telescopes.AsNoTracking(), item => item.TelescopeId, item => item.Id, (item, telescope) => (Guid?)telescope.Id)
            .ToArrayAsync(ct);
        var issues = new List<ProjectConfigurationIssueDto>();
        if (project.Status != ImagingProjectStatus.Active) issues.Add(new(ProjectConfigurationIssueCode.ProjectInactive, "Project status", $"Project status is {project.Status}"));
        if (targets.Length == 0) issues.Add(new(ProjectConfigurationIssueCode.NoTargets, "Project", "No target is enabled for scheduling"));
        if (missingGeometry > 0) issues.Add(new(ProjectConfigurationIssueCode.MissingGeometry, "Mosaic target", "Mosaic target geometry is missing"));
        if (missingMetadata > 0) issues.Add(new(ProjectConfigurationIssueCode.MissingMetadata, "Channel metadata", "Channel metadata requires refresh"));
        foreach (var target in targets)
        {
            // An empty string means the target's telescope has a matching assignment and telescope
            // row. Any non-empty value both triggers the issue and becomes its message prefix.
            var telescopeName = telescopeFacts.Contains(target.TelescopeId) ? "" : "Assigned telescope, ";
            if (telescopeName.Length > 0) issues.Add(new(ProjectConfigurationIssueCode.MissingImagingTelescope, target.DisplayName, $"{telescopeName}Disabled at target"));
            var schedulerCandidate = schedulerFacts.FirstOrDefault(candidate => candidate.TelescopeId == target.TelescopeId);
            foreach (var constraint in target.constraints)
            {
                // A null result means the scheduler has no verdict for this constraint. Either
                // there is no candidate for the telescope, or evaluation stopped before reaching
                // it.
                ProjectConstraintEvaluationResult? result = schedulerCandidate?.Candidate.Constraints?.FirstOrDefault(item => item.ConstraintId == constraint.Id);
                if (result is null)
                {
                    issues.Add(new ProjectConfigurationIssueDto(
                        ProjectConfigurationIssueCode.SchedulerConstraintUnknown,
                        "Constraint evaluation",
                        $"{target.DisplayName}: constraint was not reached because {schedulerCandidate?.Candidate.Summary ?? "no current scheduler pass exists"}."));
                    continue;
                }
                // Satisfied constraints add nothing. Unsatisfied ones and any other verdict are
                // reported under different codes.
                if (result.Verdict == ProjectConstraintVerdict.Satisfied) continue;
                if (result.Verdict == ProjectConstraintVerdict.Unsatisfied)
                {
                    issues.Add(new(ProjectConfigurationIssueCode.SchedulerConstraintUnsatisfied, "Constraint", $"{target.DisplayName}: {result.Summary}"));
                }
                else
                {
                    issues.Add(new(ProjectConfigurationIssueCode.SchedulerConstraintUnknown, "Constraint", $"{target.DisplayName}: {result.Summary}"));
                }
            }
        }
        for (var index = 0; index < assignments.Length; index++)
        {
            // Assignments are numbered from 1 in messages, in the order the query returned them.
            if (!assignments[index].Enabled) issues.Add(new(ProjectConfigurationIssueCode.MissingImagingTelescope, "Assignment", $"Assignment {index + 1} is disabled"));
            foreach (var reason in readiness.EvaluateSoftware(assignments[index].SoftwareAssessment))
            {
                issues.Add(new(ProjectConfigurationIssueCode.MissingSoftware, $"Assignment {index + 1}", reason.Reason));
            }
        }
        // The project counts as eligible only when no issue of any kind was collected.
        return new ProjectEligibilityDto(projectId, issues, issues.Count == 0);
    }

    public ProjectSchedulerStatusDto Scheduler() => new(
        scheduler.Snapshot.LastSuccessfulPassAt,
        scheduler.Snapshot.LastError,
        scheduler.Snapshot.Scheduler?.Rigs ?? [],
        scheduler.Snapshot.SafeIdle);

    public async Task<ProjectExecutionDto?> ExecutionAsync(Guid executionId, CancellationToken ct = default)
    {
        var row = await db.ProjectExecutions.AsNoTracking().Where(item => item.Id == executionId).Select(ExecutionProjection).SingleOrDefaultAsync(ct);
        return row is null ? null : ToExecutionDto(row);
    }

    private Task<bool> ExistsAsync(Guid projectId, CancellationToken ct)
        => db.ImagingProjects.AsNoTracking().AnyAsync(item => item.Id == projectId, ct);

    /// <summary>
    /// Page numbers below 1 become 1, and page sizes are clamped to 1..100. For example, page 0
    /// with size 500 gives page 1 with size 100, and the skip is then (1-1)*100 = 0.
    /// </summary>
    private static (int Page, int Size) Page(int page, int pageSize) => (Math.Max(1, page), Math.Clamp(pageSize, 1, 100));

    private static int GridSize(ProjectTargetMode mode, int? maximum, int fallback)
    {
        if (mode != ProjectTargetMode.Mosaic) return 1;
        // For mosaics, the maximum is the highest zero-based grid index, so a maximum of 2 means 3
        // panels. Without a maximum, the fallback count is used, raised to at least 1. Non-mosaic
        // targets are always a 1x1 grid.
        return maximum is null ? Math.Max(fallback, 1) : maximum.Value + 1;
    }

    private static JsonElement ParseJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Returns a small object rather than throwing, so callers can always call
            // TryGetProperty on the result. A malformed planned request or goal request therefore
            // shows as an object with only "version".
            return JsonDocument.Parse("{\"version\":1}").RootElement.Clone();
        }
    }

    private static IReadOnlyList<string> ParseCodes(string json)
    {
        try
        {
            // A JSON null literal deserializes to null and becomes an empty list. Malformed JSON
            // becomes a single placeholder code.
            return JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch (JsonException)
        {
            return ["AssessmentReasonUnreadable"];
        }
    }

    private static string DescribeReason(string code) => code switch
    {
        "WrongTarget" => "The frame is linked to a different target.",
        "WrongChannel" => "The frame is linked to a different channel.",
        "EccentricityTooHigh" => "Star eccentricity exceeds the Project limit.",
        "FwhmTooHigh" => "FWHM exceeds the Project limit.",
        "StarCountTooLow" => "The detected star count is below the Project minimum.",
        "MetadataPending" => "Quality metadata is still being evaluated.",
        _ => string.Concat(code.Select((character, index) => index > 0 && char.IsUpper(character)
            ? $" {char.ToLowerInvariant(character)}"
            : character.ToString())),
    };

    private static double? ReadMinimumAltitude(string configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            // Only a finite number is accepted. A missing key, a non-number, NaN or infinity all
            // give null, as do empty or malformed JSON.
            return document.RootElement.TryGetProperty("minimumAltitudeDegrees", out var altitude)
                && altitude.TryGetDouble(out var value) && double.IsFinite(value)
                    ? value
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private IReadOnlyList<ProjectStatusReasonDto> StatusReasons(
        ProjectBase project,
        IReadOnlyList<SchedulerCandidate> schedulerFacts)
    {
        // An inactive project reports one Paused reason and skips per-target evaluation entirely.
        if (project.Status != ImagingProjectStatus.Active)
        {
            return [new ProjectStatusReasonDto(null, "Project", null, null, "Status",
                ProjectStatusReasonResult.Paused, "ProjectNotActive", $"Project is {project.Status}.")];
        }

        if (project.Targets.Count == 0)
        {
            return [new ProjectStatusReasonDto(null, "Project", null, null, "Scheduler",
                ProjectStatusReasonResult.Blocked, "NoTargets", "No target is defined.")];
        }

        var reasons = new List<ProjectStatusReasonDto>();
        foreach (var target in project.Targets)
        {
            var targetCandidates = schedulerFacts
                .Where(candidate => candidate.Candidate.TargetId == target.Id)
                .ToArray();
            // When the scheduler evaluated this target, its candidates are the only source of
            // reasons. The assignment fallback below applies only when no candidate exists.
            if (targetCandidates.Length > 0)
            {
                reasons.AddRange(targetCandidates.SelectMany(candidate => CandidateStatusReasons(candidate, target)));
                continue;
            }

            // A target without a telescope, or whose telescope has no assignment, is reported as
            // blocked. Its constraints are then not listed.
            var assignment = target.TelescopeId is null
                ? null
                : project.Assignments.FirstOrDefault(item => item.TelescopeId == target.TelescopeId);
            if (assignment is null)
            {
                reasons.Add(new ProjectStatusReasonDto(null, "Project", target.Id, target.DisplayName,
                    "Scheduler", ProjectStatusReasonResult.Blocked, "NoAssignments",
                    $"'{target.DisplayName}' has no telescope."));
                continue;
            }

            reasons.Add(new ProjectStatusReasonDto(
                assignment.TelescopeId,
                assignment.TelescopeName,
                target.Id,
                target.DisplayName,
                "Scheduler",
                ProjectStatusReasonResult.Unknown,
                "EvaluationPending",
                "Waiting for the scheduler to evaluate this telescope."));
            reasons.AddRange(target.Constraints.Select(definition => new ProjectStatusReasonDto(
                assignment.TelescopeId,
                assignment.TelescopeName,
                target.Id,
                target.DisplayName,
                ConstraintName(definition.TypeId),
                ProjectStatusReasonResult.Unknown,
                "ConstraintNotEvaluated",
                "Waiting for the scheduler to evaluate this constraint.")));
        }

        return reasons;
    }

    private IReadOnlyList<ProjectStatusReasonDto> CandidateStatusReasons(
        SchedulerCandidate schedulerCandidate,
        TargetBase target)
    {
        var candidate = schedulerCandidate.Candidate;
        // Capacity is one scheduler row plus one row per constraint, so the list is sized for the
        // most it can hold.
        var reasons = new List<ProjectStatusReasonDto>(target.Constraints.Count + 1)
        {
            new(
                schedulerCandidate.TelescopeId,
                schedulerCandidate.TelescopeName,
                target.Id,
                target.DisplayName,
                "Scheduler",
                candidate.Eligible ? ProjectStatusReasonResult.Met : ProjectStatusReasonResult.NotMet,
                candidate.ReasonCode,
                candidate.Eligible ? "This telescope is eligible for the Project." : candidate.Summary),
        };
        foreach (var definition in target.Constraints)
        {
            var result = candidate.Constraints?.FirstOrDefault(item => item.ConstraintId == definition.Id);
            // Constraints missing from the candidate are shown as not evaluated, using the
            // scheduler's stop summary as the reason.
            if (result is null)
            {
                reasons.Add(new ProjectStatusReasonDto(
                    schedulerCandidate.TelescopeId,
                    schedulerCandidate.TelescopeName,
                    target.Id,
                    target.DisplayName,
                    ConstraintName(definition.TypeId),
                    ProjectStatusReasonResult.Unknown,
                    "ConstraintNotEvaluated",
                    $"Not evaluated because the scheduler stopped at: {candidate.Summary}"));
                continue;
            }

            reasons.Add(new ProjectStatusReasonDto(
                schedulerCandidate.TelescopeId,
                schedulerCandidate.TelescopeName,
                target.Id,
                target.DisplayName,
                ConstraintName(definition.TypeId),
                result.Verdict switch
                {
                    ProjectConstraintVerdict.Satisfied => ProjectStatusReasonResult.Met,
                    ProjectConstraintVerdict.Unsatisfied => ProjectStatusReasonResult.NotMet,
                    _ => ProjectStatusReasonResult.Unknown,
                },
                result.IssueCode ?? "ConstraintSatisfied",
                result.Summary));
        }
        return reasons;
    }

    private string ConstraintName(string typeId)
        => constraintRegistry.TryGet(typeId, out var evaluator) ? evaluator.Descriptor.DisplayName : typeId;

    private static ProjectExecutionDto ToExecutionDto(ExecutionRowShape row) => new(
        row.Id,
        row.ProjectId,
        row.AssignmentId,
        row.TelescopeId,
        row.TelescopeName,
        row.TargetId,
        row.TargetLabel,
        row.MosaicPanelId,
        row.PanelLabel,
        row.Status,
        ParseJson(row.PlannedRequestJson),
        row.Goals,
        row.SequenceInstanceId,
        row.SequenceStatus,
        row.CreatedAt,
        row.StartedAt,
        row.EndedAt,
        row.StopRequestedAt,
        row.StopReason,
        row.ErrorMessage);
}
