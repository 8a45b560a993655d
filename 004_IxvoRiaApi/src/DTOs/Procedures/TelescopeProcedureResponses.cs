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

/// <summary>Why a procedure save was refused: a stable code, a sentence and every cause found.</summary>
public sealed record TelescopeProcedureRefusalDto(string Code, string Message, IReadOnlyList<string> Problems);

/// <summary>Hub event: a telescope's procedures changed, so clients reload them.</summary>
public sealed record TelescopeProceduresChangedEvent(Guid TelescopeId);
