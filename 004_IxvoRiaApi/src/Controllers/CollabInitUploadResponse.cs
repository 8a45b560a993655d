using System;
using System.Collections.Generic;

namespace IxvoRia.Api.Controllers;

/// <summary>Response shape for initialising a collaborative upload.</summary>
/// <param name="BatchId">Id of the upload batch.</param>
/// <param name="TusEndpoint">TUS upload endpoint URL.</param>
/// <param name="Files">Per‑file routing decision.</param>
/// <param name="ReturnToken">Return token carried by the client.</param>
/// <param name="ReturnUrl">Return URL.</param>
public sealed record CollabInitUploadResponse(
    Guid BatchId,
    string TusEndpoint,
    List<InitUploadFileResponse> Files,
    string ReturnToken,
    string ReturnUrl);
