/*
 * Defines sequence value schemas: field shapes with optional numeric bounds and allowed values,
 * complex types that group fields with an authoring mode, and a fixed set of mode strings.
 */
namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Runtime schema contract for sequence values.
/// These types describe value shapes only.
/// </summary>
public sealed record SequenceFieldSchema(
    string Name,
    string Type,
    bool Required = false,
    double? Min = null,
    double? Max = null,
    IReadOnlyList<string>? AllowedValues = null,
    string? Description = null);

public static class SequenceValueAuthoringModes
{
    public const string FieldEditor = "FieldEditor";
    public const string CollectionEditor = "CollectionEditor";
    public const string ApiGenerated = "ApiGenerated";
    public const string RuntimeGenerated = "RuntimeGenerated";
    /// <summary>
    /// Matching uses exact, case-sensitive string constants, so null, "fieldeditor" or any other
    /// spelling returns false.
    /// </summary>
    public static bool IsKnown(string? value) => value is FieldEditor or CollectionEditor or ApiGenerated or RuntimeGenerated;
}

public sealed record SequenceComplexTypeSchema(
    string Name,
    IReadOnlyList<SequenceFieldSchema> Fields,
    string AuthoringMode = SequenceValueAuthoringModes.FieldEditor,
    IReadOnlyList<SequenceFieldSchema>? ItemFields = null);
