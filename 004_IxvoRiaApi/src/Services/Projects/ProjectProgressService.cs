using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectProgressReconciliationResult(ProjectProgressDto Progress,
    ImagingProjectStatus PreviousStatus, ImagingProjectStatus CurrentStatus, string? Reason);

public sealed class ProjectProgressService(IxvoRiaDbContext db, TimeProvider timeProvider)
{
    private static readonly ProjectExecutionStatus[] ActiveExecutionStatuses =
    [
        ProjectExecutionStatus.Reserved, ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running, ProjectExecutionStatus.StopRequested,
    ];

    public async Task<ProjectProgressDto> GetAsync(Guid projectId, CancellationToken ct = default)
    {
        var now = timeProvider.GetUtcNow();
        // FirstAsync throws when the project does not exist, so callers get an exception rather
        // than empty progress.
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
                        t.Id, t.Description, t.SortOrder, Mode = t.TelescopeId.HasValue
                            ? ProjectTargetMode.SingleField : ProjectTargetMode.Mosaic,
                        Panels = db.MosaicPanels.Where(mp => mp.ProjectTargetId == t.Id)
                            .OrderBy(mp => mp.SortOrder).Select(mp => new
                            {
                                mp.Id, mp.Label, mp.SortOrder, mp.Row, mp.Column, mp.RaHours, mp.DecDegrees,
                            }).ToList(),
                        Goals = db.ProjectGoals.Where(g => g.ProjectTargetId == t.Id)
                            .Select(g => new
                            {
                                g.Id, g.ChannelId, ChannelCode = g.Channel.Code,
                                g.SortOrder, g.IsEnabled, g.TargetFrames,
                            }).ToList(),
                    }).ToList(),
            })
            .FirstAsync(ct);
        var goalIds = project.Targets.SelectMany(t => t.Goals).Select(g => g.Id).ToArray();

        var frameRows = await db.ProjectFrames.AsNoTracking().Where(f => goalIds.Contains(f.GoalId))
            .GroupBy(f => new { f.GoalId, f.MosaicPanelId }).Select(g => new
            {
                g.Key.GoalId, g.Key.MosaicPanelId,
                Accepted = g.Sum(x => x.State == ProjectFrameState.Accepted ? 1 : 0),
                Rejected = g.Sum(x => x.State == ProjectFrameState.Rejected ? 1 : 0),
                Pending = g.Sum(x => x.State == ProjectFrameState.Pending ? 1 : 0),
            }).ToListAsync(ct);
        // Per-goal totals add every panel cell for that goal, including frames with no panel, so
        // the goal's accepted count covers the whole mosaic.
        var frames = frameRows.GroupBy(x => x.GoalId).ToDictionary(x => x.Key,
            x => (Accepted: x.Sum(cell => cell.Accepted), Rejected: x.Sum(cell => cell.Rejected),
                Pending: x.Sum(cell => cell.Pending)));
        // Only frames tied to a panel land here; each (panel, goal) key is unique because the
        // query above grouped on both.
        var cells = frameRows.Where(x => x.MosaicPanelId.HasValue)
            .ToDictionary(x => (x.MosaicPanelId!.Value, x.GoalId));

        var intents = await db.ProjectIntents.AsNoTracking().Where(i => i.ProjectId == projectId)
            .GroupBy(i => i.GoalId).Select(g => new
            {
                GoalId = g.Key,
                Awaiting = g.Sum(x => x.State == ProjectIntentState.AwaitingCapture ? x.Quantity : 0),
                Armed = g.Sum(x => x.State == ProjectIntentState.Armed ? x.Quantity : 0),
            }).ToDictionaryAsync(x => x.GoalId, ct);
        var activeAllocations = await db.ProjectIntentAllocations.AsNoTracking()
            .Where(a => goalIds.Contains(a.GoalId) && ActiveExecutionStatuses.Contains(a.Execution.Status))
            .GroupBy(a => a.GoalId)
            .Select(g => new { GoalId = g.Key, Unconsumed = g.Sum(a => a.Quantity - a.ConsumedQuantity) })
            .ToDictionaryAsync(x => x.GoalId, ct);
        var activeArmed = await db.ProjectArmedIntents.AsNoTracking()
            .Where(a => goalIds.Contains(a.GoalId) && ActiveExecutionStatuses.Contains(a.Execution.Status))
            .GroupBy(a => a.GoalId).Select(g => new { GoalId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.GoalId, ct);

        var projectedTargets = project.Targets.Select(target =>
        {
            var panels = target.Mode == ProjectTargetMode.Mosaic ? target.Panels : [];
            // A single-field target counts as one panel, so its goal totals are not scaled; a
            // mosaic with 4 panels and a goal of 30 frames needs 120 accepted frames in total.
            var panelCount = Math.Max(1, panels.Count);
            var goals = target.Goals.Select(goal =>
            {
                // A missing key leaves the tuple at its default, so a goal with no frames reads as
                // zero accepted, rejected and pending.
                frames.TryGetValue(goal.Id, out var f);
                intents.TryGetValue(goal.Id, out var i);
                activeAllocations.TryGetValue(goal.Id, out var a);
                activeArmed.TryGetValue(goal.Id, out var x);
                return ProjectProgressCalculator.Calculate(new ProjectGoalProgressFacts(
                    goal.Id, target.Id, goal.ChannelId, goal.ChannelCode, goal.SortOrder,
                    goal.IsEnabled, goal.TargetFrames * panelCount,
                    f.Accepted, f.Rejected, f.Pending,
                    i?.Awaiting ?? 0, i?.Armed ?? 0, x?.Count ?? 0, a?.Unconsumed ?? 0));
            }).OrderBy(g => g.SortOrder).ThenBy(g => g.GoalId).ToArray();
            var enabledGoals = target.Goals.Where(goal => goal.IsEnabled)
                .OrderBy(goal => goal.SortOrder).ThenBy(goal => goal.Id).ToArray();
            var panelProgress = panels.Select(panel =>
            {
                // Panel rows show only enabled goals, and each panel is held to the unscaled
                // per-panel frame goal.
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
            return new ProjectTargetProgressDto(target.Id, target.Description, target.SortOrder,
                target.Mode, panelProgress, goals,
                goals.Where(g => g.IsEnabled).All(g => g.Accepted >= g.TargetFrames)
                && panelProgress.All(panel => panel.Goals.All(goal => goal.Accepted >= goal.TargetFrames)));
        }).ToArray();

        return new ProjectProgressDto(projectId,
            projectedTargets.SelectMany(t => t.Goals).Sum(g => g.TargetFrames),
            projectedTargets.SelectMany(t => t.Goals).Sum(g => g.Accepted),
            projectedTargets.SelectMany(t => t.Goals).Sum(g => g.Rejected),
            projectedTargets.SelectMany(t => t.Goals).Sum(g => g.Pending),
            projectedTargets.SelectMany(t => t.Goals)
                .Sum(g => Math.Max(0, g.TargetFrames - g.Committed)),
            projectedTargets.SelectMany(t => t.Goals).Sum(g => g.Armed),
            projectedTargets.SelectMany(t => t.Goals).Sum(g => g.DownloadedStaged),
            projectedTargets, now);
    }

    public async Task<IReadOnlyList<Guid>> GetLinkedProjectIdsAsync(Guid sessionId, CancellationToken ct = default)
        => await db.ProjectSessions.AsNoTracking().Where(x => x.SessionId == sessionId)
            .Select(x => x.ProjectId).Distinct().Order().ToArrayAsync(ct);

    public async Task<ProjectProgressReconciliationResult> ReconcileStatusAsync(
        Guid projectId, CancellationToken ct = default)
    {
        // Progress is read untracked first; the project is then loaded tracked so only its status
        // fields get written.
        var progress = await GetAsync(projectId, ct);
        var project = await db.ImagingProjects.FirstAsync(p => p.Id == projectId, ct);
        var previous = project.Status;
        if (progress.IsProjectComplete)
        {
            // Completion always bumps the revision and saves, even when the project was already
            // Completed.
            project.Status = ImagingProjectStatus.Completed;
            project.RevisionNumber++;
            project.UpdatedAt = timeProvider.GetUtcNow();
            await db.SaveChangesAsync(ct);
        }
        else if (project.Status is not (ImagingProjectStatus.Blocked or ImagingProjectStatus.Paused or ImagingProjectStatus.Archived))
        {
            var executions = await db.ProjectExecutions.AsNoTracking()
                .Where(x => x.ProjectId == projectId && ActiveExecutionStatuses.Contains(x.Status))
                .ToListAsync(ct);
            // Running or StopRequested executions mean Running; only Reserved or Starting ones
            // mean Scheduled; none means Ready.
            var status = executions.Any(x => x.Status is ProjectExecutionStatus.Running or ProjectExecutionStatus.StopRequested)
                ? ImagingProjectStatus.Running
                : executions.Any()
                    ? ImagingProjectStatus.Scheduled
                    : ImagingProjectStatus.Ready;
            // The save and revision bump happen only on a real change, so repeat reconciles do not
            // churn the revision.
            if (status != project.Status)
            {
                project.Status = status;
                project.RevisionNumber++;
                project.UpdatedAt = timeProvider.GetUtcNow();
                await db.SaveChangesAsync(ct);
            }
        }

        // Completion reports its reason even when the status did not change; other cases report a
        // reason only on a change.
        var reason = progress.IsProjectComplete
            ? "all-filters-complete"
            : previous != project.Status ? "status-reconciled" : null;
        return new(progress, previous, project.Status, reason);
    }
}
