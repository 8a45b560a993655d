namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// One problem found while checking a sequence for saving: the part it belongs
/// to, so the frontend can point at it on the canvas rather than only
/// announcing a count (spec/sequencing-engine-spec.md §manual verification 18).
/// </summary>
public sealed record SequenceValidationIssue(
    string Code,
    string Message,
    Guid? ItemId = null,
    Guid? LinkId = null,
    Guid? BindingId = null,
    Guid? VariableId = null,
    string ParameterName = null,
    string OperationId = null);
