namespace IxvoRia.Api.DTOs;

/// <summary>Request body for toggling photo approval.</summary>
/// <param name="IsApproved">The new approval state for the photo.</param>
public record SetPhotoApprovalRequest(bool IsApproved);
