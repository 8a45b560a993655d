/*
 * Carries one sequence instance's state as a single positional record: its sequence, project,
 * controller and telescope links, status and desired state, JSON text for inputs, variables and
 * outputs, next item, error, timestamps and optional debug state.
 */
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Debugging;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Only Debug has a default (null), so a constructor call may leave it out; the three JSON members
/// are non-nullable strings, while the other text members may be null.
/// </summary>
public record SequenceInstanceDto(
    Guid Id,
    Guid? SequenceId,
    string? SequenceName,
    SequenceInstanceOrigin Origin,
    Guid? ProjectId,
    Guid? ProjectExecutionId,
    SequenceInstanceStatus Status,
    SequenceDesiredState DesiredState,
    Guid? ControllerId,
    Guid? TelescopeId,
    string? TelescopeName,
    TelescopeType? TelescopeType,
    string InputValuesJson,
    string VariablesJson,
    string OutputValuesJson,
    Guid? NextItemId,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    SequenceDebugState? Debug = null);
