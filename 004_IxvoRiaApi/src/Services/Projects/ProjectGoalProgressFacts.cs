/*
 * Immutable per-goal progress counts for one channel of a target, compared by value as a
 * positional record.
 */
namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectGoalProgressFacts(
    Guid GoalId,
    Guid TargetId,
    Guid ChannelId,
    string ChannelCode,
    int SortOrder,
    bool IsEnabled,
    int TargetFrames,
    int Accepted,
    int Rejected,
    int Evaluating,
    int AwaitingIngest,
    int ArmedIntents,
    int ActiveArmedIntents,
    int ActiveUnconsumedAllocation);
