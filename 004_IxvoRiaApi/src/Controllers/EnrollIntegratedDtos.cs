/*
 * Request and reply records for integrated enrollment.
 */
namespace IxvoRia.Api.Controllers;

public sealed record EnrollIntegratedRequest(
    string? Name,
    string? TelescopeName,
    string? RemoteInstallationId);

/// <summary>
/// Same fields as the collaborator register reply.
/// </summary>
public sealed record EnrollIntegratedResponse(string ReturnToken, string ReturnUrl);
