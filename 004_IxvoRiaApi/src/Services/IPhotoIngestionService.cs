using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Files a discovered photo into its session and bucket and queues its download.
/// </summary>
public interface IPhotoIngestionService
{
    /// <summary>Creates the Photo row for a discovered file; null when it is a duplicate.</summary>
    Task<Photo?> IngestPhotoAsync(
        string sourcePath, string fileName, long fileSize,
        Guid? telescopeControllerId, string? objectName, PhotoType photoType,
        DateTime recordedAt, Session? providedSession = null, DownloadStatus status = DownloadStatus.Pending,
        Guid? telescopeId = null, Guid? photoBucketId = null, string? fingerprint = null,
        KnownCaptureMetadata? knownMetadata = null, CancellationToken ct = default);

    /// <summary>The controller's newest telescope, or a placeholder created for it.</summary>
    Task<Guid> EnsurePlaceholderTelescopeAsync(Guid controllerId, CancellationToken ct = default);
}
