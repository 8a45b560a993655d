namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// Quality verdict on one photo matched to a capture intent; the effective decision combines the
/// automatic one with any manual override.
/// </summary>
public class ProjectFrameAssessment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid TargetId { get; set; }
    public Guid ExecutionId { get; set; }
    public Guid GoalId { get; set; }
    public Guid? MosaicPanelId { get; set; }
    public Guid CaptureIntentId { get; set; }
    public Guid PhotoId { get; set; }

    public ProjectAutomaticDecision AutomaticDecision { get; set; } = ProjectAutomaticDecision.Pending;
    public ProjectManualOverride ManualOverride { get; set; } = ProjectManualOverride.None;
    public ProjectEffectiveDecision EffectiveDecision { get; set; } = ProjectEffectiveDecision.Pending;
    /// <summary>
    /// JSON array of reason codes; empty array when there are none.
    /// </summary>
    public string ReasonCodesJson { get; set; } = "[]";

    public int? StarCount { get; set; }
    public double? FwhmPixels { get; set; }
    public double? FwhmArcseconds { get; set; }
    public double? Eccentricity { get; set; }

    public DateTimeOffset? EvaluatedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public ImagingProject Project { get; set; } = null!;
    public ProjectTarget Target { get; set; } = null!;
    public ProjectExecution Execution { get; set; } = null!;
    public ProjectChannelGoal Goal { get; set; } = null!;
    public ProjectMosaicPanel? MosaicPanel { get; set; }
    public ProjectCaptureIntent CaptureIntent { get; set; } = null!;
}
