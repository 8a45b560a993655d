using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.DTOs.Procedures;

/// <summary>
/// The whole shape of one telescope procedure as a client saves it. A null FailurePolicy,
/// GraceMinutes or PolarAlignment keeps the stored value.
/// </summary>
public sealed record SaveTelescopeProcedureRequest(
    TelescopeProcedureMode Mode,
    IReadOnlyList<string>? Steps,
    Guid? SequenceId = null,
    TelescopeProcedureFailurePolicy? FailurePolicy = null,
    int? GraceMinutes = null,
    SaveTelescopePolarAlignmentRequest? PolarAlignment = null);
