/*
 * Immutable record shapes that report a telescope's readiness and project authorization, and the
 * outcome of a stand-down request; run records nest inside the authorization record, which nests
 * inside the stand-down result.
 */
using IxvoRia.Api.DTOs.Procedures;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectTelescopeRunDto(
    Guid SequenceInstanceId,
    Guid? SequenceId,
    DateTimeOffset StartedAt);

/// <summary>
/// PolarAlignment defaults to null, so constructor calls may omit it; every other positional
/// parameter must be supplied.
/// </summary>
public sealed record ProjectTelescopeAuthorizationDto(
    Guid TelescopeId,
    string TelescopeName,
    Guid? ControllerId,
    string? ControllerName,
    bool IsOnline,
    bool IsReady,
    DateTimeOffset? OnlineSince,
    DateTimeOffset? ReadyAt,
    int ProjectCount,
    int ActiveProjectCount,
    int EndOfNightGraceMinutes,
    string? StandDownSummary,
    string? GetReadySummary,
    ProjectTelescopeRunDto? GettingReady,
    ProjectTelescopeRunDto? StandingDown,
    string? GetReadyError,
    TelescopePolarAlignmentDto? PolarAlignment = null)
{
}

public sealed record ProjectStandDownResultDto(
    ProjectTelescopeAuthorizationDto Authorization,
    bool SafeIdleStarted,
    Guid? SequenceInstanceId,
    string Message);
