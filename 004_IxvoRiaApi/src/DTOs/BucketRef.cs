/*
 * Defines an immutable summary of one photo group in a session, with its capture counts, capture
 * time range and master details.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>
/// The last three parameters default to null, so callers may leave out telescope and channel.
/// </summary>
public record BucketRef(
    Guid Id,
    Guid SessionId,
    string PhotoType,
    string Filter,
    double ExposureSeconds,
    int? Temperature,
    int? Gain,
    int TotalPhotos,
    int DownloadedPhotos,
    string SpaceObjectName,
    string SessionStartedAt,
    string TelescopeName,
    DateTimeOffset? FirstCapturedAt,
    DateTimeOffset? LastCapturedAt,
    Guid? FirstPhotoId,
    MasterInfo Master,
    Guid? TelescopeId = null,
    Guid? ChannelId = null,
    ChannelInfo? Channel = null);
