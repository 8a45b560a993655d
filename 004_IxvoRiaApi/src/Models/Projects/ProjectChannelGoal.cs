namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// Goal of TargetFrames frames at ExposureSeconds each for one channel of a target, e.g. 60 × 300 s
/// is 5 hours.
/// </summary>
public class ProjectChannelGoal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TargetId { get; set; }
    public Guid ChannelId { get; set; }

    public int TargetFrames { get; set; }
    public double ExposureSeconds { get; set; }
    // Optional explicit camera gain. Null = inherit the device's current gain.
    public int? Gain { get; set; }
    /// <summary>
    /// Order in which the target's goals are taken.
    /// </summary>
    public int SortOrder { get; set; }
    /// <summary>
    /// Disabled goals are skipped at dispatch but keep their data.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    // How the filter for this goal is resolved at dispatch time.
    public ProjectChannelSelectionMode SelectionMode { get; set; }

    // Explicit device filter name for this goal, if any.
    public string? DeviceFilterName { get; set; }

    public ProjectTarget Target { get; set; } = null!;
    public Channel Channel { get; set; } = null!;

    public ICollection<ProjectExecutionGoal> ExecutionGoals { get; set; } = new List<ProjectExecutionGoal>();

    public ICollection<ProjectCaptureIntent> CaptureIntents { get; set; } = new List<ProjectCaptureIntent>();

    /// <summary>Frame assessments for this goal.</summary>
    public ICollection<ProjectFrameAssessment> FrameAssessments { get; set; } = new List<ProjectFrameAssessment>();
}
