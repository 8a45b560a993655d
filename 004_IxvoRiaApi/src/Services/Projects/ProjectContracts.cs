namespace IxvoRia.Api.Services.Projects;

using IxvoRia.Api.Services.Projects.Constraints;

/// <summary>
/// Identifies the current owner of a telescope for project-scheduler purposes.
/// </summary>
public sealed record ProjectRigOwnerSnapshot(
    ProjectRigOwnerKind Kind,
    Guid TelescopeId,
    Guid? SequenceInstanceId,
    Guid? ExecutionId,
    Guid? ProjectId,
    string Summary
);

/// <summary>
/// Describes whether a single project-target candidate is eligible at the moment.
/// ReasonCode is a stable machine token; Summary is a short human-readable sentence.
/// </summary>
public sealed record ProjectCandidateVerdict(
    Guid ProjectId,
    Guid AssignmentId,
    Guid? TargetId,
    string TargetLabel,
    int TargetSortOrder,
    string ProjectName,
    int Priority,
    DateTimeOffset? ActivatedAt,
    bool Eligible,
    string ReasonCode,
    string Summary,
    DateTimeOffset? NextEvaluationAt,
    IReadOnlyList<ProjectConstraintEvaluationResult>? Constraints = null);

/// <summary>
/// Transport-friendly snapshot of the project-winner decision for one telescope.
/// </summary>
public sealed record ProjectRigSchedulerSnapshot(
    Guid TelescopeId,
    string TelescopeName,
    ProjectRigOwnerSnapshot Owner,
    IReadOnlyList<ProjectCandidateVerdict> Candidates,
    Guid? WinnerProjectId,
    Guid? WinnerTargetId,
    IReadOnlyList<string> Actions,
    string? Error,
    DateTimeOffset? NextEvaluationAt);
