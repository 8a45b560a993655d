namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// Links a capture session to a project target; a session links to a target once.
/// </summary>
public class ProjectSession
{
    public Guid TargetId { get; set; }
    public Guid SessionId { get; set; }
    public Guid ProjectId { get; set; }
    /// <summary>
    /// The execution that first wrote into the session, if known.
    /// </summary>
    public Guid? FirstExecutionId { get; set; }
    public DateTimeOffset LinkedAt { get; set; } = DateTimeOffset.UtcNow;

    public ImagingProject Project { get; set; } = null!;
    public ProjectTarget Target { get; set; } = null!;
    public Session Session { get; set; } = null!;
}
