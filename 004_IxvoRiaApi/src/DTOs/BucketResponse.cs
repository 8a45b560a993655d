namespace IxvoRia.Api.DTOs;

/// <summary>
/// Response DTO for photo bucket information.
/// </summary>
public record PhotoBucketResponse(
    Guid Id,
    Guid SessionId,
    string PhotoType,
    string Filter,
    double ExposureSeconds,
    int? Temperature,
    bool IsTemperatureLocked,
    int? Gain,
    bool IsGainLocked,
    int? TargetPhotos,
    int TotalPhotos,
    int DownloadedPhotos,
    int ApprovedPhotos,
    int PendingPhotos,
    int FailedPhotos,
    List<PhotoResponse> Photos,
    CalibrationBookmark DefaultDarkBucket,
    CalibrationBookmark DefaultFlatBucket,
    DateTimeOffset? FirstCapturedAt,
    DateTimeOffset? LastCapturedAt,
    Guid? TelescopeId = null,
    ChannelInfo? Channel = null,
    Guid? ChannelId = null);
/// <summary>
/// Request DTO for moving photos.
/// </summary>
public record MovePhotosRequest(
    List<Guid> PhotoIds,
    Guid DestinationBucketId,
    bool Confirm = false);

/// <summary>
/// Describes a single mismatch during a photo move.
/// </summary>
public record MoveMismatch(string Kind, string From, string To);

/// <summary>
/// Describes an affected stack that needs invalidation.
/// </summary>
public record MoveAffectedStack(Guid Id, string Name);
