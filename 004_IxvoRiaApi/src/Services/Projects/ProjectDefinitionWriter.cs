/*
 * Loads imaging projects through Entity Framework Core, turns them into definition and summary
 * DTOs, and applies a save request to a tracked project graph. A save is expected to load the
 * graph with LoadTrackedAsync, reject it when FindRemovalConflictAsync returns a conflict, then
 * call Replace. Replace reconciles assignments, targets, goals, constraints and mosaic panels by
 * id: it reuses existing rows, creates rows for empty or unknown ids, and deletes rows missing
 * from the request. No method here calls SaveChanges, so changes persist only when the caller
 * saves the shared context. ToDto and ToRequest convert between the stored shape and the request
 * shape, with JSON settings kept as raw text.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Every query and every add or remove goes through the injected context, so tracked entities from
/// LoadTrackedAsync are the same instances that Replace later mutates.
/// </summary>
public sealed class ProjectDefinitionWriter(IxvoRiaDbContext db)
{
    /// <summary>
    /// Tolerance for comparing stored and requested panel coordinates, in hours for RA and degrees
    /// for Dec. For example, 5.5 stored against 5.5000000005 requested differs by 5e-10, which is
    /// not counted as a move.
    /// </summary>
    private const double PositionEpsilon = 0.000000001;

    /// <summary>
    /// Returns null when no project has the id. The graph is tracked and fully included because
    /// FindRemovalConflictAsync reads goal.Channel.Name and assignment.Telescope.Name, and Replace
    /// needs every child collection populated to tell retained rows from removed ones. AsSplitQuery
    /// issues one query per included collection instead of one joined row set multiplied across
    /// targets, goals, constraints and panels.
    /// </summary>
    public async Task<ImagingProject?> LoadTrackedAsync(Guid id, CancellationToken ct = default) =>
        await db.ImagingProjects
            .AsSplitQuery()
            .Include(x => x.Assignments).ThenInclude(x => x.Telescope)
            .Include(x => x.Assignments).ThenInclude(x => x.AcquisitionSequence)
            .Include(x => x.Targets).ThenInclude(x => x.SpaceObject)
            .Include(x => x.Targets).ThenInclude(x => x.Telescope)
            .Include(x => x.Targets).ThenInclude(x => x.Goals).ThenInclude(x => x.Channel)
            .Include(x => x.Targets).ThenInclude(x => x.Constraints)
            .Include(x => x.Targets).ThenInclude(x => x.Panels)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

    public async Task<ProjectDefinitionDto?> LoadDtoAsync(Guid id, CancellationToken ct = default)
    {
        // Same include set as LoadTrackedAsync, but untracked, because the result is only
        // projected into a DTO.
        var project = await db.ImagingProjects
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Assignments).ThenInclude(x => x.Telescope)
            .Include(x => x.Assignments).ThenInclude(x => x.AcquisitionSequence)
            .Include(x => x.Targets).ThenInclude(x => x.SpaceObject)
            .Include(x => x.Targets).ThenInclude(x => x.Telescope)
            .Include(x => x.Targets).ThenInclude(x => x.Goals).ThenInclude(x => x.Channel)
            .Include(x => x.Targets).ThenInclude(x => x.Constraints)
            .Include(x => x.Targets).ThenInclude(x => x.Panels)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing project returns before any history query runs.
        if (project == null) return null;
        // The history sets drive the per-target and per-panel history flags in the returned DTO.
        var (targetsWithHistory, panelsWithHistory) = await LoadCaptureHistoryAsync(id, ct);
        return ToDto(project, targetsWithHistory, panelsWithHistory);
    }

    /// <summary>
    /// Builds the sets of target and panel ids that appear in executions or frame assessments for
    /// the project. Each set is the union of two distinct-id queries, so an id present in both
    /// tables appears once.
    /// </summary>
    private async Task<(HashSet<Guid> TargetsWithHistory, HashSet<Guid> PanelsWithHistory)>
        LoadCaptureHistoryAsync(Guid projectId, CancellationToken ct)
    {
        var targets = await db.ProjectExecutions.AsNoTracking()
            .Where(x => x.ProjectId == projectId).Select(x => x.TargetId).Distinct().ToListAsync(ct);
        var assessedTargets = await db.ProjectFrameAssessments.AsNoTracking()
            .Where(x => x.ProjectId == projectId).Select(x => x.TargetId).Distinct().ToListAsync(ct);
        // The null filter runs in the database, which is what makes the non-null Value access in
        // the projection sound.
        var panels = await db.ProjectExecutions.AsNoTracking()
            .Where(x => x.ProjectId == projectId && x.MosaicPanelId != null)
            .Select(x => x.MosaicPanelId!.Value).Distinct().ToListAsync(ct);
        var assessedPanels = await db.ProjectFrameAssessments.AsNoTracking()
            .Where(x => x.ProjectId == projectId && x.MosaicPanelId != null)
            .Select(x => x.MosaicPanelId!.Value).Distinct().ToListAsync(ct);
        // Seeding the HashSet with execution ids and then adding assessment ids merges the two
        // lists without duplicates.
        var allTargets = new HashSet<Guid>(targets);
        foreach (var id in assessedTargets) allTargets.Add(id);
        var allPanels = new HashSet<Guid>(panels);
        foreach (var id in assessedPanels) allPanels.Add(id);
        return (allTargets, allPanels);
    }

    public async Task<IReadOnlyList<ProjectSummaryDto>> ListAsync(
        ImagingProjectStatus? status,
        CancellationToken ct = default)
    {
        // Assignments and target goals are included because ToSummary counts enabled ones, and
        // SpaceObject because target display names can fall back to its name.
        IQueryable<ImagingProject> query = db.ImagingProjects.AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Assignments)
            .Include(x => x.Targets).ThenInclude(x => x.SpaceObject)
            .Include(x => x.Targets).ThenInclude(x => x.Goals);
        // A requested status filters to exactly that status, archived included; no status lists
        // everything except archived projects.
        query = status is { } requested
            ? query.Where(x => x.Status == requested)
            : query.Where(x => x.Status != ImagingProjectStatus.Archived);
        // Ordering is Active first, then higher priority, then projects with an activation time
        // before those without (false sorts before true), then earliest activation, then id as a
        // stable tie-break. Two active projects with priority 5, activated at 08:00 and 09:00,
        // list in that order, ahead of any active priority-4 project.
        var projects = await query
            .OrderBy(x => x.Status == ImagingProjectStatus.Active ? 0 : 1)
            .ThenByDescending(x => x.Priority)
            .ThenBy(x => x.ActivatedAt == null)
            .ThenBy(x => x.ActivatedAt)
            .ThenBy(x => x.Id)
            .ToListAsync(ct);
        // Summaries are built in memory after materialization, since ToSummary is a static C#
        // method.
        return projects.Select(ToSummary).ToList();
    }

    /// <summary>
    /// Proves that every existing target, goal, assignment and mosaic panel removed in this
    /// request has no captured execution history. The UI normally prevents this; the server check
    /// protects other clients and stale browser tabs instead of relying on cascade deletion to
    /// destroy scientific history.
    /// </summary>
    public async Task<ProjectDefinitionConflict?> FindRemovalConflictAsync(
        ImagingProject project,
        SaveProjectDefinitionRequest request,
        CancellationToken ct = default)
    {
        // Empty ids denote new rows, so only non-empty ids can keep an existing target. Any
        // current target whose id is absent is treated as removed.
        var retainedTargetIds = (request.Targets ?? [])
            .Select(x => x.Id)
            .Where(x => x != Guid.Empty)
            .ToHashSet();
        // Sorting by sort order, then id, makes the reported conflict the same one on every call
        // when several removed targets have history.
        foreach (var target in project.Targets.Where(x => !retainedTargetIds.Contains(x.Id))
                     .OrderBy(x => x.SortOrder).ThenBy(x => x.Id))
        {
            // The three checks run as separate queries and stop at the first match; the first
            // target with any execution, frame assessment or session ends the whole check.
            if (await db.ProjectExecutions.AnyAsync(x => x.TargetId == target.Id, ct) ||
                await db.ProjectFrameAssessments.AnyAsync(x => x.TargetId == target.Id, ct) ||
                await db.ProjectSessions.AnyAsync(x => x.TargetId == target.Id, ct))
                return new ProjectDefinitionConflict("TargetHasHistory",
                    $"Target '{DisplayName(target)}' has execution or frame history. Keep it in the definition instead of removing it.");
        }

        // Retained goal ids are gathered across all requested targets, so a goal moved under
        // another target counts as retained. Goals of removed targets are checked here too.
        var retainedGoalIds = (request.Targets ?? [])
            .SelectMany(x => x.Goals ?? Array.Empty<ProjectGoalInput>())
            .Select(x => x.Id)
            .Where(x => x != Guid.Empty)
            .ToHashSet();
        // Unlike targets and panels, goals are not sorted, so which conflicting goal is reported
        // follows collection order.
        foreach (var goal in project.Targets.SelectMany(x => x.Goals)
                     .Where(x => !retainedGoalIds.Contains(x.Id)))
        {
            if (await db.ProjectExecutionGoals.AnyAsync(x => x.GoalId == goal.Id, ct) ||
                await db.ProjectCaptureIntents.AnyAsync(x => x.GoalId == goal.Id, ct) ||
                await db.ProjectFrameAssessments.AnyAsync(x => x.GoalId == goal.Id, ct))
                return new ProjectDefinitionConflict("GoalHasHistory",
                    $"Goal '{goal.Channel.Name}' has execution or frame history. Keep it in the definition and disable it instead.");
        }

        // Assignment removal is blocked only by executions; capture intents and frame assessments
        // are not consulted for assignments.
        var retainedAssignmentIds = (request.Telescopes ?? [])
            .Select(x => x.Id)
            .Where(x => x != Guid.Empty)
            .ToHashSet();
        foreach (var assignment in project.Assignments.Where(x => !retainedAssignmentIds.Contains(x.Id)))
        {
            if (await db.ProjectExecutions.AnyAsync(x => x.AssignmentId == assignment.Id, ct))
                return new ProjectDefinitionConflict("AssignmentHasHistory",
                    $"Assignment '{assignment.Telescope.Name}' has execution history. Keep it in the definition and disable it instead.");
        }

        // Mosaic panels are historical coordinates after their first execution. Moving one would
        // make previously captured frames appear to cover a different sky position; adding new
        // panels remains allowed because they were never captured against older coordinates.
        var requestedPanels = (request.Targets ?? [])
            .SelectMany(x => x.Mosaic?.Panels ?? Array.Empty<ProjectMosaicPanelInput>())
            .Where(x => x.Id != Guid.Empty)
            .ToDictionary(x => x.Id);
        // Every current panel is checked, including panels of removed targets. Building
        // requestedPanels with ToDictionary throws if one request names the same non-empty panel
        // id twice.
        foreach (var panel in project.Targets.SelectMany(x => x.Panels)
                     .OrderBy(x => x.SortOrder).ThenBy(x => x.Id))
        {
            // A panel counts as moved when the request omits it, leaves either coordinate unset,
            // or changes either coordinate by more than PositionEpsilon. Omission and missing
            // coordinates are treated like moves because ReplacePanels would delete the panel or
            // store zero.
            var moved = !requestedPanels.TryGetValue(panel.Id, out var requested) ||
                        requested.RaHours is not { } requestedRa ||
                        requested.DecDegrees is not { } requestedDec ||
                        Math.Abs(requestedRa - panel.RaHours) > PositionEpsilon ||
                        Math.Abs(requestedDec - panel.DecDegrees) > PositionEpsilon;
            // Unmoved panels skip all history queries.
            if (!moved) continue;
            if (await db.ProjectExecutions.AnyAsync(x => x.MosaicPanelId == panel.Id, ct) ||
                await db.ProjectCaptureIntents.AnyAsync(x => x.MosaicPanelId == panel.Id, ct) ||
                await db.ProjectFrameAssessments.AnyAsync(x => x.MosaicPanelId == panel.Id, ct))
                return new ProjectDefinitionConflict("PanelHasHistory",
                    $"Panel '{panel.Label}' has captured frames, so it cannot be moved or removed. Add a new panel instead.");
        }

        // Null means no removal or move conflicts with recorded history.
        return null;
    }

    /// <summary>
    /// Expects a graph from LoadTrackedAsync that has already passed FindRemovalConflictAsync;
    /// Replace itself deletes any omitted row without checking history. Status, activation and
    /// completion fields of the project are left unchanged.
    /// </summary>
    public void Replace(ImagingProject project, SaveProjectDefinitionRequest request, DateTimeOffset now)
    {
        // A null name becomes an empty string rather than null.
        project.Name = request.Name?.Trim() ?? string.Empty;
        project.Priority = request.Priority;
        project.DefinitionUpdatedAt = now;
        project.UpdatedAt = now;

        // Assignments and targets are reconciled independently; absent collections in the request
        // are treated as empty, which removes every existing assignment or target.
        ReplaceAssignments(project, request.Telescopes ?? [], now);
        ReplaceTargets(project, request.Targets ?? [], now);
    }

    /// <summary>
    /// Removes omitted assignments first, then upserts each input, so the lookup built afterwards
    /// holds only retained rows.
    /// </summary>
    private void ReplaceAssignments(
        ImagingProject project,
        IReadOnlyList<ProjectAssignmentInput> inputs,
        DateTimeOffset now)
    {
        var requested = inputs.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
        // ToList snapshots the removals so the navigation collection can be modified inside the
        // loop.
        foreach (var removed in project.Assignments.Where(x => !requested.Contains(x.Id)).ToList())
        {
            project.Assignments.Remove(removed);
            // Removing through the DbSet marks the row as deleted; removing it from the navigation
            // alone would only detach the relationship.
            db.ProjectTelescopeAssignments.Remove(removed);
        }

        // Built after removals, so an input carrying a removed id cannot match here. Such ids do
        // not occur, because removed ids are exactly those absent from the inputs.
        var byId = project.Assignments.ToDictionary(x => x.Id);
        foreach (var input in inputs)
        {
            // A non-empty id that is not already a row of this project creates a row with that
            // client-supplied id instead of being rejected.
            if (input.Id == Guid.Empty || !byId.TryGetValue(input.Id, out var assignment))
            {
                assignment = new ProjectTelescopeAssignment
                {
                    // Explicit identities let the browser reference a newly saved row.
                    Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id,
                    ProjectId = project.Id
                };
                project.Assignments.Add(assignment);
                db.ProjectTelescopeAssignments.Add(assignment);
                // Registering the new row lets a repeated id later in the same request update this
                // row instead of creating a second one.
                byId[assignment.Id] = assignment;
            }

            assignment.TelescopeId = input.TelescopeId;
            assignment.AcquisitionSequenceId = input.AcquisitionSequenceId;
            assignment.IsEnabled = input.IsEnabled;
            // A changed sequence, timezone-sensitive darkness or telescope assignment must be
            // evaluated before the worker trusts the previous proof for the same local night.
            assignment.LastEligibilityJson = null;
            // These resets apply to every submitted assignment on every save, including unchanged
            // ones, so the worker re-evaluates all of them.
            assignment.LastEvaluatedAt = null;
            assignment.NextEvaluationAt = null;
            // The first enabling save stamps ActivatedAt; later saves keep the original time, and
            // disabling does not clear it.
            if (input.IsEnabled) assignment.ActivatedAt ??= now;
        }
    }

    /// <summary>
    /// Reconciles targets and their children in three passes: delete omitted children, upsert
    /// targets and their children, then delete omitted targets.
    /// </summary>
    private void ReplaceTargets(
        ImagingProject project,
        IReadOnlyList<ProjectTargetInput> inputs,
        DateTimeOffset now)
    {
        // Requested child ids are collected across all targets, so a child moved under another
        // target stays the same row and is reparented rather than deleted and recreated.
        var requestedGoals = Ids(inputs.SelectMany(x => x.Goals ?? []).Select(x => x.Id));
        var requestedConstraints = Ids(inputs.SelectMany(x => x.Constraints ?? []).Select(x => x.Id));
        var requestedPanels = Ids(inputs.SelectMany(x => x.Mosaic?.Panels ?? []).Select(x => x.Id));
        // Snapshots of the current children are taken before any mutation, because RemoveGoals and
        // the Replace methods change the target collections.
        var currentGoals = project.Targets.SelectMany(x => x.Goals).ToList();
        var currentConstraints = project.Targets.SelectMany(x => x.Constraints).ToList();
        var currentPanels = project.Targets.SelectMany(x => x.Panels).ToList();

        // Remove descendants before their target. Existing rows remain the same rows when retained,
        // which preserves calibration, acquisition and parking references by identity.
        RemoveGoals(currentGoals.Where(x => !requestedGoals.Contains(x.Id)).ToList());
        // Like goals, constraints and panels missing from every target in the request are deleted
        // before the target loop.
        RemoveConstraints(currentConstraints.Where(x => !requestedConstraints.Contains(x.Id)).ToList());
        RemovePanels(currentPanels.Where(x => !requestedPanels.Contains(x.Id)).ToList());

        // These lookups hold only retained children and are shared by all targets, which is what
        // lets ReplaceGoals and the others find a child whose new parent differs from its old one.
        var byGoal = currentGoals.Where(x => requestedGoals.Contains(x.Id)).ToDictionary(x => x.Id);
        var byConstraint = currentConstraints.Where(x => requestedConstraints.Contains(x.Id)).ToDictionary(x => x.Id);
        var byPanel = currentPanels.Where(x => requestedPanels.Contains(x.Id)).ToDictionary(x => x.Id);
        // Built before the loop and extended as targets are created, mirroring the assignment
        // upsert.
        var byTarget = project.Targets.ToDictionary(x => x.Id);
        var retainedTargets = new List<ProjectTarget>();
        foreach (var input in inputs)
        {
            // Same upsert rule as assignments: empty ids get a fresh Guid, and unknown non-empty
            // ids become new rows with that id.
            if (input.Id == Guid.Empty || !byTarget.TryGetValue(input.Id, out var target))
            {
                target = new ProjectTarget
                {
                    Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id,
                    ProjectId = project.Id,
                    CreatedAt = now
                };
                project.Targets.Add(target);
                db.ProjectTargets.Add(target);
                byTarget[target.Id] = target;
            }

            // A blank or whitespace label is stored as null, so DisplayName falls back to the
            // space object name.
            target.Label = string.IsNullOrWhiteSpace(input.Label) ? null : input.Label.Trim();
            target.SortOrder = input.SortOrder;
            // When a target is inside an enabled assignment, the anchor belongs to that row.
            // Keep this optional target hint only for newly dropped targets that have no assignment yet.
            target.TelescopeId = input.TelescopeId is { } explicitTelescope && explicitTelescope != Guid.Empty
                ? explicitTelescope
                : null;
            target.SpaceObjectId = input.SpaceObjectId;
            target.RaHours = input.RaHours;
            target.DecDegrees = input.DecDegrees;
            // A blank epoch defaults to J2000; other values are stored trimmed and otherwise
            // unchecked.
            target.Epoch = string.IsNullOrWhiteSpace(input.Epoch) ? "J2000" : input.Epoch.Trim();
            target.Mode = input.Mode;
            target.RequiredCameraRotationDegrees = input.RequiredCameraRotationDegrees;
            target.DarknessRequirement = input.DarknessRequirement;
            target.SunsetOffsetMinutes = input.SunsetOffsetMinutes;
            target.SunriseOffsetMinutes = input.SunriseOffsetMinutes;
            // A missing or JSON-null settings element is stored as the default version-1 object.
            target.AcquisitionSettingsJson = Serialize(input.AcquisitionSettings);
            target.MaxEccentricity = input.MaxEccentricity;
            target.MaxFwhmArcseconds = input.MaxFwhmArcseconds;
            target.MinStarCount = input.MinStarCount;
            // Mosaic input is ignored unless the mode is Mosaic. For other modes the plan mode
            // resets to PanelFirst, the reference sizes become null, and no panels are upserted
            // for the target.
            var mosaic = input.Mode == ProjectTargetMode.Mosaic ? input.Mosaic : null;
            target.MosaicPlanMode = mosaic?.PlanMode ?? ProjectMosaicPlanMode.PanelFirst;
            target.MosaicReferenceWidthDegrees = mosaic?.ReferenceWidthDegrees;
            target.MosaicReferenceHeightDegrees = mosaic?.ReferenceHeightDegrees;
            target.MosaicReferenceRotationDegrees = mosaic?.ReferenceRotationDegrees;

            // Each child upsert receives the shared lookup for its kind, so a child listed under
            // this input is attached to this target whatever its previous parent was.
            ReplaceGoals(target, input.Goals ?? [], byGoal);
            ReplaceConstraints(target, input.Constraints ?? [], byConstraint);
            ReplacePanels(target, mosaic?.Panels ?? [], byPanel);
            retainedTargets.Add(target);
        }

        // Any target not produced by the loop is removed, along with its tracking. Its children
        // named elsewhere in the request were already reparented, and the rest were deleted
        // earlier.
        var retained = retainedTargets.Select(x => x.Id).ToHashSet();
        foreach (var removed in project.Targets.Where(x => !retained.Contains(x.Id)).ToList())
        {
            project.Targets.Remove(removed);
            db.ProjectTargets.Remove(removed);
        }
    }

    /// <summary>
    /// Drops Guid.Empty because an empty id marks a new row and must never match, retain or protect
    /// an existing one.
    /// </summary>
    private static HashSet<Guid> Ids(IEnumerable<Guid> ids) =>
        ids.Where(x => x != Guid.Empty).ToHashSet();

    /// <summary>
    /// Handles three cases per input: a new goal, an existing goal already on this target, and an
    /// existing goal moved from another target.
    /// </summary>
    private void ReplaceGoals(
        ProjectTarget target,
        IReadOnlyList<ProjectGoalInput> inputs,
        Dictionary<Guid, ProjectChannelGoal> byId)
    {
        foreach (var input in inputs)
        {
            // Empty ids and ids not among retained goals both create a new goal row.
            if (input.Id == Guid.Empty || !byId.TryGetValue(input.Id, out var goal))
            {
                goal = new ProjectChannelGoal
                {
                    Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id,
                    TargetId = target.Id
                };
                target.Goals.Add(goal);
                db.ProjectChannelGoals.Add(goal);
                // Adding to the shared lookup makes a repeated id elsewhere in the request resolve
                // to this same new goal.
                byId[goal.Id] = goal;
            }
            else if (goal.TargetId != target.Id)
            {
                // The goal is taken out of its old target's collection before being added to the
                // new one, so it is not listed under two targets in memory.
                goal.Target?.Goals.Remove(goal);
                target.Goals.Add(goal);
            }

            // Set in all three cases so the foreign key matches the collection that now holds the
            // goal.
            goal.TargetId = target.Id;
            goal.ChannelId = input.ChannelId;
            goal.TargetFrames = input.TargetFrames;
            goal.ExposureSeconds = input.ExposureSeconds;
            goal.Gain = input.Gain;
            goal.SortOrder = input.SortOrder;
            goal.IsEnabled = input.IsEnabled;
            goal.SelectionMode = input.SelectionMode;
            // A blank device filter name is stored as null; otherwise the trimmed name is stored.
            goal.DeviceFilterName = string.IsNullOrWhiteSpace(input.DeviceFilterName) ? null : input.DeviceFilterName.Trim();
        }
    }

    /// <summary>
    /// Same three-case upsert as ReplaceGoals, applied to constraints.
    /// </summary>
    private void ReplaceConstraints(
        ProjectTarget target,
        IReadOnlyList<ProjectConstraintInput> inputs,
        Dictionary<Guid, ProjectConstraint> byId)
    {
        foreach (var input in inputs)
        {
            if (input.Id == Guid.Empty || !byId.TryGetValue(input.Id, out var constraint))
            {
                constraint = new ProjectConstraint
                {
                    Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id,
                    TargetId = target.Id
                };
                target.Constraints.Add(constraint);
                db.ProjectConstraints.Add(constraint);
                byId[constraint.Id] = constraint;
            }
            else if (constraint.TargetId != target.Id)
            {
                constraint.Target?.Constraints.Remove(constraint);
                target.Constraints.Add(constraint);
            }

            constraint.TargetId = target.Id;
            // A null type id is stored as an empty string; no check ties it to a known constraint
            // type here.
            constraint.TypeId = input.TypeId?.Trim() ?? string.Empty;
            // Config is stored as raw JSON text, defaulting to the version-1 object when missing
            // or null.
            constraint.ConfigJson = Serialize(input.Config);
            constraint.SortOrder = input.SortOrder;
            constraint.IsEnabled = input.IsEnabled;
        }
    }

    /// <summary>
    /// Same three-case upsert as ReplaceGoals, applied to mosaic panels.
    /// </summary>
    private void ReplacePanels(
        ProjectTarget target,
        IReadOnlyList<ProjectMosaicPanelInput> inputs,
        Dictionary<Guid, ProjectMosaicPanel> byId)
    {
        foreach (var input in inputs)
        {
            if (input.Id == Guid.Empty || !byId.TryGetValue(input.Id, out var panel))
            {
                panel = new ProjectMosaicPanel
                {
                    Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id,
                    TargetId = target.Id
                };
                target.Panels.Add(panel);
                db.ProjectMosaicPanels.Add(panel);
                byId[panel.Id] = panel;
            }
            else if (panel.TargetId != target.Id)
            {
                panel.Target?.Panels.Remove(panel);
                target.Panels.Add(panel);
            }

            panel.TargetId = target.Id;
            panel.Label = input.Label?.Trim() ?? string.Empty;
            panel.SortOrder = input.SortOrder;
            panel.Row = input.Row;
            panel.Column = input.Column;
            // Missing coordinates are stored as 0; FindRemovalConflictAsync treats missing
            // coordinates on an existing panel as a move.
            panel.RaHours = input.RaHours.GetValueOrDefault();
            panel.DecDegrees = input.DecDegrees.GetValueOrDefault();
            // Panels are always stored in J2000; the panel input carries no epoch.
            panel.Epoch = "J2000";
        }
    }

    /// <summary>
    /// Each goal is detached from its target's collection and marked deleted. The same pattern is
    /// used for constraints and panels.
    /// </summary>
    private void RemoveGoals(IReadOnlyList<ProjectChannelGoal> goals)
    {
        foreach (var goal in goals)
        {
            goal.Target?.Goals.Remove(goal);
            db.ProjectChannelGoals.Remove(goal);
        }
    }

    private void RemoveConstraints(IReadOnlyList<ProjectConstraint> constraints)
    {
        foreach (var constraint in constraints)
        {
            constraint.Target?.Constraints.Remove(constraint);
            db.ProjectConstraints.Remove(constraint);
        }
    }

    private void RemovePanels(IReadOnlyList<ProjectMosaicPanel> panels)
    {
        foreach (var panel in panels)
        {
            panel.Target?.Panels.Remove(panel);
            db.ProjectMosaicPanels.Remove(panel);
        }
    }

    /// <summary>
    /// Static projection usable on any loaded graph. Assignment.Telescope and Goal.Channel are
    /// dereferenced without null checks, so those navigations must be loaded. Omitted history sets
    /// make every history flag false.
    /// </summary>
    public static ProjectDefinitionDto ToDto(
        ImagingProject project,
        IReadOnlySet<Guid>? targetsWithHistory = null,
        IReadOnlySet<Guid>? panelsWithHistory = null) =>
        new(
            project.Id,
            project.Name,
            project.Priority,
            project.Status,
            project.ActivatedAt,
            project.CompletedAt,
            project.CreatedAt,
            project.DefinitionUpdatedAt,
            project.Assignments
                .OrderBy(x => x.Telescope.Name).ThenBy(x => x.Id)
                .Select(x => new ProjectAssignmentDto(
                    x.Id,
                    x.TelescopeId,
                    x.Telescope.Name,
                    x.Telescope.TelescopeControllerId.HasValue,
                    x.IsEnabled,
                    x.ActivatedAt,
                    x.AcquisitionSequenceId,
                    x.AcquisitionSequence?.Name,
                    x.ConsecutiveFailures,
                    x.RetryNotBefore,
                    x.FailurePausedAt,
                    x.LastFailure,
                    project.Targets.Count(t => t.TelescopeId == x.TelescopeId)))
                .ToList(),
            project.Targets
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                .Select(x => ToTargetDto(x, targetsWithHistory, panelsWithHistory))
                .ToList()
        );

    /// <summary>
    /// The mosaic section is built only for Mosaic targets; other modes get null even if panel rows
    /// still exist.
    /// </summary>
    private static ProjectTargetDto ToTargetDto(
        ProjectTarget target,
        IReadOnlySet<Guid>? targetsWithHistory,
        IReadOnlySet<Guid>? panelsWithHistory) =>
        new(
            target.Id,
            target.Label,
            DisplayName(target),
            target.SortOrder,
            target.TelescopeId,
            target.Telescope?.Name,
            target.Mode,
            target.SpaceObjectId,
            target.SpaceObject?.Name ?? string.Empty,
            target.RaHours,
            target.DecDegrees,
            target.Epoch,
            target.RequiredCameraRotationDegrees,
            target.Mode == ProjectTargetMode.Mosaic
                ? new ProjectTargetMosaicDto(
                    target.MosaicPlanMode,
                    target.MosaicReferenceWidthDegrees,
                    target.MosaicReferenceHeightDegrees,
                    target.MosaicReferenceRotationDegrees,
                    target.Panels
                        .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                        .Select(panel => new ProjectMosaicPanelDto(
                            panel.Id,
                            panel.Label,
                            panel.SortOrder,
                            panel.Row,
                            panel.Column,
                            panel.RaHours,
                            panel.DecDegrees,
                            panel.Epoch,
                            // A populated set is authoritative: present panels without capture
                            // history can move, while historical panels remain locked. A null set is
                            // the standalone DTO projection used by tests/callers without history.
                            panelsWithHistory?.Contains(panel.Id) ?? false))
                        .ToList())
                : null,
            target.Goals
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                .Select(x => new ProjectGoalDto(
                    x.Id,
                    x.ChannelId,
                    x.Channel.Code,
                    x.Channel.Name,
                    x.Channel.IsValid,
                    x.TargetFrames,
                    x.ExposureSeconds,
                    x.Gain,
                    x.SortOrder,
                    x.IsEnabled,
                    x.SelectionMode,
                    x.DeviceFilterName))
                .ToList(),
            target.Constraints
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                .Select(x => new ProjectConstraintDto(
                    x.Id,
                    x.TypeId,
                    Parse(x.ConfigJson),
                    x.SortOrder,
                    x.IsEnabled))
                .ToList(),
            target.DarknessRequirement,
            Parse(target.AcquisitionSettingsJson),
            target.MaxEccentricity,
            target.MaxFwhmArcseconds,
            target.MinStarCount,
            // Null only when a standalone DTO projection intentionally does not load histories.
            // Populated execution or frame history permanently locks the full surface.
            targetsWithHistory?.Contains(target.Id) ?? false,
            target.SunsetOffsetMinutes,
            target.SunriseOffsetMinutes);

    /// <summary>
    /// Uses the trimmed label when it has any non-space text, otherwise the space object's name,
    /// otherwise an empty string. A label of "  M31 core " yields "M31 core".
    /// </summary>
    private static string DisplayName(ProjectTarget target) =>
        !string.IsNullOrWhiteSpace(target.Label)
            ? target.Label.Trim()
            : target.SpaceObject?.Name ?? string.Empty;

    /// <summary>
    /// Needs Targets with Goals and SpaceObject and Assignments loaded, as ListAsync includes them.
    /// The first name follows the same sort-order-then-id ordering as the full list.
    /// </summary>
    public static ProjectSummaryDto ToSummary(ImagingProject project)
    {
        var targetNames = project.Targets.OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
            .Select(DisplayName).ToList();
        // The last two counts include only enabled goals across all targets and enabled
        // assignments.
        return new ProjectSummaryDto(
            project.Id,
            project.Name,
            project.Targets.Count,
            targetNames.FirstOrDefault(),
            targetNames,
            project.Priority,
            project.Status,
            project.ActivatedAt,
            project.CompletedAt,
            project.UpdatedAt,
            project.Targets.SelectMany(x => x.Goals).Count(x => x.IsEnabled),
            project.Assignments.Count(x => x.IsEnabled));
    }

    /// <summary>
    /// Builds a save request from a definition DTO, keeping every id so that Replace updates the
    /// same rows. Display-only fields such as names, failure state and history flags are not part
    /// of the request and are dropped.
    /// </summary>
    public static SaveProjectDefinitionRequest ToRequest(ProjectDefinitionDto project) => new(
        project.UpdatedAt,
        project.Name,
        project.Priority,
        project.Telescopes.Select(x => new ProjectAssignmentInput(x.Id, x.TelescopeId, x.IsEnabled, x.AcquisitionSequenceId))
            .ToList(),
        project.Targets.Select(x => new ProjectTargetInput(
            x.Id, x.Label, x.SortOrder, x.TelescopeId, x.Mode, x.SpaceObjectId,
            x.RaHours, x.DecDegrees, x.Epoch, x.RequiredCameraRotationDegrees,
            x.Mosaic is null ? null : new ProjectMosaicInput(
                x.Mosaic.PlanMode,
                x.Mosaic.ReferenceWidthDegrees,
                x.Mosaic.ReferenceHeightDegrees,
                x.Mosaic.ReferenceRotationDegrees,
                x.Mosaic.Panels.Select(panel => new ProjectMosaicPanelInput(
                    panel.Id, panel.Label, panel.SortOrder, panel.Row,
                    panel.Column, panel.RaHours, panel.DecDegrees)).ToList()),
            x.Goals.Select(goal => new ProjectGoalInput(
                goal.Id, goal.ChannelId, goal.TargetFrames, goal.ExposureSeconds, goal.Gain,
                goal.SortOrder, goal.IsEnabled, goal.SelectionMode,
                goal.DeviceFilterName)).ToList(),
            x.Constraints.Select(constraint => new ProjectConstraintInput(
                constraint.Id,
                constraint.TypeId,
                constraint.Config,
                constraint.SortOrder,
                constraint.IsEnabled)).ToList(),
            x.AcquisitionSettings,
            x.MaxEccentricity,
            x.MaxFwhmArcseconds,
            x.MinStarCount,
            x.DarknessRequirement,
            x.SunsetOffsetMinutes,
            x.SunriseOffsetMinutes)
        ).ToList());

    /// <summary>
    /// Undefined and JSON-null values, and a missing element, become the default version-1 object;
    /// any other element is stored as its exact raw text.
    /// </summary>
    private static string Serialize(JsonElement? value) =>
        value is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null }
            ? value.Value.GetRawText()
            : """{"version":1}""";

    /// <summary>
    /// Returns the parsed root element, or the default version-1 object when the stored text is not
    /// valid JSON.
    /// </summary>
    private static JsonElement Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone is required because the element would otherwise refer to a document disposed
            // when this method returns.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // The fallback goes through the same parse-and-clone path, so callers always receive a
            // detached element.
            using var document = JsonDocument.Parse("""{"version":1}""");
            return document.RootElement.Clone();
        }
    }
}
