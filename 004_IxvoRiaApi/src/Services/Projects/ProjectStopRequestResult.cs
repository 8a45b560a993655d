/*
 * Carries the outcome of a stop request for one project execution.
 */
namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectStopRequestResult(
    Guid ExecutionId,
    bool Changed,
    DateTimeOffset? RequestedAt,
    string? Reason);
