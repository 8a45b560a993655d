/*
 * Immutable records that carry a sequence definition through the API: a full read shape, a save
 * shape for client input, and a validation issue that can point at parts of a definition.
 */
namespace IxvoRia.Api.DTOs;

public record SequenceDefinitionDto(
    Guid Id,
    string Name,
    string Description,
    int SchemaVersion,
    string CanvasJson,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<SequenceItemDto> Items,
    IReadOnlyList<SequenceLinkDto> Links,
    IReadOnlyList<SequenceVariableDto> Variables,
    IReadOnlyList<SequenceItemBindingDto> Bindings);

/// <summary>
/// Holds the same content as the read shape but lacks its Id, SchemaVersion and timestamps.
/// </summary>
public record SaveSequenceDefinitionRequest(
    string Name,
    string Description,
    string CanvasJson,
    IReadOnlyList<SequenceItemDto> Items,
    IReadOnlyList<SequenceLinkDto> Links,
    IReadOnlyList<SequenceVariableDto> Variables,
    IReadOnlyList<SequenceItemBindingDto> Bindings);

/// <summary>
/// Every target field is nullable, so an issue may name several parts, one part or none.
/// </summary>
public record SequenceValidationIssueDto(
    string Code,
    string Message,
    Guid? ItemId,
    Guid? LinkId,
    Guid? BindingId,
    Guid? VariableId,
    string? ParameterName,
    string? OperationId);
