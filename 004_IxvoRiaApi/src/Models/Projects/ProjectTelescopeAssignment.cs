namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// A telescope allowed to work on a project, with the scheduler's evaluation and failure state.
/// </summary>
public class ProjectTelescopeAssignment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid TelescopeId { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Null runs the built-in acquisition sequence.
    /// </summary>
    public Guid? AcquisitionSequenceId { get; set; }
    public string? QualityOverridesJson { get; set; }

    public DateTimeOffset? ActivatedAt { get; set; }
    public DateTimeOffset? LastEvaluatedAt { get; set; }
    public DateTimeOffset? NextEvaluationAt { get; set; }
    public string? LastEligibilityJson { get; set; }
    public DateTimeOffset? RetryNotBefore { get; set; }
    public DateTimeOffset? LastAutofocusAt { get; set; }

    /// <summary>
    /// Failures in a row; never negative.
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    public string? LastFailure { get; set; }
    public DateTimeOffset? FailurePausedAt { get; set; }
    /// <summary>
    /// True once automation has moved the rig, so stand-down knows it has something to undo.
    /// </summary>
    public bool AutomationTouchedRig { get; set; }

    public ImagingProject Project { get; set; } = null!;
    public Telescope Telescope { get; set; } = null!;
    public Sequencing.Sequence? AcquisitionSequence { get; set; }
    public ICollection<ProjectExecution> Executions { get; set; } = new List<ProjectExecution>();
}
