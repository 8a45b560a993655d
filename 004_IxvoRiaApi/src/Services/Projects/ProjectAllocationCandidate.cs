/*
 * Pairs a target, assignment and telescope with per-goal readiness entries.
 */
namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectAllocationCandidate(
    Guid TargetId,
    Guid AssignmentId,
    Guid TelescopeId,
    IReadOnlyList<ProjectGoalReadiness> Goals);
