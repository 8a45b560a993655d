/*
 * Holds one telescope's procedure view: its identity, controller and online state, end-of-night
 * extension details, its procedure events and optional polar-alignment data.
 */
using System;
using System.Collections.Generic;

namespace IxvoRia.Api.DTOs.Procedures;

public sealed record TelescopeProceduresDto(
    Guid TelescopeId,
    string TelescopeName,
    string? ControllerType,
    bool IsOnline,
    bool Extended,
    string? ExtendedReason,
    int EndOfNightGraceMinutes,
    IReadOnlyList<TelescopeProcedureDto> Events,
    TelescopePolarAlignmentDto? PolarAlignment);
