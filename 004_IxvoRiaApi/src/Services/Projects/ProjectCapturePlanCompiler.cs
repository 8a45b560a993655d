/*
 * Turns per-goal readiness into an ordered capture plan. It keeps only feasible goals that request
 * frames, orders them by the target's goal sort order and then by goal ID, validates each one and
 * maps it to a plan entry. It returns null when nothing remains.
 */
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects.Sequencing;

namespace IxvoRia.Api.Services.Projects;

/// <summary>Deterministically materializes readiness entries into a proposed sequence plan.</summary>
public sealed class ProjectCapturePlanCompiler
{
    public ProjectCapturePlan? Compile(
        ProjectTarget target,
        IReadOnlyList<ProjectGoalReadiness> readiness)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(readiness);

        // Maps each goal ID to its sort order. ToDictionary throws if the target lists the same
        // goal ID twice.
        var goalOrder = target.Goals.ToDictionary(
            x => x.Id,
            x => (x.SortOrder, x.Id));
        var entries = readiness
            .Where(x => x.Feasible && x.RequestedFrames > 0)
            .OrderBy(x => goalOrder.TryGetValue(x.GoalId, out var order) ? order.SortOrder : int.MaxValue)
            .ThenBy(x => x.GoalId)
            .Select(x =>
            {
                // A null or other selection mode aborts the whole compile instead of skipping that
                // goal.
                if (x.SelectionMode is not (ProjectChannelSelectionMode.SelectNamedFilter
                    or ProjectChannelSelectionMode.KeepCurrentFilter))
                {
                    throw new InvalidOperationException(
                        $"Goal '{x.GoalId}' has no concrete filter selection.");
                }

                // Exposure must be greater than 0 and at most 86,400 seconds (24 hours). Null,
                // zero, NaN and infinity all throw. For example, 300 passes and 90000 throws.
                if (x.ExposureSeconds is not > 0 || x.ExposureSeconds is > 24 * 60 * 60 or double.NaN or double.PositiveInfinity)
                {
                    throw new InvalidOperationException(
                        $"Goal '{x.GoalId}' has an invalid resolved exposure.");
                }

                return new ProjectCapturePlanEntry(
                    x.GoalId,
                    x.ChannelId,
                    x.ChannelCode,
                    x.SelectionMode.Value,
                    x.DeviceFilterName,
                    x.ExposureSeconds.Value,
                    x.Gain,
                    x.RequestedFrames);
            })
            .ToArray();

        // If no entries survive, for example when every goal is infeasible or requests zero
        // frames, the result is null rather than an empty plan.
        return entries.Length == 0 ? null : new ProjectCapturePlan(1, Array.AsReadOnly(entries));
    }
}
