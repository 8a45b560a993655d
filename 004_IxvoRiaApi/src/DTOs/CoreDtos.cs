/*
 * Immutable record types carrying data: two events that each identify a changed item by Guid, and
 * a status response that nests a read-only list of object entries.
 */
namespace IxvoRia.Api.DTOs;

public record CollaborationChangedEvent(Guid CollaborationProjectId);
public record CollaboratorDataChangedEvent(Guid CollaboratorId);

/// <summary>
/// Reports three separately tracked states (base image, deep-sky set, HiPS assets), each with its
/// own downloading flag and nullable error.
/// </summary>
public sealed record SkySurveyStatusResponse(
    bool Available,
    bool Downloading,
    string? ImageUrl,
    string? Survey,
    string? Attribution,
    string? SourceUrl,
    long? SizeBytes,
    DateTimeOffset? CachedAt,
    string? Error,
    bool DeepSkyDownloading,
    int DeepSkyAvailable,
    int DeepSkyTotal,
    string? DeepSkyError,
    bool HipsAvailable,
    bool HipsDownloading,
    string? HipsUrl,
    int HipsCachedAssets,
    int HipsMaxOrder,
    string? HipsError,
    IReadOnlyList<SkySurveyObjectResponse> Objects);

/// <summary>
/// Coordinates and field of view are in degrees; ImageUrl may be null.
/// </summary>
public sealed record SkySurveyObjectResponse(
    string Id,
    string Name,
    double RaDeg,
    double DecDeg,
    double FieldOfViewDeg,
    string? ImageUrl);
