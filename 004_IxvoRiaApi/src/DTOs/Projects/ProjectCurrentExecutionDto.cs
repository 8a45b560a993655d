/*
 * Positional record carrying one project execution's ids, target and optional mosaic panel labels,
 * status and timestamps; StartedAt, StopRequestedAt and StopReason are nullable and may be absent.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectCurrentExecutionDto(
    Guid Id,
    Guid AssignmentId,
    Guid TelescopeId,
    Guid TargetId,
    string TargetLabel,
    Guid? MosaicPanelId,
    string? PanelLabel,
    ProjectExecutionStatus Status,
    Guid? SequenceInstanceId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? StopRequestedAt,
    string? StopReason);
