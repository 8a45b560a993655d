using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Petición para resolver los parámetros de una acción a partir de su configuración.
/// </summary>
public record ResolveActionParametersRequest(string ConfigJson);

/// <summary>
/// Parámetros resueltos + política efectiva.
/// </summary>
public record ResolvedActionParametersDto(
    string ActionTypeId,
    IReadOnlyList<SequenceParameterDescriptor> Parameters,
    RestartPolicy EffectiveRestartPolicy);
