/*
 * Upload start request listing files, with a return token that defaults to null.
 */
namespace IxvoRia.Api.Controllers;
public sealed record CollabUploadInitRequest(string? CollaboratorName, string? TelescopeName, List<InitUploadFileRequest> Files, string? ReturnToken = null);
