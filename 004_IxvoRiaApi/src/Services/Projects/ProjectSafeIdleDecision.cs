/*
 * Immutable, value-compared record of a telescope decision; only the telescope, kind and summary
 * are non-nullable.
 */
namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectSafeIdleDecision(
    Guid TelescopeId,
    ProjectSafeIdleDecisionKind Kind,
    Guid? SourceAssignmentId,
    string? Procedure,
    DateTimeOffset? NextEvaluationAt,
    Guid? SequenceInstanceId,
    string Summary);
