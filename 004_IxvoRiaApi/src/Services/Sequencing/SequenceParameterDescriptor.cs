namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// A configuration parameter an item declares, with the type its value must have.
/// </summary>
/// <param name="Name">The parameter's name within the item's Parameters list.</param>
/// <param name="Direction">Whether the value is supplied at authoring time or produced by the item when it runs.</param>
/// <param name="Type">The value type, as a type name (<c>Double</c>, <c>RA</c>, …).</param>
/// <param name="Required">Whether a value must be present; false leaves the parameter optional.</param>
/// <param name="DefaultValueJson">The optional default value as JSON, typed by <paramref name="Type"/>; <see langword="null"/> when the item has none.</param>
/// <param name="Description">The optional human-readable description; <see langword="null"/> when the item has none.</param>
public sealed record SequenceParameterDescriptor(
    string Name,
    ParameterDirection Direction,
    string Type,
    bool Required = false,
    string? DefaultValueJson = null,
    string? Description = null);
