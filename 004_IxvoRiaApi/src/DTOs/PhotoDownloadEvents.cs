namespace IxvoRia.Api.DTOs;

/// <summary>
/// Event broadcast when a photo download completes successfully.
/// </summary>
public record PhotoDownloadedEvent(
    Guid PhotoId,
    Guid SessionId,
    Guid PhotoBucketId,
    string FileName,
    string LocalPath,
    long FileSizeBytes);

/// <summary>
/// Event broadcast when a photo download fails.
/// </summary>
public record PhotoDownloadFailedEvent(
    Guid PhotoId,
    Guid SessionId,
    Guid PhotoBucketId,
    string FileName,
    string Error);

/// <summary>
/// Event broadcast with download progress updates.
/// </summary>
public record DownloadProgressEvent(
    Guid PhotoId,
    string FileName,
    int ProgressPercent);
