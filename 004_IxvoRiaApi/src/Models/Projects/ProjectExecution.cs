using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// One run of a target (or panel) on an assigned telescope, from reservation to its end state.
/// </summary>
public class ProjectExecution
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid TargetId { get; set; }
    public Guid AssignmentId { get; set; }
    public Guid? MosaicPanelId { get; set; }

    public ProjectExecutionStatus Status { get; set; } = ProjectExecutionStatus.Reserved;
    /// <summary>
    /// The request the scheduler planned, as JSON.
    /// </summary>
    public string PlannedRequestJson { get; set; } = "{}";

    public DateTimeOffset? StopRequestedAt { get; set; }
    public string? StopReason { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public ImagingProject Project { get; set; } = null!;
    public ProjectTarget Target { get; set; } = null!;
    public ProjectTelescopeAssignment Assignment { get; set; } = null!;
    public ProjectMosaicPanel? MosaicPanel { get; set; }
    /// <summary>
    /// The sequence run that carries out this execution, once launched.
    /// </summary>
    public SequenceInstance? SequenceInstance { get; set; }

    public ICollection<ProjectExecutionGoal> Goals { get; set; } = new List<ProjectExecutionGoal>();
    public ICollection<ProjectCaptureIntent> CaptureIntents { get; set; } = new List<ProjectCaptureIntent>();
    public ICollection<ProjectFrameAssessment> FrameAssessments { get; set; } = new List<ProjectFrameAssessment>();
}
