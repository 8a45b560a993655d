namespace IxvoRia.Api.DTOs;

/// <summary>
/// Describes which session was matched to which master bias bucket.
/// </summary>
public record BiasAssignmentDetail(
    Guid SessionId,
    string SpaceObjectName,
    string TelescopeName,
    DateTimeOffset SessionStartedAt,
    BucketRef BiasBucket);
