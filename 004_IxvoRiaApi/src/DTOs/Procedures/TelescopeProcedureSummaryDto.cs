namespace IxvoRia.Api.DTOs.Procedures;

/// <summary>
/// One telescope's line in the procedure overview: what it does at stand-down and at get-ready
/// (null when get-ready does nothing).
/// </summary>
public sealed record TelescopeProcedureSummaryDto(
    Guid TelescopeId,
    string StandDownSummary,
    string? GetReadySummary,
    int EndOfNightGraceMinutes);
