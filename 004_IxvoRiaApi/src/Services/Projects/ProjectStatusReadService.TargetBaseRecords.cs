/*
 * Declares private immutable records that carry goal, assignment, constraint and current-execution
 * data within the status read service, with TargetBase completed in another part of the partial
 * class.
 */
using IxvoRia.Api.DTOs.Projects;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService
{
  private sealed partial record TargetBase;

  private sealed record GoalBase(Guid Id, Guid ChannelId, string ChannelCode, int TargetFrames, bool IsEnabled);

  /// <summary>
  /// Site coordinates, retry time and pause time are nullable, so each may be absent.
  /// </summary>
  private sealed record AssignmentBase(
    Guid Id,
    Guid TelescopeId,
    string TelescopeName,
    bool IsEnabled,
    double? SiteLatitude,
    double? SiteLongitude,
    int ConsecutiveFailures,
    DateTimeOffset? RetryNotBefore,
    DateTimeOffset? FailurePausedAt);

  private sealed record ConstraintBase(Guid Id, string TypeId, string ConfigJson, int SortOrder);

  /// <summary>
  /// Pairs a built execution DTO with the project and target ids it belongs to.
  /// </summary>
  private sealed record CurrentExecutionRow(
    Guid ProjectId,
    Guid TargetId,
    ProjectCurrentExecutionDto Execution);

}
