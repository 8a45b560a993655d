using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// DTO de catálogo de acciones + catálogo de tipos complejos.
/// </summary>
public record SequenceActionCatalogDto(
    IReadOnlyList<SequenceActionDescriptor> Actions,
    IReadOnlyList<SequenceComplexTypeSchema> Types,
    SequenceScriptingSupportDto Python);

/// <summary>
/// Version defaults to null, so an unavailable scripting runtime reports only Available false; a
/// version string is expected only when scripting is available.
/// </summary>
public record SequenceScriptingSupportDto(bool Available, string? Version = null);
