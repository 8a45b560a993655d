/*
 * Progress shapes: the project record nests goal records beside target progress and project
 * status.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Keeps the facts record's identity and counts, swapping its intent and allocation counts for
/// InFlight, RemainingAccepted, AvailableToAllocate and PercentComplete.
/// </summary>
public sealed record ProjectGoalProgressDto(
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
    int InFlight,
    int RemainingAccepted,
    int AvailableToAllocate,
    double PercentComplete);

public sealed record ProjectProgressDto(
    Guid ProjectId,
    ImagingProjectStatus Status,
    IReadOnlyList<ProjectGoalProgressDto> Goals,
    bool IsComplete,
    IReadOnlyList<ProjectTargetProgressDto> Targets);
