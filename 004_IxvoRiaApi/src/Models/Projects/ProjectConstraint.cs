namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// One scheduling rule on a target, interpreted by the handler named in TypeId.
/// </summary>
public class ProjectConstraint
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TargetId { get; set; }

    /// <summary>
    /// String-keyed handler identity instead of an enum so adding a constraint type
    /// later doesn't require a schema-altering migration.
    /// </summary>
    public string TypeId { get; set; } = string.Empty;

    /// <summary>
    /// Handler-specific parameters as JSON, carrying a version field.
    /// </summary>
    public string ConfigJson { get; set; } = "{\"version\":1}";

    /// <summary>
    /// Disabled constraints stay stored but are not applied.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public int SortOrder { get; set; }

    public ProjectTarget Target { get; set; } = null!;
}
