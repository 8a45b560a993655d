namespace IxvoRia.Api.DTOs;

/// <summary>
/// A frame shot against a <i>physical</i> mount/space object (flat / dark / bias).
/// Shape mirrors <see cref="PhotoDto"/> so the gallery cards &amp; quick-view
/// render it identically; the extra fields drive the "unlabelled frame" browse — what the
/// device is actually pointed at (mount + space object, both optional), who shot it
/// (who owns the session) and when (the session's Start).
/// </summary>
public record FrameCandidateDto(
    Guid PhotoId,
    string FileName,
    string? ChannelCode,
    double? ExposureSeconds,
    DateTimeOffset? CapturedAt,
    bool HasThumbnail,
    // What the device is actually pointed at — null when left blank. Two independent
    // fields: mount hardware and a standard space object.
    string? TelescopeName,
    string? SpaceObjectName,
    // Who shot it — the session this frame belongs to — and when
    // (its Start; null if the session was never started).
    Guid? SessionId,
    DateTimeOffset? SessionStartedAt
);
