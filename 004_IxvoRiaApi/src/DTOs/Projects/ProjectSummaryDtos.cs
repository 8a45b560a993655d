/*
 * Immutable records carrying project summary figures per channel, per goal and channel, and per
 * telescope assignment, such as counts, completion percentages and retry or pause state.
 */
namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectChannelSummaryDto(
    Guid ChannelId,
    string ChannelCode,
    int Accepted,
    int Target,
    int Pending,
    int Rejected,
    double PercentComplete,
    int TargetCount);

public sealed record ProjectTargetChannelSummaryDto(
    Guid GoalId,
    Guid ChannelId,
    string ChannelCode,
    int Accepted,
    int Target,
    int Pending,
    int Rejected,
    double PercentComplete);

/// <summary>
/// Site coordinates and the retry and pause timestamps are nullable, so readers must handle their
/// absence.
/// </summary>
public sealed record ProjectTelescopeSummaryDto(
    Guid AssignmentId,
    Guid TelescopeId,
    string TelescopeName,
    bool IsEnabled,
    double? SiteLatitude,
    double? SiteLongitude,
    int ConsecutiveFailures,
    DateTimeOffset? RetryNotBefore,
    DateTimeOffset? FailurePausedAt);
