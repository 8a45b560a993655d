/*
 * Builds a read-only progress snapshot for an imaging project by combining its targets, mosaic
 * panels and channel goals with frame assessment counts, capture intent counts and frame
 * allocations of active executions. Per-goal figures come from ProjectProgressCalculator, while
 * target and panel percentages are computed here. ReconcileStatusAsync turns that snapshot into a
 * saved Completed status, and GetLinkedProjectIdsAsync maps a session to its projects.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectProgressReconciliationResult(ProjectProgressDto Progress,
    ImagingProjectStatus PreviousStatus, ImagingProjectStatus CurrentStatus, string? Reason);

public sealed class ProjectProgressService(IxvoRiaDbContext db, TimeProvider timeProvider)
{
    /// <summary>
    /// Only executions in these states contribute unconsumed allocations and armed intents;
    /// executions in any other status are ignored.
    /// </summary>
    private static readonly ProjectExecutionStatus[] ActiveExecutionStatuses =
    [
        ProjectExecutionStatus.Reserved, ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running, ProjectExecutionStatus.StopRequested,
    ];

    /// <summary>
    /// Throws when no project has the id, since FirstAsync requires a row; runs five untracked
    /// queries and then joins their results in memory.
    /// </summary>
    public async Task<ProjectProgressDto> GetAsync(Guid projectId, CancellationToken ct = default)
    {
        var now = timeProvider.GetUtcNow();
        var project = await db.ImagingProjects.AsNoTracking()
            .Where(p => p.Id == projectId)
            .Select(p => new
            {
                p.Id, p.Status,
                Targets = db.ProjectTargets
                    .Where(t => t.ProjectId == p.Id)
                    .OrderBy(t => t.SortOrder)
                    .Select(t => new
                    {
                        t.Id, Description = t.Label ?? t.SpaceObject.Name, t.SortOrder, t.Mode,
                        Panels = db.ProjectMosaicPanels.Where(mp => mp.TargetId == t.Id)
                            .OrderBy(mp => mp.SortOrder).Select(mp => new
                            {
                                mp.Id, mp.Label, mp.SortOrder, mp.Row, mp.Column, mp.RaHours, mp.DecDegrees,
                            }).ToList(),
                        Goals = db.ProjectChannelGoals.Where(g => g.TargetId == t.Id)
                            .Select(g => new
                            {
                                g.Id, g.ChannelId, ChannelCode = g.Channel.Code ?? g.Channel.Name,
                                g.SortOrder, g.IsEnabled, g.TargetFrames,
                            }).ToList(),
                    }).ToList(),
            })
            .FirstAsync(ct);
        var goalIds = project.Targets.SelectMany(t => t.Goals).Select(g => g.Id).ToArray();

        // Counts assessments per goal and panel by effective decision; frames without a panel form
        // their own group with a null panel id.
        var frameRows = await db.ProjectFrameAssessments.AsNoTracking().Where(f => goalIds.Contains(f.GoalId))
            .GroupBy(f => new { f.GoalId, f.MosaicPanelId }).Select(g => new
            {
                g.Key.GoalId, g.Key.MosaicPanelId,
                Accepted = g.Sum(x => x.EffectiveDecision == ProjectEffectiveDecision.Accepted ? 1 : 0),
                Rejected = g.Sum(x => x.EffectiveDecision == ProjectEffectiveDecision.Rejected ? 1 : 0),
                Pending = g.Sum(x => x.EffectiveDecision == ProjectEffectiveDecision.Pending ? 1 : 0),
            }).ToListAsync(ct);
        // Goal totals add every cell, the panel-less group included, e.g. cells with 3 and 2
        // accepted give 5.
        var frames = frameRows.GroupBy(x => x.GoalId).ToDictionary(x => x.Key,
            x => (Accepted: x.Sum(cell => cell.Accepted), Rejected: x.Sum(cell => cell.Rejected),
                Pending: x.Sum(cell => cell.Pending)));
        var cells = frameRows.Where(x => x.MosaicPanelId.HasValue)
            .ToDictionary(x => (x.MosaicPanelId!.Value, x.GoalId));

        // An exposed frame awaits its file; an armed, waiting or exposing intent is armed.
        var intents = await db.ProjectCaptureIntents.AsNoTracking().Where(i => i.Execution.ProjectId == projectId)
            .GroupBy(i => i.GoalId).Select(g => new
            {
                GoalId = g.Key,
                Awaiting = g.Sum(x => x.State == ProjectCaptureIntentState.ExposureCompleted ? 1 : 0),
                Armed = g.Sum(x => x.State == ProjectCaptureIntentState.Armed
                    || x.State == ProjectCaptureIntentState.WaitingForSafety
                    || x.State == ProjectCaptureIntentState.ExposureInProgress ? 1 : 0),
            }).ToDictionaryAsync(x => x.GoalId, ct);
        // Remaining frames are planned minus captured minus released, e.g. 10 - 4 - 1 = 5; a
        // negative sum is clamped to zero below.
        var activeAllocations = await db.ProjectExecutionGoals.AsNoTracking()
            .Where(a => goalIds.Contains(a.GoalId) && ActiveExecutionStatuses.Contains(a.Execution.Status))
            .GroupBy(a => a.GoalId)
            .Select(g => new { GoalId = g.Key, Unconsumed = g.Sum(a => a.PlannedFrames - a.CapturedFrames - a.ReleasedFrames) })
            .ToDictionaryAsync(x => x.GoalId, ct);
        // Unlike the intent query above, this counts only the Armed state and only within active
        // executions.
        var activeArmed = await db.ProjectCaptureIntents.AsNoTracking()
            .Where(a => goalIds.Contains(a.GoalId) && ActiveExecutionStatuses.Contains(a.Execution.Status)
                && a.State == ProjectCaptureIntentState.Armed)
            .GroupBy(a => a.GoalId).Select(g => new { GoalId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.GoalId, ct);

        var projectedTargets = project.Targets.Select(target =>
        {
            // Panels count only in mosaic mode; the floor of 1 leaves non-mosaic goal targets
            // unscaled.
            var panels = target.Mode == ProjectTargetMode.Mosaic ? target.Panels : [];
            var panelCount = Math.Max(1, panels.Count);
            var goals = target.Goals.Select(goal =>
            {
                // A missing entry leaves f as a zero tuple and the others null, so the goal
                // reports zeros.
                frames.TryGetValue(goal.Id, out var f);
                intents.TryGetValue(goal.Id, out var i);
                activeAllocations.TryGetValue(goal.Id, out var a);
                activeArmed.TryGetValue(goal.Id, out var x);
                // The goal target is per panel, so 4 panels with 20 frames each require 80
                // accepted frames.
                return ProjectProgressCalculator.Calculate(new ProjectGoalProgressFacts(
                    goal.Id, target.Id, goal.ChannelId, goal.ChannelCode, goal.SortOrder,
                    goal.IsEnabled, goal.TargetFrames * panelCount,
                    f.Accepted, f.Rejected, f.Pending,
                    i?.Awaiting ?? 0, i?.Armed ?? 0, x?.Count ?? 0, Math.Max(0, a?.Unconsumed ?? 0)));
            }).OrderBy(g => g.SortOrder).ThenBy(g => g.GoalId).ToArray();
            var enabledGoals = target.Goals.Where(goal => goal.IsEnabled)
                .OrderBy(goal => goal.SortOrder).ThenBy(goal => goal.Id).ToArray();
            var panelProgress = panels.Select(panel =>
            {
                // Panel rows list only enabled goals with their unscaled target; a zero target
                // reads as 100 percent, and 15 of 10 is capped at 100.
                var panelGoals = enabledGoals.Select(goal =>
                {
                    cells.TryGetValue((panel.Id, goal.Id), out var cell);
                    var accepted = cell?.Accepted ?? 0;
                    return new ProjectPanelGoalProgressDto(goal.Id, goal.ChannelCode,
                        goal.TargetFrames, accepted, cell?.Rejected ?? 0, cell?.Pending ?? 0,
                        goal.TargetFrames == 0 ? 100 : Math.Min(100, accepted * 100d / goal.TargetFrames));
                }).ToArray();
                return new ProjectPanelProgressDto(panel.Id, panel.Label, panel.SortOrder,
                    panel.Row, panel.Column, panel.RaHours, panel.DecDegrees,
                    panelGoals);
            }).ToArray();
            var enabled = goals.Where(g => g.IsEnabled).ToArray();
            // Capping each goal at its target stops over-capture from hiding a shortfall: 30/20
            // and 5/20 give 25 of 40, which is 62.5 percent.
            var accepted = enabled.Sum(g => Math.Min(g.Accepted, g.TargetFrames));
            var required = enabled.Sum(g => g.TargetFrames);
            // Completion needs every enabled goal and every panel cell at target; a target with no
            // enabled goals and no panels is complete.
            return new ProjectTargetProgressDto(target.Id, target.Description, target.SortOrder,
                target.Mode, goals, panelProgress, accepted, required,
                required == 0 ? 100 : Math.Min(100, accepted * 100d / required),
                enabled.All(g => g.Accepted >= g.TargetFrames)
                && panelProgress.All(panel => panel.Goals.All(goal => goal.Accepted >= goal.TargetFrames)));
        }).ToArray();

        // A project with no targets counts as complete, because All is true on an empty list.
        return new ProjectProgressDto(projectId, project.Status,
            projectedTargets.SelectMany(t => t.Goals).ToArray(),
            projectedTargets.All(t => t.IsComplete),
            projectedTargets);
    }

    /// <summary>
    /// De-duplicated and sorted so each project is invalidated once and in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetLinkedProjectIdsAsync(Guid sessionId, CancellationToken ct = default)
        => await db.ProjectSessions.AsNoTracking().Where(x => x.SessionId == sessionId)
            .Select(x => x.ProjectId).Distinct().Order().ToArrayAsync(ct);

    public async Task<ProjectProgressReconciliationResult> ReconcileStatusAsync(
        Guid projectId, CancellationToken ct = default)
    {
        var progress = await GetAsync(projectId, ct);
        // This tracked load, unlike the reads in GetAsync, is what lets the status change be
        // saved.
        var project = await db.ImagingProjects.FirstAsync(p => p.Id == projectId, ct);
        var previous = project.Status;
        // Completion always saves, even when the project was already Completed.
        if (progress.IsComplete)
        {
            project.Status = ImagingProjectStatus.Completed;
            // CompletedAt is overwritten by every completed reconciliation, so it records the
            // latest check.
            project.CompletedAt = project.UpdatedAt = timeProvider.GetUtcNow();
            await db.SaveChangesAsync(ct);
        }

        // Completion always reports all-filters-complete; otherwise the status is unchanged and
        // the reason is null.
        var reason = progress.IsComplete
            ? "all-filters-complete"
            : previous != project.Status ? "status-reconciled" : null;
        return new(progress, previous, project.Status, reason);
    }
}
