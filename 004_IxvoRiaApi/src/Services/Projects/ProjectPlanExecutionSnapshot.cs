/*
 * Holds one execution's per-goal frame counts and derives how many frames each goal may still
 * safely capture, whether any goal has room left, and a capture report.
 */
using IxvoRia.Api.Services.Projects.Sequencing;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Point-in-time view of a project plan execution: per-goal planned,
/// captured, uncertain and released frame counts, plus the stop state.
/// </summary>
public sealed record ProjectPlanExecutionSnapshot(
    Guid ExecutionId,
    Guid TargetId,
    Guid AssignmentId,
    DateTimeOffset ExecutionCreatedAt,
    IReadOnlyDictionary<Guid, int> PlannedByGoalId,
    IReadOnlyDictionary<Guid, int> CapturedByGoalId,
    IReadOnlyDictionary<Guid, int> UncertainByGoalId,
    bool StopRequested,
    string? StopReason,
    DateTimeOffset? LastAutofocusAt,
    IReadOnlyDictionary<Guid, int>? IntentsByGoalId = null,
    IReadOnlyDictionary<Guid, int>? RemainingGoalBudgets = null,
    IReadOnlyDictionary<Guid, int>? ReleasedByGoalId = null)
{
    /// <summary>
    /// A null map or a missing goal counts as zero intents.
    /// </summary>
    public int IntentCount(Guid goalId) =>
        IntentsByGoalId?.GetValueOrDefault(goalId) ?? 0;

    /// <summary>
    /// Sums captured frames across all goals, leaving out uncertain ones.
    /// </summary>
    public int CompletedFrames => CapturedByGoalId.Values.Sum();

    public int RemainingSafeFrames(Guid goalId)
    {
        // Planned minus captured minus uncertain, which may go negative; for example 10 - 4 - 2 =
        // 6.
        int arithmetic =
            PlannedByGoalId.GetValueOrDefault(goalId) -
            CapturedByGoalId.GetValueOrDefault(goalId) -
            UncertainByGoalId.GetValueOrDefault(goalId);
        // Releases are subtracted before clamping at zero, so 6 - 1 = 5.
        int afterReleases = Math.Max(
            0,
            arithmetic - (ReleasedByGoalId?.GetValueOrDefault(goalId) ?? 0));
        // A goal without a budget entry is not limited here.
        int releasableByGoal =
            RemainingGoalBudgets is not null && RemainingGoalBudgets.TryGetValue(goalId, out int budget)
                ? budget
                : int.MaxValue;
        // With a budget of 3, the result is Min(5, 3) = 3.
        return Math.Min(afterReleases, releasableByGoal);
    }

    /// <summary>
    /// Only goals in the planned map are checked.
    /// </summary>
    public bool HasRemainingSafeFrames =>
        PlannedByGoalId.Keys.Any(id => RemainingSafeFrames(id) > 0);

    /// <summary>
    /// Frames already spent on a goal: the captured ones plus the uncertain ones.
    /// </summary>
    public int SafeConsumedFrames(Guid goalId) =>
        CapturedByGoalId.GetValueOrDefault(goalId) +
        UncertainByGoalId.GetValueOrDefault(goalId);

    /// <summary>
    /// The captured counts are copied into a new dictionary for the report.
    /// </summary>
    public ProjectCaptureReport Report() => new(
        Version: 1,
        CompletedByGoalId: new Dictionary<Guid, int>(CapturedByGoalId),
        StopRequested: StopRequested,
        StopReason: StopReason);
}
