/*
 * Two immutable records carry results: one bundles an assignment's readiness level, issues, goal
 * and constraint evaluations and capture plan, the other holds counts from a recovery pass.
 */
using IxvoRia.Api.Services.Projects.Constraints;
using IxvoRia.Api.Services.Projects.Sequencing;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectAssignmentReadiness(
	Guid ProjectId,
	Guid AssignmentId,
	Guid TelescopeId,
	Guid TargetId,
	string TargetLabel,
	ProjectReadinessMode Mode,
	ProjectReadinessLevel Level,
	IReadOnlyList<ProjectReadinessIssue> Issues,
	IReadOnlyList<ProjectGoalReadiness> Goals,
	IReadOnlyList<ProjectConstraintEvaluationResult> Constraints,
	DateTimeOffset? NextEvaluationAt,
	ProjectCapturePlan Plan);

/// <summary>
/// Each field is a plain count with no validation, so nothing here ties the other counts to
/// Examined.
/// </summary>
public sealed record ProjectRecoveryResult(
	int Examined,
	int Launched,
	int ReconciledRunning,
	int Finalized,
	int StopRequested,
	int Failed);
