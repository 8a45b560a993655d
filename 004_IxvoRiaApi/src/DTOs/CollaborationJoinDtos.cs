/*
 * Shapes for joining a collaboration: a join request with optional mode and data choices, and
 * matched sessions that each list their exposure buckets.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>
/// The last five parameters default to null, so callers may omit them.
/// </summary>
public record JoinCollaborationRequest(
    string? MagicLink,
    string? MyDisplayName,
    string? MyTelescopePrefillName,
    string? Mode = null,
    string? DataScope = null,
    bool? AutoUploadNewData = null,
    List<Guid>? SelectedSessionIds = null,
    List<Guid>? SelectedBucketIds = null);

/// <summary>
/// A matched session's lights are broken down further per bucket in Buckets.
/// </summary>
public record CollaborationMatchSessionDto(
    Guid SessionId,
    string? ObjectName,
    string TelescopeName,
    DateTimeOffset StartedAt,
    int MatchingLights,
    List<CollaborationMatchBucketDto> Buckets);

public record CollaborationMatchBucketDto(
    Guid BucketId,
    string PhotoType,
    string ChannelCode,
    double ExposureSeconds,
    int MatchingLights);
