/*
 * Immutable records for a live stack's update notice and its per-bucket status.
 */
namespace IxvoRia.Api.Services;

public record LiveStackUpdatedEvent(
    Guid TelescopeId,
    Guid BucketId,
    int PhotoCount,
    DateTimeOffset UpdatedAt);

/// <summary>
/// UpdatedAt is nullable here, so a status can carry no update time.
/// </summary>
public record LiveStackStatus(
    Guid BucketId,
    bool Running,
    bool PreviewAvailable,
    int PhotoCount,
    DateTimeOffset? UpdatedAt);
