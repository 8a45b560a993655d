/*
 * Request body for starting a collaborator application, carrying names, one upload slot per
 * requirement, and an optional installation ID.
 */
namespace IxvoRia.Api.Controllers;

public sealed record CollabApplyInitRequest(
    string? CollaboratorName,
    string? TelescopeName,
    List<CollabApplySlotRequest> Slots,
    string? RemoteInstallationId = null);

public sealed record CollabApplySlotRequest(Guid RequirementId, string? FileName, long Size);
