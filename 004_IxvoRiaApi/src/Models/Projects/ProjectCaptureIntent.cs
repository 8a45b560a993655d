namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// One capture issued for a project execution, with the metadata needed to match an
/// incoming photo back to its project and channel goal, plus its current state.
/// </summary>
public class ProjectCaptureIntent
{
    /// <summary>
    /// Belongs to one execution and points at its target, goal and channel.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The execution this intent belongs to.
    /// </summary>
    public Guid ExecutionId { get; set; }

    /// <summary>
    /// The target/goal pair for this frame.
    /// </summary>
    public Guid TargetId { get; set; }
    public Guid GoalId { get; set; }

    /// <summary>
    /// The mosaic panel this frame is for. Null for single-frame goals.
    /// </summary>
    public Guid? MosaicPanelId { get; set; }

    /// <summary>
    /// The telescope that was (or is being) imaged.
    /// </summary>
    public Guid? TelescopeId { get; set; }

    /// <summary>
    /// Telescope controller that owns this intent.
    /// </summary>
    public Guid? ControllerId { get; set; }

    /// <summary>
    /// Sequence instance that owns this intent.
    /// </summary>
    public Guid? SequenceInstanceId { get; set; }

    /// <summary>
    /// The step that authorised this capture.
    /// </summary>
    public Guid? SequenceStepRunId { get; set; }

    /// <summary>
    /// Channel this frame belongs to.
    /// </summary>
    public Guid ChannelId { get; set; }

    /// <summary>
    /// Device filter name resolved at dispatch time. Stored denormalised because the goal
    /// can be edited mid-run.
    /// </summary>
    public string? DeviceFilterName { get; set; }

    /// <summary>
    /// Exposure time at dispatch (seconds).
    /// </summary>
    public double ExposureSeconds { get; set; }

    /// <summary>
    /// Gain at dispatch. Null when none was set.
    /// </summary>
    public int? Gain { get; set; }

    /// <summary>
    /// Target name at intent creation.
    /// </summary>
    public string TargetName { get; set; } = string.Empty;

    /// <summary>
    /// Moves from pending to armed, issued, and matched; the timestamps below fill in as it goes.
    /// </summary>
    public ProjectCaptureIntentState State { get; set; }

    /// <summary>
    /// When the intent was armed. Null while still pending.
    /// </summary>
    public DateTimeOffset? ArmedAt { get; set; }

    /// <summary>
    /// End of the shutter window after a successful issue. Null until the capture is issued.
    /// </summary>
    public DateTimeOffset? ExposureCompletedAt { get; set; }

    /// <summary>
    /// End of the window in which an uploaded photo may still be matched to this intent.
    /// Null until the capture is issued.
    /// </summary>
    public DateTimeOffset? MatchUntil { get; set; }

    /// <summary>
    /// Set when a photo was matched to this intent.
    /// </summary>
    public DateTimeOffset? MatchedAt { get; set; }
    /// <summary>
    /// Set together with MatchedAt; both null while unmatched.
    /// </summary>
    public Guid? MatchedPhotoId { get; set; }

    /// <summary>
    /// Required navigations, null-forgiving only for EF loading.
    /// </summary>
    public ProjectExecution Execution { get; set; } = null!;
    public ProjectChannelGoal Goal { get; set; } = null!;
    public ProjectMosaicPanel? MosaicPanel { get; set; }

    /// <summary>Frame assessments that name this intent as their parent.</summary>
    public ICollection<ProjectFrameAssessment> FrameAssessments { get; set; } = new List<ProjectFrameAssessment>();
}
