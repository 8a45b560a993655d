/*
 * Defines an immutable summary record for an imaging project and two event records that wrap a
 * project change or deletion.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectSummaryDto(
    Guid Id,
    string Name,
    int TargetCount,
    string? PrimaryTargetName,
    IReadOnlyList<string> TargetNames,
    int Priority,
    ImagingProjectStatus Status,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? CompletedAt,
    DateTimeOffset UpdatedAt,
    int EnabledGoalCount,
    int EnabledAssignmentCount);

/// <summary>
/// Carries the whole summary, whereas the deletion event below holds only the project Id.
/// </summary>
public sealed record ProjectChangedEvent(ProjectSummaryDto Project);

public sealed record ProjectDeletedEvent(Guid Id);
