/*
 * Defines an immutable record for one telescope assignment within a project: whether it is
 * enabled, its optional acquisition sequence, failure and retry fields, and its target count.
 */
namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectAssignmentDto(
    Guid Id,
    Guid TelescopeId,
    string TelescopeName,
    bool HasController,
    bool IsEnabled,
    DateTimeOffset? ActivatedAt,
    Guid? AcquisitionSequenceId,
    string? AcquisitionSequenceName,
    int ConsecutiveFailures,
    DateTimeOffset? RetryNotBefore,
    DateTimeOffset? FailurePausedAt,
    string? LastFailure,
    int TargetCount);
