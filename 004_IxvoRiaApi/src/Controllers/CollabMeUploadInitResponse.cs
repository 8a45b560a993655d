/*
 * Groups a batch identifier, an endpoint string and per-file upload responses.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;

namespace IxvoRia.Api.Controllers;

public sealed record CollabMeUploadInitResponse(
    Guid BatchId,
    string TusEndpoint,
    List<InitUploadFileResponse> Files);
