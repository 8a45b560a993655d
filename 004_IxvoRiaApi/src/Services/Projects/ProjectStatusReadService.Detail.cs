/*
 * Builds read models for one project: its detail view, the readiness of its telescope assignments,
 * and per-target progress and queue status. DetailAsync joins the stored definition and progress
 * with the scheduler snapshot's rigs. EligibilityAsync pairs each assignment with the targets on
 * its telescope and evaluates them one at a time. BuildTargetStatus turns frame, intent and
 * allocation lookups keyed by target, project and goal into channel summaries, a completion flag
 * and a queue status.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService
{
    /// <summary>
    /// Accepted and rejected frame counts for one target, goal and optional panel; mosaic
    /// completion counts how many of these cells reach the goal's per-panel frame target.
    /// </summary>
    private sealed record ProjectStatusFrameCell(
        Guid TargetId,
        Guid GoalId,
        Guid? PanelId,
        int Accepted,
        int Rejected);

    /// <summary>
    /// Armed and awaiting frame counts for one project and goal.
    /// </summary>
    private sealed record ProjectStatusIntentCount(
        Guid ProjectId,
        Guid GoalId,
        int Armed,
        int Awaiting);

    public async Task<ProjectDetailDto?> DetailAsync(
        Guid projectId,
        CancellationToken ct = default)
    {
        var project = await definitions.LoadDtoAsync(projectId, ct);
        // A missing definition yields null; progress missing once the definition exists is treated
        // as an error instead.
        if (project is null) return null;
        var projectProgress = await progress.GetAsync(projectId, ct)
            ?? throw new InvalidOperationException("Project progress disappeared during detail projection.");
        // Keeps only rigs with at least one candidate for this project, ordered by telescope id;
        // falls back to an empty array when the snapshot has no scheduler data.
        var rigFacts = scheduler.Snapshot.Scheduler?.Rigs
            .Where(x => x.Candidates.Any(candidate => candidate.ProjectId == projectId))
            .OrderBy(x => x.TelescopeId)
            .ToArray() ?? [];
        return new ProjectDetailDto(project, projectProgress, rigFacts);
    }

    public async Task<ProjectEligibilityDto?> EligibilityAsync(
        Guid projectId,
        CancellationToken ct = default)
    {
        var projectProgress = await progress.GetAsync(projectId, ct);
        if (projectProgress is null) return null;
        // Maps each target to its enabled goals with a positive AvailableToAllocate; ToDictionary
        // throws if progress lists a target id twice.
        var targetSurplus = projectProgress.Targets.ToDictionary(
            x => x.TargetId,
            x => (IReadOnlyDictionary<Guid, int>)x.Goals
                .Where(goal => goal.IsEnabled && goal.AvailableToAllocate > 0)
                .ToDictionary(goal => goal.GoalId, goal => goal.AvailableToAllocate));
        // Inner join on telescope id, so an assignment pairs with every project target on its
        // telescope and a target with no telescope matches none.
        var assignmentTargets = await db.ProjectTelescopeAssignments.AsNoTracking()
            .Where(x => x.ProjectId == projectId)
            .Join(db.ProjectTargets.AsNoTracking().Where(t => t.ProjectId == projectId),
                x => (Guid?)x.TelescopeId, t => t.TelescopeId,
                (x, t) => new
                {
                    AssignmentId = x.Id,
                    x.TelescopeId,
                    TargetId = t.Id,
                    t.SortOrder
                })
            .ToListAsync(ct);
        var rows = new List<ProjectAssignmentReadiness>(assignmentTargets.Count);
        // Sorting first keeps rows stable between calls; the evaluations are awaited one after
        // another, and a target absent from progress passes a null surplus.
        foreach (var x in assignmentTargets.OrderBy(x => x.TelescopeId).ThenBy(x => x.SortOrder).ThenBy(x => x.TargetId).ThenBy(x => x.AssignmentId))
            rows.Add(await readiness.EvaluateAsync(
                x.AssignmentId,
                x.TargetId,
                ProjectReadinessMode.DefinitionReview,
                targetSurplus.GetValueOrDefault(x.TargetId),
                ct));
        return new ProjectEligibilityDto(projectId, timeProvider.GetUtcNow(), rows);
    }

    /// <summary>
    /// Pairs a candidate verdict with the identity of the rig that produced it.
    /// </summary>
    private static SchedulerCandidate ToSchedulerCandidate(
        ProjectRigSchedulerSnapshot rig,
        ProjectCandidateVerdict candidate)
        => new SchedulerCandidate(rig.TelescopeId, rig.TelescopeName, candidate);

    private static ProjectTargetStatusDto BuildTargetStatus(
        ProjectBase project,
        SchedulerCandidate[] schedulerFacts,
        IReadOnlyDictionary<(Guid TargetId, Guid GoalId), (int Accepted, int Rejected, ProjectStatusFrameCell[] Cells)> frameMap,
        IReadOnlyDictionary<(Guid ProjectId, Guid GoalId), ProjectStatusIntentCount> intentMap,
        IReadOnlyDictionary<(Guid ProjectId, Guid GoalId), int> allocationMap,
        IReadOnlyDictionary<(Guid ProjectId, Guid GoalId), int> activeArmedMap,
        IReadOnlyDictionary<Guid, ProjectCurrentExecutionDto> currentByTarget,
        TargetBase target)
    {
        // Mosaics count at least one panel even when PanelCount is zero; other modes always count
        // one.
        var panels = target.Mode == ProjectTargetMode.Mosaic ? Math.Max(target.PanelCount, 1) : 1;
        var goals = target.Goals.Where(x => x.IsEnabled).ToArray();
        var channels = goals.Select(goal =>
        {
            // A missing frame entry leaves the default tuple (zero counts, null Cells) and a
            // missing intent leaves null, so both read as zero below.
            frameMap.TryGetValue((target.Id, goal.Id), out var frames);
            intentMap.TryGetValue((project.Id, goal.Id), out var intents);
            var accepted = frames.Accepted;
            // The per-panel goal is scaled by panels, e.g. 20 frames across 4 panels requires 80.
            var required = goal.TargetFrames * panels;
            // Adds allocation not yet covered by active armed frames, never negative: 3 armed
            // intents plus allocation 10 minus 4 active gives 9.
            var armed = (intents?.Armed ?? 0) + Math.Max(0,
                allocationMap.GetValueOrDefault((project.Id, goal.Id))
                - activeArmedMap.GetValueOrDefault((project.Id, goal.Id)));
            return new ProjectTargetChannelSummaryDto(
                goal.Id,
                goal.ChannelId,
                goal.ChannelCode,
                accepted,
                required,
                (intents?.Awaiting ?? 0) + armed,
                frames.Rejected,
                required == 0 ? 100d : Math.Min(100d, accepted * 100d / required));
        }).ToArray();
        // No enabled goals counts as complete. A mosaic needs, for every goal, at least PanelCount
        // cells each holding the per-panel target. Otherwise each channel must reach its scaled
        // requirement.
        var complete = goals.Length == 0 || (target.Mode == ProjectTargetMode.Mosaic
            ? target.PanelCount > 0 && goals.All(goal =>
                frameMap.TryGetValue((target.Id, goal.Id), out var frames)
                && frames.Cells.Count(cell => cell.Accepted >= goal.TargetFrames) >= target.PanelCount)
            : channels.All(x => x.Accepted >= x.Target));
        var candidates = schedulerFacts.Where(x => x.Candidate.TargetId == target.Id).ToArray();
        // The first ineligible candidate supplies the reason code and summary shown for the
        // target.
        var blocker = candidates.FirstOrDefault(x => !x.Candidate.Eligible)?.Candidate;
        var acceptedTotal = channels.Sum(x => x.Accepted);
        var requiredTotal = channels.Sum(x => x.Target);
        // Percentages cap at 100 and read 100 when nothing is required. The queue is Inactive
        // unless the project is Active, Eligible if any candidate is eligible, and Blocked
        // otherwise, including when there are no candidates. The next evaluation is the earliest
        // non-null time, or null.
        return new ProjectTargetStatusDto(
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
            target.GridRows,
            target.GridColumns,
            ReadMinimumAltitude(target.Constraints.FirstOrDefault(x => x.TypeId == "AltitudeWindow")?.ConfigJson),
            target.DarknessRequirement,
            acceptedTotal,
            requiredTotal,
            requiredTotal == 0 ? 100d : Math.Min(100d, acceptedTotal * 100d / requiredTotal),
            complete,
            channels,
            currentByTarget.GetValueOrDefault(target.Id),
            project.Status != ImagingProjectStatus.Active
                ? ProjectQueueStatus.Inactive
                : candidates.Any(x => x.Candidate.Eligible)
                    ? ProjectQueueStatus.Eligible
                    : ProjectQueueStatus.Blocked,
            blocker?.ReasonCode,
            blocker?.Summary,
            candidates.Select(x => x.Candidate.NextEvaluationAt).Where(x => x.HasValue).Min(),
            target.SunsetOffsetMinutes,
            target.SunriseOffsetMinutes,
            ReadAltitudeOffset(target.Constraints, "riseOffsetMinutes"),
            ReadAltitudeOffset(target.Constraints, "setOffsetMinutes"));
    }
}
