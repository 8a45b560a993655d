namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// One panel of a mosaic target; Row and Column are set together or not at all.
/// </summary>
public class ProjectMosaicPanel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TargetId { get; set; }
    public string Label { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public int? Row { get; set; }
    public int? Column { get; set; }
    public double RaHours { get; set; }
    public double DecDegrees { get; set; }
    public string Epoch { get; set; } = "J2000";

    public ProjectTarget Target { get; set; } = null!;
}
