namespace IxvoRia.Api.Controllers;

/// Request to initialize an upload batch before tus transfers start.
public sealed record InitUploadRequest(
    Guid TelescopeId,
    Guid? SpaceObjectId,
    string? SpaceObjectName,
    List<InitUploadFileRequest> Files);

/// One file that the client intends to upload over tus.
public sealed record InitUploadFileRequest(string Name, long Size);

/// Response with the created upload batch and per-file transfer records.
public sealed record InitUploadResponse(Guid BatchId, string TusEndpoint, List<InitUploadFileResponse> Files);

/// Per-file upload record returned to the client.
public sealed record InitUploadFileResponse(Guid UploadFileId, string FileName, long Size);

/// Aggregate status for an upload batch.
public sealed record UploadStatusResponse(Guid BatchId, string Status, int TotalFiles, long TotalBytes, List<UploadFileStatusResponse> Files);

/// Status for one transferred file.
public sealed record UploadFileStatusResponse(Guid UploadFileId, string FileName, long Size, string Status);
