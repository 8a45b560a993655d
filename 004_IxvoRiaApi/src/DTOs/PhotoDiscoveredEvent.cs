namespace IxvoRia.Api.DTOs;

/// <summary>
/// Event broadcast to web clients when a new photo is discovered during a session.
/// </summary>
public record PhotoDiscoveredEvent(
    Guid PhotoId,
    Guid SessionId,
    Guid PhotoBucketId,
    Guid? SpaceObjectId,
    string FileName,
    string SourcePath,
    string? SpaceObjectName,
    string PhotoType,
    string Filter,
    double ExposureSeconds,
    int? Temperature,
    int? Gain,
    long FileSizeBytes,
    DateTimeOffset? CapturedAt,
    DateTimeOffset DiscoveredAt,
    bool IsNewBucket);
