/*
 * Carries one photo's identity, optional bucket and stack links, file paths and size, download and
 * thumbnail states, capture settings, approval, filter, metadata and optional star measurements as
 * an immutable positional record.
 */
namespace IxvoRia.Api.DTOs;

using IxvoRia.Api.Models;

/// <summary>
/// StarCount, Fwhm and Eccentricity default to null, so callers may omit them.
/// </summary>
public record PhotoResponse(
    Guid Id,
    Guid? PhotoBucketId,
    Guid? StackId,
    string FileName,
    string SourcePath,
    string LocalPath,
    long FileSizeBytes,
    DownloadStatus DownloadStatus,
    DateTimeOffset? CapturedAt,
    DateTimeOffset? DownloadedAt,
    DateTimeOffset DiscoveredAt,
    string ErrorMessage,
    int? Temperature,
    bool IsTemperatureManual,
    int? Gain,
    bool IsGainManual,
    ThumbnailStatus ThumbnailStatus,
    bool IsApproved,
    string Filter,
    PhotoMetadataResponse Metadata,
    int? StarCount = null,
    double? Fwhm = null,
    double? Eccentricity = null);
