/*
 * Immutable API data shapes for telescope procedures: polar-alignment settings with their
 * readings, a save request holding only tolerance and interval, a procedure description, and its
 * latest run.
 */
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Procedures;

namespace IxvoRia.Api.DTOs.Procedures;

/// <summary>
/// Nullable timestamps and error allow a shape with no recorded check, measurement or due time.
/// </summary>
public sealed record TelescopePolarAlignmentDto(
    double ToleranceArcminutes,
    int IntervalHours,
    DateTimeOffset? CheckedAt,
    DateTimeOffset? MeasuredAt,
    double? ErrorArcminutes,
    DateTimeOffset? DueAt);

public sealed record SaveTelescopePolarAlignmentRequest(
    double ToleranceArcminutes,
    int IntervalHours);

/// <summary>
/// LastRun may be null, and every list is read-only.
/// </summary>
public sealed record TelescopeProcedureDto(
    TelescopeProcedureEvent Event,
    TelescopeProcedureMode Mode,
    IReadOnlyList<string> Steps,
    Guid? SequenceId,
    string? SequenceName,
    IReadOnlyList<string> SequenceProblems,
    TelescopeProcedureFailurePolicy FailurePolicy,
    string Summary,
    IReadOnlyList<string> FixedBefore,
    IReadOnlyList<string> FixedAfter,
    IReadOnlyList<TelescopeProcedureOptionDto> Options,
    TelescopeProcedureRunDto? LastRun);

/// <summary>
/// Status is a plain string, and the nullable CompletedAt and ErrorMessage let a run lack both.
/// </summary>
public sealed record TelescopeProcedureRunDto(
    Guid SequenceInstanceId,
    Guid? SequenceId,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string? ErrorMessage);
