namespace IxvoRia.Api.DTOs;

/// <summary>
/// State of the stacked master frame; nullable timestamp and sigma bounds imply these stay null
/// until stacking has produced a file.
/// </summary>
public record MasterInfo(
    Guid Id,
    string? FilePath,
    DateTimeOffset? CreatedAt,
    MasterStatus Status,
    double? StackingSigmaLow,
    double? StackingSigmaHigh,
    int StackedCount,
    int UnstackedCount,
    bool IsLocked);

/// <summary>
/// TelescopeId and Channel default to null, so callers constructing this record positionally may
/// omit them.
/// </summary>
public record CalibrationBookmark(
    Guid Id,
    string PhotoType,
    string? Filter,
    double ExposureSeconds,
    int? Temperature,
    int? Gain,
    int TotalPhotos,
    int DownloadedPhotos,
    string TelescopeName,
    DateTimeOffset? FirstCapturedAt,
    DateTimeOffset? LastCapturedAt,
    Guid? FirstPhotoId,
    MasterInfo? Master,
    Guid? TelescopeId = null,
    ChannelInfo? Channel = null);
