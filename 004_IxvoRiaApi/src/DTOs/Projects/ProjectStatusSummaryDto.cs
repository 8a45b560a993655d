/*
 * Immutable record carrying one project's status summary: accepted-versus-target totals,
 * per-channel, telescope, target and execution lists, plus its main blocker.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// Omitting the last two arguments yields a Paused queue status and null status reasons, which
/// readers must handle.
/// </summary>
public sealed record ProjectStatusSummaryDto(
    Guid Id,
    string Name,
    int Priority,
    ImagingProjectStatus Status,
    int OverallAccepted,
    int OverallTarget,
    IReadOnlyList<ProjectChannelSummaryDto> Channels,
    IReadOnlyList<ProjectTelescopeSummaryDto> Telescopes,
    IReadOnlyList<ProjectTargetStatusDto> Targets,
    IReadOnlyList<ProjectCurrentExecutionDto> CurrentExecutions,
    string? PrimaryBlockerCode,
    string? PrimaryBlocker,
    DateTimeOffset? NextEligibleAt,
    DateTimeOffset UpdatedAt,
    ProjectQueueStatus QueueStatus = ProjectQueueStatus.Paused,
    IReadOnlyList<ProjectStatusReasonDto>? StatusReasons = null);
