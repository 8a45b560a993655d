namespace IxvoRia.Api.DTOs;

/// <summary>Wire contract for the **joiner** side of a collaboration.
/// A joiner needs the host base URL to address their calls back, the
/// collaboration key, and their own copy of the user-facing fields so the
/// in-app UI doesn't have to re-fetch from the host every time.</summary>
public record JoinedCollaborationDto(
    Guid Id,
    string AstroKey,
    string HostPublicBaseUrl,
    string HostDisplayName,
    string ProjectName,
    double TargetRaDegrees,
    double TargetDecDegrees,
    double InterestRadiusDegrees,
    string MyDisplayName,
    string? MyTelescopePrefillName,
    bool IsActive,
    DateTimeOffset JoinedAt,
    DateTimeOffset? LastSyncedAt,
    int UploadedFrames,
    int PendingFrames,
    int FailedFrames,
    string AccessMode,
    string ApplicationStatus,
    string? ApplicationDeclineReason,
    string Mode,
    string DataScope,
    bool AutoUploadNewData);

/// <summary>
/// Request to preview a collaboration from its invite link before joining; it carries only the
/// link, so the participant's own details are supplied at apply time.
/// </summary>
public record JoinPreviewRequest(string MagicLink);

/// <summary>
/// Mode may be left null, in which case no mode is sent with the application.
/// </summary>
public record JoinApplyRequest(
    string MagicLink,
    string MyDisplayName,
    string? MyTelescopePrefillName,
    List<JoinApplySlot> Slots,
    string? Mode = null);

/// <summary>
/// Pairs one requirement with one chosen photo; each slot in a join application names the photo
/// offered for that requirement.
/// </summary>
public record JoinApplySlot(Guid RequirementId, Guid PhotoId);
