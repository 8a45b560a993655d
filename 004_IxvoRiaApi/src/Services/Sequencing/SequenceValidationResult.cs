namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The structured outcome of checking a sequence: errors that must stop a save
/// and warnings that only advise. Validation never silently repairs the graph –
/// it reports (variable-architecture-migration.md: "validation must stop or warn
/// rather than silently repair the imported graph").
/// </summary>
public sealed record SequenceValidationResult(
    IReadOnlyList<SequenceValidationIssue> Errors,
    IReadOnlyList<SequenceValidationIssue> Warnings)
{
    /// <summary>
    /// Warnings never block a save; only errors count here.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// A single shared instance; both lists are empty arrays, never null, so callers can read Count
    /// directly.
    /// </summary>
    public static SequenceValidationResult Empty { get; } = new(Array.Empty<SequenceValidationIssue>(), Array.Empty<SequenceValidationIssue>());
}
