/*
 * Builds status summaries for imaging projects from project records, precomputed status facts and
 * an optional scheduler runtime snapshot. For each project it collects that project's scheduler
 * candidates from every rig. It then works out per-goal channel progress for each target from
 * frame, intent, allocation and armed counts. Those channels are rolled up by channel across
 * targets, and target queue states are rolled up into one project queue status. Current executions
 * are indexed by target and by project, keeping only the projects passed in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService
{
    private sealed partial record TargetBase(Guid Id, string Label, string DisplayName, int SortOrder, Guid SpaceObjectId, double RaHours, double DecDegrees, ProjectTargetMode Mode, Guid? TelescopeId, string? TelescopeName, int PanelCount, int GridRows, int GridColumns, ProjectDarknessRequirement DarknessRequirement, int SunsetOffsetMinutes, int SunriseOffsetMinutes, IReadOnlyList<GoalBase> Goals, IReadOnlyList<ConstraintBase> Constraints);
    private sealed record ProjectBase(Guid Id, string Name, int Priority, ImagingProjectStatus Status, DateTimeOffset UpdatedAt, IReadOnlyList<TargetBase> Targets, IReadOnlyList<AssignmentBase> Assignments, DateTimeOffset CreatedAt);

    /// <summary>
    /// Single holds because Projects returns one summary per input project and this input list is
    /// never empty.
    /// </summary>
    private ProjectStatusSummaryDto Project(ProjectBase project, StatusFacts facts)
        => Projects([project], facts).Single();

    private IReadOnlyList<ProjectStatusSummaryDto> Projects(IReadOnlyList<ProjectBase> projects, StatusFacts facts, ProjectSchedulerRuntimeState? runtime = null)
    {
        // Empty input returns before the runtime default is created and before any facts are
        // indexed.
        if (projects.Count == 0) return Array.Empty<ProjectStatusSummaryDto>();
        // Without a scheduler snapshot, no scheduler candidate is known, so targets read blocked.
        runtime ??= new ProjectSchedulerRuntimeState { GeneratedAt = DateTimeOffset.UtcNow, Scheduler = null };
        // Current executions from facts may belong to projects outside this batch, so both indexes
        // below are filtered by these ids.
        var ownedIds = projects.Select(x => x.Id).ToHashSet();
        var frameMap = facts.Frames;
        var intentMap = facts.Intents;
        var allocationMap = facts.Allocations;
        var activeArmedMap = facts.ActiveArmed;
        // ToDictionary throws if two current executions of the batch's projects share a target id,
        // so at most one per target is expected.
        var currentByTarget = facts.CurrentExecutions.Where(x => ownedIds.Contains(x.ProjectId)).ToDictionary(x => x.TargetId, x => x.Execution);
        var currentByProject = facts.CurrentExecutions.Where(x => ownedIds.Contains(x.ProjectId))
            .GroupBy(x => x.ProjectId).ToDictionary(x => x.Key, x => x.Select(row => row.Execution).ToArray());
        return projects.Select(project =>
        {
            // Each candidate is tagged with its rig's telescope. Ordering by Eligible puts
            // ineligible (false) candidates first, then by assignment id, so later FirstOrDefault
            // calls pick the lowest-id blocker. A null Scheduler yields no candidates.
            var schedulerFacts = runtime.Scheduler?.Rigs
                .SelectMany(rig => rig.Candidates
                    .Where(candidate => candidate.ProjectId == project.Id)
                    .Select(candidate => new SchedulerCandidate(rig.TelescopeId, rig.TelescopeName, candidate)))
                .OrderBy(x => x.Candidate.Eligible)
                .ThenBy(x => x.Candidate.AssignmentId)
                .ToArray() ?? [];
            var targets = project.Targets.Select(target =>
            {
                // Mosaic goals scale by panel count, floored at 1, so a mosaic with PanelCount 0
                // still counts one panel here.
                var panelCount = target.Mode == ProjectTargetMode.Mosaic ? Math.Max(target.PanelCount, 1) : 1;
                var enabledGoals = target.Goals.Where(x => x.IsEnabled).ToArray();
                var targetChannels = enabledGoals.Select(goal =>
                {
                    frameMap.TryGetValue((target.Id, goal.Id), out var frames);
                    // Intent is null when absent, and the ?? 0 fallbacks below turn that into zero
                    // counts.
                    intentMap.TryGetValue((project.Id, goal.Id), out var intent);
                    var goalAccepted = frames.Accepted;
                    // Example: a goal of 20 frames on a 4-panel mosaic needs 80 frames.
                    var goalTarget = goal.TargetFrames * panelCount;
                    // Pending armed frames are the intent's armed count plus allocations not yet
                    // matched by active armed ones, floored at zero. Example: armed 2, allocation
                    // 5, active 3 gives 4; with allocation 3 and active 5 it gives 2.
                    var inventoryArmed = (intent?.Armed ?? 0) +
                        Math.Max(0, allocationMap.GetValueOrDefault((project.Id, goal.Id)) -
                            activeArmedMap.GetValueOrDefault((project.Id, goal.Id)));
                    var pending = (intent?.Awaiting ?? 0) + inventoryArmed;
                    // Percent reads 100 for a zero target and is capped at 100, so 90 accepted of
                    // 80 shows 100.
                    return new ProjectTargetChannelSummaryDto(goal.Id, goal.ChannelId, goal.ChannelCode,
                        goalAccepted, goalTarget, pending, frames.Rejected,
                        goalTarget == 0 ? 100 : Math.Min(100, goalAccepted * 100.0 / goalTarget));
                }).ToArray();
                // A target with no enabled goals counts as complete. A mosaic needs a positive raw
                // PanelCount. Each goal needs a frame entry with at least PanelCount cells that
                // reach the per-panel goal, so totals alone do not finish a mosaic.
                var complete = enabledGoals.Length == 0 || (target.Mode == ProjectTargetMode.Mosaic
                    ? target.PanelCount > 0 && enabledGoals.All(goal => frameMap.TryGetValue((target.Id, goal.Id), out var frames) &&
                        frames.Cells.Count(cell => cell.Accepted >= goal.TargetFrames) >= target.PanelCount)
                    : targetChannels.All(x => x.Accepted >= x.Target));
                var candidates = schedulerFacts.Where(x => x.Candidate.TargetId == target.Id).ToArray();
                // Because of the earlier ordering, this is the ineligible candidate with the
                // lowest assignment id.
                var blocked = candidates.FirstOrDefault(x => !x.Candidate.Eligible)?.Candidate;
                var accepted = targetChannels.Sum(x => x.Accepted);
                var targetFrames = targetChannels.Sum(x => x.Target);
                // Queue status is Archived for a non-active project, Ready if any candidate is
                // eligible, and otherwise Blocked, including when there are no candidates. Min
                // over nullable times returns null when no candidate has a next evaluation.
                return new ProjectTargetStatusDto(target.Id, target.Label, target.DisplayName, target.SortOrder,
                    target.SpaceObjectId, target.RaHours, target.DecDegrees, target.Mode,
                    target.TelescopeId, target.TelescopeName, target.PanelCount, target.GridRows, target.GridColumns,
                    ReadMinimumAltitude(target.Constraints.FirstOrDefault(x => x.TypeId == "AltitudeWindow")?.ConfigJson),
                    target.DarknessRequirement, accepted, targetFrames,
                    targetFrames == 0 ? 100 : Math.Min(100, accepted * 100.0 / targetFrames), complete, targetChannels,
                    currentByTarget.GetValueOrDefault(target.Id),
                    project.Status != ImagingProjectStatus.Active ? ProjectQueueStatus.Archived :
                    candidates.Any(x => x.Candidate.Eligible) ? ProjectQueueStatus.Ready : ProjectQueueStatus.Blocked,
                    blocked?.ReasonCode, blocked?.Summary,
                    candidates.Select(x => x.Candidate.NextEvaluationAt).Where(x => x.HasValue).Min(),
                    target.SunsetOffsetMinutes, target.SunriseOffsetMinutes,
                    ReadAltitudeOffset(target.Constraints, "riseOffsetMinutes"),
                    ReadAltitudeOffset(target.Constraints, "setOffsetMinutes"));
            }).ToArray();
            // Channels are grouped by id and code across all targets and ordered by code. Each
            // group records how many distinct targets contributed.
            var channels = targets.SelectMany(target => target.Channels.Select(channel => new
            {
                Target = target,
                Channel = channel
            }))
            .GroupBy(x => new { x.Channel.ChannelId, x.Channel.ChannelCode })
            .OrderBy(x => x.Key.ChannelCode)
            .Select(grouped =>
            {
                var accepted = grouped.Sum(x => x.Channel.Accepted);
                var target = grouped.Sum(x => x.Channel.Target);
                return new ProjectChannelSummaryDto(grouped.Key.ChannelId, grouped.Key.ChannelCode,
                    accepted, target, grouped.Sum(x => x.Channel.Pending), grouped.Sum(x => x.Channel.Rejected),
                    target == 0 ? 100 : Math.Min(100, accepted * 100.0 / target),
                    grouped.Select(x => x.Target.TargetId).Distinct().Count());
            }).ToArray();
            // The project's blocker comes from the first incomplete target in target order. It is
            // null if that target has no ineligible candidate.
            var blockerTarget = targets.FirstOrDefault(x => !x.IsComplete);
            // One Ready target makes an active project Ready.
            var status = project.Status != ImagingProjectStatus.Active ? ProjectQueueStatus.Archived :
                targets.Any(x => x.QueueStatus == ProjectQueueStatus.Ready) ? ProjectQueueStatus.Ready : ProjectQueueStatus.Blocked;
            // Project totals are sums of the channel rollups. Projects with no current execution
            // get an empty array.
            return new ProjectStatusSummaryDto(project.Id, project.Name, project.Priority, project.Status,
                channels.Sum(x => x.Accepted), channels.Sum(x => x.Target), channels,
                project.Assignments.Select(x => new ProjectTelescopeSummaryDto(x.Id, x.TelescopeId,
                    x.TelescopeName, x.IsEnabled, x.SiteLatitude, x.SiteLongitude,
                    x.ConsecutiveFailures, x.RetryNotBefore, x.FailurePausedAt)).ToArray(),
                targets, currentByProject.GetValueOrDefault(project.Id, Array.Empty<ProjectCurrentExecutionDto>()),
                blockerTarget?.PrimaryBlockerCode, blockerTarget?.PrimaryBlocker,
                schedulerFacts.Select(x => x.Candidate.NextEvaluationAt).Where(x => x.HasValue).Min(),
                project.UpdatedAt, status, StatusReasons(project, schedulerFacts));
        }).ToArray();
    }
}
