/*
 * Turns sequencing server models into wire DTOs through extension methods, and declares the
 * request and response records for creating, saving and validating sequences. ToDefinitionDto
 * builds a full sequence snapshot by calling the per-model ToDto mappers for items, links,
 * variables and bindings. ToSummaryDto gives a lighter listing entry that uses an item count
 * supplied by the caller.
 */
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.DTOs;

public record SaveSequenceDefinitionResponse(
    SequenceDefinitionDto Sequence,
    IReadOnlyList<SequenceValidationIssueDto> Errors,
    IReadOnlyList<SequenceValidationIssueDto> Warnings);

public record SequenceValidationResponse(
    IReadOnlyList<SequenceValidationIssueDto> Errors,
    IReadOnlyList<SequenceValidationIssueDto> Warnings);

public record CreateSequenceRequest(string Name, string Description);

/// <summary>
/// Mappings from server models to wire DTOs.
/// </summary>
public static class SequenceDtoMapper
{
    public static SequenceItemDto ToDto(this SequenceItem x) =>
        new(x.Id, x.ActionTypeId, x.DisplayName, x.CanvasX, x.CanvasY, x.ConfigJson,
            x.OnError, x.RetryCount, x.RetryDelaySeconds, x.IsBreakpoint);

    public static SequenceLinkDto ToDto(this SequenceLink x) =>
        new(x.Id, x.FromItemId, x.FromPort, x.ToItemId, x.ToPort);

    public static SequenceVariableDto ToDto(this SequenceVariable x) =>
        new(x.Id, x.Name, x.Scope, x.Type, x.DefaultValueJson, x.Description, x.DisplayName);

    public static SequenceItemBindingDto ToDto(this SequenceItemBinding x) =>
        new(x.Id, x.SequenceItemId, x.Direction, x.ParameterName, x.VariableId, x.LiteralJson);

    public static SequenceValidationIssueDto ToDto(this SequenceValidationIssue x) =>
        new(x.Code, x.Message, x.ItemId, x.LinkId, x.BindingId, x.VariableId, x.ParameterName, x.OperationId);

    public static IReadOnlyList<SequenceValidationIssueDto> ToDtos(
        this IReadOnlyList<SequenceValidationIssue> issues)
    {
        // The issues are copied into a new list and only a read-only wrapper is returned, so
        // callers cannot change the result. An empty input gives an empty list.
        var list = new List<SequenceValidationIssueDto>();
        list.AddRange(issues.Select(ToDto));
        return list.AsReadOnly();
    }

    /// <summary>
    /// The item count comes from the caller rather than from s.Items. The remaining trailing fields
    /// are always left null or zero by this mapper.
    /// </summary>
    public static SequenceSummaryDto ToSummaryDto(this Sequence s, int itemCount) =>
        new(s.Id, s.Name, s.Description, s.SchemaVersion, itemCount, s.CreatedAt, s.UpdatedAt,
            null, null, null, 0, null);

    /// <summary>
    /// Each collection is sorted by Id before mapping, so the output order stays the same whatever
    /// order the model holds. Bindings come from a separate argument rather than from the sequence
    /// itself.
    /// </summary>
    public static SequenceDefinitionDto ToDefinitionDto(
        this Sequence s, IEnumerable<SequenceItemBinding> bindings) =>
        new(
            s.Id,
            s.Name,
            s.Description,
            s.SchemaVersion,
            s.CanvasJson,
            s.CreatedAt,
            s.UpdatedAt,
            s.Items.OrderBy(i => i.Id).Select(i => i.ToDto()).ToList(),
            s.Links.OrderBy(l => l.Id).Select(l => l.ToDto()).ToList(),
            s.Variables.OrderBy(v => v.Id).Select(v => v.ToDto()).ToList(),
            bindings.OrderBy(b => b.Id).Select(b => b.ToDto()).ToList());
}
