/*
 * Immutable records describing a sequence graph: action items positioned on a canvas, links
 * joining item ports, variables, and parameter bindings. Links and bindings refer to items and
 * variables by Guid rather than by object reference.
 */
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.DTOs;

public record SequenceItemDto(
    Guid Id,
    string ActionTypeId,
    string DisplayName,
    double CanvasX,
    double CanvasY,
    string ConfigJson,
    SequenceItemErrorPolicy OnError,
    int RetryCount,
    int RetryDelaySeconds,
    bool IsBreakpoint = false);

public record SequenceLinkDto(
    Guid Id,
    Guid FromItemId,
    string FromPort,
    Guid ToItemId,
    string ToPort);

public record SequenceVariableDto(
    Guid Id,
    string Name,
    SequenceVariableScope Scope,
    string Type,
    string? DefaultValueJson,
    string? Description,
    string? DisplayName = null);

/// <summary>
/// The variable reference and the literal value are both nullable.
/// </summary>
public record SequenceItemBindingDto(
    Guid Id,
    Guid SequenceItemId,
    SequenceBindingDirection Direction,
    string ParameterName,
    Guid? VariableId,
    string? LiteralJson);
