/*
 * Request payload holding one flag that sets a stack photo's approval.
 */
namespace IxvoRia.Api.DTOs;

public record SetStackPhotoApprovalRequest(bool IsApproved);
