namespace IxvoRia.Api.Models;

/// <summary>
/// One file inside a batch, tracked before and during its tus transfer.
/// </summary>
public class UploadFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UploadBatchId { get; set; }

    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Size the client announced; it is stored separately from what the transfer actually delivers.
    /// </summary>
    public long DeclaredSizeBytes { get; set; }

    /// <summary>
    /// The tusdotnet file id (the unique part of the upload URL). Null until the tus
    /// upload for this record has been started.
    /// </summary>
    public string? TusFileId { get; set; }

    public UploadFileStatus Status { get; set; }

    /// <summary>
    /// Required navigation; null-forgiving only so EF can fill it when loading.
    /// </summary>
    public UploadBatch UploadBatch { get; set; } = null!;
}
