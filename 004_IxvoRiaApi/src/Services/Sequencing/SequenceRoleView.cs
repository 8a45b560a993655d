namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// One agent-callable role: its shipped summary, the sequence it resolves to and that sequence's
/// declared inputs and outputs.
/// </summary>
public sealed record SequenceRoleView(
    string RoleKey,
    string Title,
    string Summary,
    Guid? DefaultSequenceId,
    Guid? ResolvedSequenceId,
    string? BoundSequenceName,
    IReadOnlyList<SequenceContractSlot> Inputs,
    IReadOnlyList<SequenceContractSlot> Outputs);
