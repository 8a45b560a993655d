/*
 * Immutable records describing workshop objects, their sessions, exposure buckets and frames, plus
 * two request bodies that each carry a single identifier.
 */
namespace IxvoRia.Api.Controllers;

public record WorkshopObjectDto(
    Guid Id,
    string Name,
    string CommonName,
    int FrameCount,
    DateTimeOffset? LastFrameAt);

public record WorkshopSessionDto(
    Guid Id,
    DateTimeOffset? FirstFrameAt,
    DateTimeOffset? LastFrameAt,
    int FrameCount);

/// <summary>
/// Gain and Temperature are nullable, so a bucket can exist without either value.
/// </summary>
public record WorkshopBucketDto(
    Guid Id,
    string Channel,
    double ExposureSeconds,
    int? Gain,
    int? Temperature,
    int FrameCount,
    int SyncedCount);

public record WorkshopFrameDto(
    Guid Id,
    string FileName,
    DateTimeOffset? CapturedAt,
    long FileSizeBytes,
    bool Synced);

public record WorkshopAnalyzeRequest(Guid PhotoId);

public record WorkshopShootRequest(Guid TelescopeId);
