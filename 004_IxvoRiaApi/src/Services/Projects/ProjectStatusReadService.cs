/*
 * Builds read-only status views of imaging projects from the database and the scheduler's
 * in-memory snapshot. ListAsync reads every project's targets, goals, constraints and assignments
 * in one projected query, adds an implicit darkness constraint to each target in memory, then
 * loads aggregated frame, intent, allocation and current-execution counts for those projects in a
 * batch before the summaries are assembled. The paged readers for executions, sessions and frames
 * first confirm the project exists and return null otherwise, then clamp paging, count the
 * filtered rows and fetch one ordered page. Status reasons combine each target's scheduler
 * candidates with its constraint definitions to explain why work is or is not running.
 */
using System.Linq.Expressions;
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models;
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
    /// Executions in these states count as live. LoadFactsAsync uses them to limit open
    /// allocations, armed intents and the current-execution list, and Contains over this array
    /// becomes an IN filter in the query.
    /// </summary>
    private static readonly ProjectExecutionStatus[] ActiveExecutionStatuses =
    [
        ProjectExecutionStatus.Reserved,
        ProjectExecutionStatus.Launching,
        ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running,
        ProjectExecutionStatus.StopRequested
    ];

    /// <summary>
    /// Kept as an expression tree so EF Core turns it into one SQL projection, including the
    /// per-goal frame counts. Both ExecutionsAsync and ExecutionAsync use it, and ToExecutionDto
    /// finishes the DTO in memory because the planned request JSON has to be parsed.
    /// </summary>
    private static readonly Expression<Func<ProjectExecution, ExecutionRowShape>> ExecutionProjection = item =>
        new ExecutionRowShape(
            item.Id,
            item.ProjectId,
            item.AssignmentId,
            item.Assignment.TelescopeId,
            item.Assignment.Telescope.Name,
            item.TargetId,
            item.Target.Label ?? item.Target.SpaceObject.Name,
            item.MosaicPanelId,
            item.MosaicPanel == null ? null : item.MosaicPanel.Label,
            item.Status,
            item.PlannedRequestJson,
            item.Goals.Select(goal => new ProjectExecutionGoalDto(goal.GoalId, goal.Goal.ChannelId, goal.Goal.Channel.Code ?? goal.Goal.Channel.Name,
                goal.PlannedFrames, goal.CapturedFrames, goal.ReleasedFrames)).ToList(),
            item.SequenceInstance == null ? null : item.SequenceInstance.Id,
            item.SequenceInstance == null ? null : item.SequenceInstance.Status,
            item.CreatedAt,
            item.StartedAt,
            item.EndedAt,
            item.StopRequestedAt,
            item.StopReason,
            item.ErrorMessage);

    /// <summary>
    /// A field initialized from a primary-constructor parameter of the same name makes the members
    /// below read the field and not capture the parameter.
    /// </summary>
    private IxvoRiaDbContext db = db;
    private ProjectDefinitionWriter definitions = definitions;
    private ProjectProgressService progress = progress;
    private IProjectAssignmentReadinessService readiness = readiness;
    private ProjectSchedulerStateStore scheduler = scheduler;
    private TimeProvider timeProvider = timeProvider;
    private IxvoRia.Api.Services.Projects.Constraints.ProjectConstraintRegistry constraintRegistry = constraintRegistry;

    /// <summary>
    /// A null status lists every project. Rows come back newest-update first, with ties broken by
    /// name, and each row is then enriched with batch-loaded facts and the current scheduler
    /// snapshot.
    /// </summary>
    public async Task<IReadOnlyList<ProjectStatusSummaryDto>> ListAsync(
        ImagingProjectStatus? status = null,
        CancellationToken ct = default)
    {
        var query = db.ImagingProjects.AsNoTracking();
        if (status is not null) query = query.Where(item => item.Status == status);
        var rows = await query
            .OrderByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Name)
            .Select(ProjectSelector)
            .ToListAsync(ct);
        // This runs on the materialized rows. Records are copied with with-expressions, so the
        // darkness entry ends up after the stored constraints, which are already limited to
        // enabled ones and ordered by SortOrder.
        rows = rows.Select(project => project with
        {
            Targets = project.Targets.Select(target => target with
            {
                Constraints = [.. target.Constraints, ImplicitDarkness(target.DarknessRequirement, target.SunsetOffsetMinutes, target.SunriseOffsetMinutes)],
            }).ToList(),
        }).ToList();
        // All project ids go into one batch, so the fact queries run once per list call and not
        // once per project. An empty list yields an empty id set, and every fact query then
        // returns no rows.
        var facts = await LoadFactsAsync(rows.Select(item => item.Id).ToArray(), ct);
        return Projects(rows, facts, scheduler.Snapshot);
    }

    /// <summary>
    /// The status shape of a project, read in one query; the implicit darkness constraint is added
    /// to each target afterwards, as readiness evaluates it.
    /// </summary>
    private static readonly Expression<Func<ImagingProject, ProjectBase>> ProjectSelector = x => new ProjectBase(
        x.Id,
        x.Name,
        x.Priority,
        x.Status,
        x.UpdatedAt,
        x.Targets.OrderBy(target => target.SortOrder).Select(target => new TargetBase(
            target.Id,
            target.Label ?? target.SpaceObject.Name,
            target.SpaceObject.CommonName ?? target.SpaceObject.Name,
            target.SortOrder,
            target.SpaceObjectId,
            target.RaHours,
            target.DecDegrees,
            target.Mode,
            target.TelescopeId,
            target.Telescope == null ? null : target.Telescope.Name,
            target.Panels.Count(),
            (target.Panels.Max(panel => panel.Row) ?? 0) + 1,
            (target.Panels.Max(panel => panel.Column) ?? 0) + 1,
            target.DarknessRequirement,
            target.SunsetOffsetMinutes,
            target.SunriseOffsetMinutes,
            target.Goals.OrderBy(goal => goal.SortOrder).Select(goal => new GoalBase(
                goal.Id, goal.ChannelId, goal.Channel.Code ?? goal.Channel.Name, goal.TargetFrames, goal.IsEnabled)).ToList(),
            target.Constraints.Where(constraint => constraint.IsEnabled).OrderBy(constraint => constraint.SortOrder)
                .Select(constraint => new ConstraintBase(constraint.Id, constraint.TypeId, constraint.ConfigJson, constraint.SortOrder)).ToList()))
            .ToList(),
        x.Assignments.Select(assignment => new AssignmentBase(
            assignment.Id,
            assignment.TelescopeId,
            assignment.Telescope.Name,
            assignment.IsEnabled,
            assignment.Telescope.SiteLatitude,
            assignment.Telescope.SiteLongitude,
            assignment.ConsecutiveFailures,
            assignment.RetryNotBefore,
            assignment.FailurePausedAt)).ToList(),
        x.CreatedAt);

    /// <summary>
    /// Frame, intent and allocation counts of the listed projects, keyed the way
    /// <see cref="Projects"/> reads them.
    /// </summary>
    private sealed record StatusFacts(
        IReadOnlyDictionary<(Guid TargetId, Guid GoalId), (int Accepted, int Rejected, ProjectStatusFrameCell[] Cells)> Frames,
        IReadOnlyDictionary<(Guid ProjectId, Guid GoalId), ProjectStatusIntentCount> Intents,
        IReadOnlyDictionary<(Guid ProjectId, Guid GoalId), int> Allocations,
        IReadOnlyDictionary<(Guid ProjectId, Guid GoalId), int> ActiveArmed,
        IReadOnlyList<CurrentExecutionRow> CurrentExecutions);

    /// <summary>
    /// Five separate queries, each filtered by the project id set and grouped in the database, so
    /// only aggregates cross the wire. Each result is turned into a lookup keyed by target or
    /// project plus goal.
    /// </summary>
    private async Task<StatusFacts> LoadFactsAsync(IReadOnlyCollection<Guid> projectIds, CancellationToken ct)
    {
        // One cell per target, goal and mosaic panel. Decisions other than Accepted or Rejected
        // fall into neither count, so a cell's two numbers can add up to less than its assessment
        // count.
        var cells = await db.ProjectFrameAssessments.AsNoTracking()
            .Where(item => projectIds.Contains(item.ProjectId))
            .GroupBy(item => new { item.TargetId, item.GoalId, item.MosaicPanelId })
            .Select(group => new ProjectStatusFrameCell(group.Key.TargetId, group.Key.GoalId, group.Key.MosaicPanelId,
                group.Count(item => item.EffectiveDecision == ProjectEffectiveDecision.Accepted),
                group.Count(item => item.EffectiveDecision == ProjectEffectiveDecision.Rejected)))
            .ToListAsync(ct);
        // Panels are rolled up into per-target, per-goal totals, and the panel cells are kept for
        // the grid. Panel A with 3 accepted and 1 rejected plus panel B with 2 accepted gives (5,
        // 1, [A, B]).
        var frames = cells.GroupBy(cell => (cell.TargetId, cell.GoalId))
            .ToDictionary(group => group.Key, group => (group.Sum(x => x.Accepted), group.Sum(x => x.Rejected), group.ToArray()));
        // Live intents are armed or exposing; an exposed frame awaits its file.
        var intents = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(item => projectIds.Contains(item.Execution.ProjectId))
            .GroupBy(item => new { item.Execution.ProjectId, item.GoalId })
            .Select(group => new ProjectStatusIntentCount(group.Key.ProjectId, group.Key.GoalId,
                group.Count(item => item.State == ProjectCaptureIntentState.Armed
                    || item.State == ProjectCaptureIntentState.WaitingForSafety
                    || item.State == ProjectCaptureIntentState.ExposureInProgress),
                group.Count(item => item.State == ProjectCaptureIntentState.ExposureCompleted)))
            .ToListAsync(ct);
        // Open frames are planned minus captured minus released, summed over every goal row of a
        // live execution. Rows of 10-4-2 and 3-5-0 sum to 4 + (-2) = 2, because the clamp to zero
        // below is applied to the group total and not to each row.
        var allocations = await db.ProjectExecutionGoals.AsNoTracking()
            .Where(item => projectIds.Contains(item.Execution.ProjectId) && ActiveExecutionStatuses.Contains(item.Execution.Status))
            .GroupBy(item => new { item.Execution.ProjectId, item.GoalId })
            .Select(group => new { group.Key.ProjectId, group.Key.GoalId,
                Open = group.Sum(item => item.PlannedFrames - item.CapturedFrames - item.ReleasedFrames) })
            .ToListAsync(ct);
        // Unlike the intent counts above, this counts only Armed intents, and only those whose
        // execution is still in a live state.
        var activeArmed = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(item => projectIds.Contains(item.Execution.ProjectId) && ActiveExecutionStatuses.Contains(item.Execution.Status)
                && item.State == ProjectCaptureIntentState.Armed)
            .GroupBy(item => new { item.Execution.ProjectId, item.GoalId })
            .Select(group => new { group.Key.ProjectId, group.Key.GoalId, Count = group.Count() })
            .ToListAsync(ct);
        // Kept as a list and not a dictionary, because one project or target can have more than
        // one live execution at a time.
        var current = await db.ProjectExecutions.AsNoTracking()
            .Where(item => projectIds.Contains(item.ProjectId) && ActiveExecutionStatuses.Contains(item.Status))
            .Select(item => new CurrentExecutionRow(item.ProjectId, item.TargetId, new ProjectCurrentExecutionDto(
                item.Id, item.AssignmentId, item.Assignment.TelescopeId, item.TargetId,
                item.Target.Label ?? item.Target.SpaceObject.Name, item.MosaicPanelId,
                item.MosaicPanel == null ? null : item.MosaicPanel.Label, item.Status,
                item.SequenceInstance == null ? null : item.SequenceInstance.Id,
                item.CreatedAt, item.StartedAt, item.StopRequestedAt, item.StopReason)))
            .ToListAsync(ct);
        // ToDictionary throws on duplicate keys. Each key here is a GroupBy key from its own
        // query, so it is unique within its dictionary.
        return new StatusFacts(
            frames,
            intents.ToDictionary(item => (item.ProjectId, item.GoalId)),
            allocations.ToDictionary(item => (item.ProjectId, item.GoalId), item => Math.Max(0, item.Open)),
            activeArmed.ToDictionary(item => (item.ProjectId, item.GoalId), item => item.Count),
            current);
    }

    /// <summary>
    /// Pure delegation. Progress figures come from ProjectProgressService and not from the queries
    /// in this class.
    /// </summary>
    public Task<ProjectProgressDto?> ProgressAsync(Guid projectId, CancellationToken ct = default)
        => progress.GetAsync(projectId, ct);

    /// <summary>
    /// Null means the project does not exist, which keeps it apart from an existing project with an
    /// empty page. The total is counted on the unpaged filter, and ordering by Id after CreatedAt
    /// gives rows with equal timestamps a fixed place across pages.
    /// </summary>
    public async Task<ProjectPageDto<ProjectExecutionDto>?> ExecutionsAsync(Guid projectId, int page, int pageSize, CancellationToken ct = default)
    {
        if (!await ExistsAsync(projectId, ct)) return null;
        // Out-of-range input is corrected, not rejected. Page 0 with size 500 becomes page 1 with
        // size 100.
        var (boundedPage, boundedSize) = Page(page, pageSize);
        var query = db.ProjectExecutions.AsNoTracking().Where(item => item.ProjectId == projectId);
        var total = await query.CountAsync(ct);
        // Page 3 with size 20 skips 40 rows and takes the next 20.
        var rows = await query
            .OrderByDescending(item => item.CreatedAt)
            .ThenByDescending(item => item.Id)
            .Skip((boundedPage - 1) * boundedSize)
            .Take(boundedSize)
            .Select(ExecutionProjection)
            .ToListAsync(ct);
        // The DTO conversion runs after ToListAsync because it parses the planned request JSON,
        // which the query cannot do.
        return new ProjectPageDto<ProjectExecutionDto>(rows.Select(ToExecutionDto).ToArray(), boundedPage, boundedSize, total);
    }

    /// <summary>
    /// Same existence check and paging as ExecutionsAsync. Rows come newest session first, ties are
    /// ordered by session id descending, and rows sharing a session are ordered by target id.
    /// </summary>
    public async Task<ProjectPageDto<ProjectSessionDto>?> SessionsAsync(Guid projectId, int page, int pageSize, CancellationToken ct = default)
    {
        if (!await ExistsAsync(projectId, ct)) return null;
        var (boundedPage, boundedSize) = Page(page, pageSize);
        var query = db.ProjectSessions.AsNoTracking().Where(item => item.ProjectId == projectId);
        var total = await query.CountAsync(ct);
        // The photo count covers every photo in every bucket of the linked session and is computed
        // inside the query.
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

    /// <summary>
    /// Frame assessments for a project, optionally narrowed by decision, goal, target and panel.
    /// All filters combine with AND.
    /// </summary>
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
        // The decision text must match an enum name exactly, case included, so "accepted" is
        // refused. That refusal returns the same null as an unknown project.
        if (decision is not null &&
            decision is not (nameof(ProjectEffectiveDecision.Accepted) or nameof(ProjectEffectiveDecision.Rejected)))
        {
            return null;
        }

        if (!await ExistsAsync(projectId, ct)) return null;
        var (boundedPage, boundedSize) = Page(page, pageSize);
        var query = db.ProjectFrameAssessments.AsNoTracking()
            .Where(item => item.ProjectId == projectId);
        if (decision is not null)
        {
            // This cannot fail, because the guard above allows only the two names of existing enum
            // members.
            var wanted = Enum.Parse<ProjectEffectiveDecision>(decision);
            query = query.Where(item => item.EffectiveDecision == wanted);
        }
        if (goalId is not null) query = query.Where(item => item.GoalId == goalId);
        if (targetId is not null) query = query.Where(item => item.TargetId == targetId);
        if (panelId is not null) query = query.Where(item => item.MosaicPanelId == panelId);
        var total = await query.CountAsync(ct);
        // Rows are ordered by evaluation time, falling back to creation time, with photo id as a
        // tie-breaker. The page is cut before the inner join with Photos, so the join only adds
        // file, bucket and thumbnail data to that page.
        var rows = await query.OrderByDescending(item => item.EvaluatedAt ?? item.CreatedAt).ThenByDescending(item => item.PhotoId)
            .Skip((boundedPage - 1) * boundedSize).Take(boundedSize)
            .Join(db.Photos.AsNoTracking(), item => item.PhotoId, photo => photo.Id, (item, photo) => new
            {
                item.Id, item.PhotoId, item.ExecutionId, item.GoalId, item.TargetId,
                TargetLabel = item.Target.Label ?? item.Target.SpaceObject.Name,
                item.MosaicPanelId,
                PanelLabel = item.MosaicPanel == null ? null : item.MosaicPanel.Label,
                item.Goal.ChannelId,
                ChannelCode = item.Goal.Channel.Code ?? item.Goal.Channel.Name,
                item.AutomaticDecision, item.ManualOverride, item.EffectiveDecision, item.ReasonCodesJson,
                item.StarCount, item.FwhmPixels, item.FwhmArcseconds, item.Eccentricity,
                SessionId = photo.PhotoBucket == null ? (Guid?)null : photo.PhotoBucket.SessionId,
                photo.PhotoBucketId, photo.FileName, photo.CapturedAt, photo.DiscoveredAt,
                photo.DownloadStatus, photo.ThumbnailStatus, photo.ThumbnailPath, photo.IsApproved,
            })
            .ToListAsync(ct);
        // This part runs in memory. Reason codes are parsed from their JSON and described one by
        // one, a missing panel label becomes an empty string, and the thumbnail flag is true only
        // when its status is Generated and a path is stored.
        IReadOnlyList<ProjectFrameDecisionDto> materialized = rows
            .Select(item =>
            {
                var codes = ParseCodes(item.ReasonCodesJson);
                return new ProjectFrameDecisionDto(item.Id, item.PhotoId, item.ExecutionId, item.GoalId, item.TargetId,
                    item.TargetLabel, item.MosaicPanelId, item.PanelLabel ?? string.Empty, item.ChannelId, item.ChannelCode,
                    item.AutomaticDecision, item.ManualOverride, item.EffectiveDecision, codes, codes.Select(DescribeReason).ToArray(),
                    item.StarCount, item.FwhmPixels, item.FwhmArcseconds, item.Eccentricity, item.SessionId, item.PhotoBucketId,
                    item.FileName, item.CapturedAt, item.DiscoveredAt, item.DownloadStatus, item.ThumbnailStatus,
                    item.ThumbnailStatus == ThumbnailStatus.Generated && item.ThumbnailPath != null, item.IsApproved);
            })
            .ToArray();
        return new ProjectPageDto<ProjectFrameDecisionDto>(materialized, boundedPage, boundedSize, total);
    }

    /// <summary>
    /// Taken straight from the scheduler snapshot with no database access. When the snapshot holds
    /// no scheduler state, the rig list is empty and not null.
    /// </summary>
    public ProjectSchedulerStatusDto Scheduler() => new(
        scheduler.Snapshot.LastSuccessfulPassAt,
        scheduler.Snapshot.LastError,
        scheduler.Snapshot.Scheduler?.Rigs ?? [],
        scheduler.Snapshot.SafeIdle);

    /// <summary>
    /// Uses the shared projection. SingleOrDefault yields null for an unknown id, and that null is
    /// passed on to the caller.
    /// </summary>
    public async Task<ProjectExecutionDto?> ExecutionAsync(Guid executionId, CancellationToken ct = default)
    {
        var row = await db.ProjectExecutions.AsNoTracking().Where(item => item.Id == executionId).Select(ExecutionProjection).SingleOrDefaultAsync(ct);
        return row is null ? null : ToExecutionDto(row);
    }

    /// <summary>
    /// AnyAsync only checks that a row exists and loads no project data.
    /// </summary>
    private Task<bool> ExistsAsync(Guid projectId, CancellationToken ct)
        => db.ImagingProjects.AsNoTracking().AnyAsync(item => item.Id == projectId, ct);

    /// <summary>
    /// Page numbers have a lower bound of 1 only, while the page size is limited to the range 1 to
    /// 100.
    /// </summary>
    private static (int Page, int Size) Page(int page, int pageSize) => (Math.Max(1, page), Math.Clamp(pageSize, 1, 100));

    /// <summary>
    /// A non-mosaic target is always one cell wide. For a mosaic, a highest index of 2 gives 3
    /// cells, and with no highest index the fallback is used, raised to 1 if it is smaller.
    /// </summary>
    private static int GridSize(ProjectTargetMode mode, int? maximum, int fallback)
    {
        if (mode != ProjectTargetMode.Mosaic) return 1;
        return maximum is null ? Math.Max(fallback, 1) : maximum.Value + 1;
    }

    /// <summary>
    /// Clone is required because the JsonDocument is disposed when the method returns and its
    /// RootElement would become unusable. Malformed JSON is replaced by a minimal object that holds
    /// only version 1.
    /// </summary>
    private static JsonElement ParseJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{\"version\":1}").RootElement.Clone();
        }
    }

    /// <summary>
    /// Known codes get fixed sentences. Any other code is split at each capital after the first
    /// character and those capitals are lowered, so "ExposureTooShort" reads "Exposure too short".
    /// </summary>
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

    /// <summary>
    /// Returns null for blank or malformed config, or when ProjectConstraintJson.TryGetFiniteDouble
    /// gives no value for "minimumAltitudeDegrees". Callers therefore see a single absent state for
    /// all of these cases.
    /// </summary>
    private static double? ReadMinimumAltitude(string configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            return ProjectConstraintJson.TryGetFiniteDouble(document.RootElement, "minimumAltitudeDegrees", out var value)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks run in order and the first two end early. An inactive project gets one Paused reason,
    /// and an active one without targets gets one Blocked reason. Otherwise each target is
    /// explained by its scheduler candidates if it has any, by a missing telescope, or by
    /// placeholder rows waiting for evaluation.
    /// </summary>
    private IReadOnlyList<ProjectStatusReasonDto> StatusReasons(
        ProjectBase project,
        IReadOnlyList<SchedulerCandidate> schedulerFacts)
    {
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
            // When the scheduler has evaluated this target, its results take over completely and
            // the fallback rows below are not added.
            if (targetCandidates.Length > 0)
            {
                reasons.AddRange(targetCandidates.SelectMany(candidate => CandidateStatusReasons(candidate, target)));
                continue;
            }

            // Only the target's own telescope is matched against the assignments. A target without
            // a telescope is reported as having none even if the project has assignments, and when
            // several match, the first is used.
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

            // One pending scheduler row, followed by one Unknown row per constraint, including the
            // implicit darkness constraint added in ListAsync.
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

    /// <summary>
    /// Returns one row for the candidate's overall eligibility, followed by exactly one row per
    /// constraint definition of the target, in definition order. The capacity reflects that count.
    /// </summary>
    private IReadOnlyList<ProjectStatusReasonDto> CandidateStatusReasons(
        SchedulerCandidate schedulerCandidate,
        TargetBase target)
    {
        var candidate = schedulerCandidate.Candidate;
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
            // A null result list, or no result for this constraint id, counts as not evaluated.
            // The message then repeats the candidate summary where the scheduler stopped.
            var result = candidate.Constraints?.FirstOrDefault(item => item.ConstraintId == definition.Id);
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

            // Satisfied maps to Met and Unsatisfied to NotMet, and any other verdict maps to
            // Unknown. A result without an issue code is reported as "ConstraintSatisfied".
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

    /// <summary>
    /// Constraint types not found in the registry are shown under their raw type id instead of a
    /// display name.
    /// </summary>
    private string ConstraintName(string typeId)
        => constraintRegistry.TryGet(typeId, out var evaluator) ? evaluator.Descriptor.DisplayName : typeId;

    /// <summary>
    /// A field-by-field copy of the projected row. Only the planned request goes through ParseJson,
    /// so invalid stored JSON shows up as the fallback object.
    /// </summary>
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
