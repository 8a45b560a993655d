/*
 * Records that shape a session for API output: the session's links to its space object and
 * telescope, its status and timing, photo counts, per-bucket summaries, a default bias bucket and
 * a list of gain-specific bias assignments.
 */
using IxvoRia.Api.Models;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// IsReindexing is optional and defaults to false, so callers that omit it report no reindex.
/// </summary>
public record SessionResponse(
    Guid Id,
    Guid? SpaceObjectId,
    string SpaceObjectName,
    Guid? TelescopeId,
    string? TelescopeName,
    Guid? TelescopeControllerId,
    // True when TelescopeControllerId doesn't map to a known device.
    bool IsUnknownTelescope,
    SessionStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string? Notes,
    int TotalPhotos,
    int DownloadedPhotos,
    int ApprovedPhotos,
    List<PhotoBucketSummary> Buckets,
    CalibrationBookmark DefaultBiasBucket,
    List<SessionBiasAssignmentDto> BiasAssignments,
    bool IsReindexing = false);

/// <summary>
/// Lightweight summary of a photo bucket for session display.
/// </summary>
public record PhotoBucketSummary(
    Guid Id,
    string PhotoType,
    string Filter,
    double ExposureSeconds,
    int? Temperature,
    int? Gain,
    int? TargetPhotos,
    int TotalPhotos,
    int DownloadedPhotos,
    int ApprovedPhotos,
    ChannelInfo? Channel = null);

/// <summary>
/// Pairs an optional gain with a bias bucket bookmark, alongside the session's DefaultBiasBucket.
/// </summary>
public record SessionBiasAssignmentDto(
    Guid Id,
    int? Gain,
    CalibrationBookmark BiasBucket);
