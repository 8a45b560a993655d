using IxvoRia.Api.Services.Sequencing;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// The pipeline role view used by the frontend Sequences screen: slot shape,
/// current binding, and candidate sequences with compatibility problems.
/// </summary>
public record SequenceRoleResponse(
    string RoleKey,
    string Title,
    string? Summary,
    Guid? DefaultSequenceId,
    Guid? ResolvedSequenceId,
    string? BoundSequenceName,
    IReadOnlyList<SequenceContractSlot> Inputs,
    IReadOnlyList<SequenceContractSlot> Outputs,
    IReadOnlyList<SequenceRoleCandidate> Candidates);

/// <summary>
/// One candidate for binding a role.
/// </summary>
public record SequenceRoleCandidate(Guid Id, string Name, bool Compatible, IReadOnlyList<string> Problems);

/// <summary>
/// Explicit role assignment: bind a sequence to a role, or send null to reset to default.
/// </summary>
public record BindSequenceRoleRequest(Guid? SequenceId);
