namespace IxvoRia.Api.DTOs;

using IxvoRia.Api.Models;

/// <summary>
/// Light stack detail for the session detail page: its light, flat and dark buckets,
/// the auto-accept setting and the approved and rejected photo counts.
/// </summary>
public record StackLightEntryDetail(
    Guid Id,
    BucketRef? LightBucket,
    BucketRef? FlatBucket,
    BucketRef? DarkBucket,
    bool AutoAcceptNewPhotos,
    int ApprovedPhotoCount,
    int RejectedPhotoCount,
    bool IsIncluded = true);

/// <summary>Roster row for a light stack.</summary>
public record StackContributorDto(Guid CollaboratorId, string DisplayName, Guid TelescopeId, bool IsHost);

/// <summary>Payload for a light-stack photo, with the stored metrics.</summary>
public record StackEntryPhotoResponse(
    Guid Id,
    Guid PhotoBucketId,
    string FileName,
    string LocalPath,
    long FileSizeBytes,
    DownloadStatus DownloadStatus,
    DateTimeOffset? CapturedAt,
    ThumbnailStatus ThumbnailStatus,
    bool IsApproved,
    bool SessionIsApproved,
    int? StarCount = null,
    double? Fwhm = null,
    double? Eccentricity = null);
