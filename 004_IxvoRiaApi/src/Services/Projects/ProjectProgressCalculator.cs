/*
 * Turns one goal's raw frame counts into a progress record. Calculate rejects any negative count
 * among the eight it checks, derives pending, remaining, available and percent figures from the
 * counts, and passes the identifying fields through unchanged. The class holds no state.
 */
namespace IxvoRia.Api.Services.Projects;

public static class ProjectProgressCalculator
{
    public static ProjectGoalProgressDto Calculate(ProjectGoalProgressFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        RequireNonNegative(facts.TargetFrames, nameof(facts.TargetFrames));
        RequireNonNegative(facts.Accepted, nameof(facts.Accepted));
        RequireNonNegative(facts.Rejected, nameof(facts.Rejected));
        RequireNonNegative(facts.Evaluating, nameof(facts.Evaluating));
        RequireNonNegative(facts.AwaitingIngest, nameof(facts.AwaitingIngest));
        RequireNonNegative(facts.ArmedIntents, nameof(facts.ArmedIntents));
        RequireNonNegative(facts.ActiveArmedIntents, nameof(facts.ActiveArmedIntents));
        RequireNonNegative(facts.ActiveUnconsumedAllocation, nameof(facts.ActiveUnconsumedAllocation));

        // Armed intents count in full, while active unconsumed allocation adds only what exceeds
        // active armed intents: 3 armed, 5 allocated and 2 active armed give 3 + 3 = 6. The
        // checked block throws OverflowException rather than wrapping.
        var persistedPending = checked(
            facts.ArmedIntents + Math.Max(0, facts.ActiveUnconsumedAllocation - facts.ActiveArmedIntents));
        var remainingAfterAccepted = Math.Max(0, facts.TargetFrames - facts.Accepted);
        // This is summed as a long so adding four ints cannot overflow. For example, target 20,
        // accepted 8, evaluating 3, awaiting 2 and pending 6 give committed 19, so available is 1.
        var committed = (long)facts.Accepted + facts.Evaluating + facts.AwaitingIngest + persistedPending;
        var available = (int)Math.Max(0, facts.TargetFrames - committed);
        // A zero target reports 100 rather than dividing by zero, and accepted frames beyond the
        // target are capped at 100.
        var percent = facts.TargetFrames == 0
            ? 100
            : Math.Min(100, facts.Accepted * 100d / facts.TargetFrames);

        return new ProjectGoalProgressDto(
            facts.GoalId,
            facts.TargetId,
            facts.ChannelId,
            facts.ChannelCode,
            facts.SortOrder,
            facts.IsEnabled,
            facts.TargetFrames,
            facts.Accepted,
            facts.Rejected,
            facts.Evaluating,
            facts.AwaitingIngest,
            persistedPending,
            remainingAfterAccepted,
            available,
            percent);
    }

    private static void RequireNonNegative(int value, string name)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(name, "Progress facts cannot be negative.");
        }
    }
}
