namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// Capture plan only, targets, goals, constraints, assignments. Progress is derived
/// from project executions, not double-counted onto this aggregate.
/// </summary>
public class ImagingProject
{
    /// <summary>
    /// Progress is never stored on the project; it is added up from executions.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;
    public int Priority { get; set; }
    public ImagingProjectStatus Status { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Moves only on plan edits, while UpdatedAt moves on any change such as status.
    /// </summary>
    public DateTimeOffset DefinitionUpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? ActivatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    // Soft-delete flag; executions remain queryable through ProjectExecutions.
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    public ICollection<ProjectTarget> Targets { get; set; } = new List<ProjectTarget>();
    public ICollection<ProjectTelescopeAssignment> Assignments { get; set; } = new List<ProjectTelescopeAssignment>();
    public ICollection<ProjectExecution> Executions { get; set; } = new List<ProjectExecution>();
    public ICollection<ProjectFrameAssessment> FrameAssessments { get; set; } = new List<ProjectFrameAssessment>();
    public ICollection<ProjectSession> Sessions { get; set; } = new List<ProjectSession>();
}
