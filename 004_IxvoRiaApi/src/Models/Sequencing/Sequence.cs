/*
 * Describes a sequence definition: a named graph of items joined by links, with its variables and
 * optional canvas JSON. A row with a SystemKey counts as a system sequence, and each new row
 * starts at the current schema version.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace IxvoRia.Api.Models.Sequencing;

public class Sequence
{
    public const int CurrentSchemaVersion = 1;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CanvasJson { get; set; }
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public string? SystemKey { get; set; }
    public int SystemVersion { get; set; }
    /// <summary>
    /// Computed from SystemKey and not stored as a column, so database queries must filter on
    /// SystemKey itself.
    /// </summary>
    [NotMapped]
    public bool IsSystem => SystemKey != null;
    public string? OriginSystemKey { get; set; }

    public ICollection<SequenceItem> Items { get; set; } = new List<SequenceItem>();
    public ICollection<SequenceLink> Links { get; set; } = new List<SequenceLink>();
    public ICollection<SequenceVariable> Variables { get; set; } = new List<SequenceVariable>();
}
