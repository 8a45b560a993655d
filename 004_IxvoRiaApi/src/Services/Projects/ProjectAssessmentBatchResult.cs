/*
 * Bundles three read-only lists: the changed project ids, the changed photo ids and the photo
 * approval-changed events.
 */
using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectAssessmentBatchResult(
    IReadOnlyList<Guid> ChangedProjectIds,
    IReadOnlyList<Guid> ChangedPhotoIds,
    IReadOnlyList<PhotoApprovalChangedEvent> ApprovalEvents);
