namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// Frames of one goal planned for an execution; captured plus released never exceed planned.
/// </summary>
public class ProjectExecutionGoal
{
    public Guid ExecutionId { get; set; }
    public Guid GoalId { get; set; }
    public int PlannedFrames { get; set; }
    public int CapturedFrames { get; set; }
    /// <summary>
    /// Planned frames given back unused, e.g. when the execution stopped early.
    /// </summary>
    public int ReleasedFrames { get; set; }

    public ProjectExecution Execution { get; set; } = null!;
    public ProjectChannelGoal Goal { get; set; } = null!;
}
