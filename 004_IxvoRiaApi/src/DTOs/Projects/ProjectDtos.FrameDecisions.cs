using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// One frame row as it appears in the Frame approval UI. It pairs the
/// <see cref="AutomaticDecision"/> with the operator's <see cref="ManualOverride"/>
/// and the resulting <see cref="EffectiveDecision"/>.
/// </summary>
public sealed record ProjectFrameDecisionDto(
    Guid AssessmentId,
    Guid PhotoId,
    Guid ExecutionId,
    Guid GoalId,
    Guid TargetId,
    string TargetLabel,
    Guid? MosaicPanelId,
    string PanelLabel,
    Guid ChannelId,
    string ChannelCode,
    ProjectAutomaticDecision AutomaticDecision,
    ProjectManualOverride ManualOverride,
    ProjectEffectiveDecision EffectiveDecision,
    IReadOnlyList<string> ReasonCodes,
    IReadOnlyList<string> Reasons,
    int? StarCount,
    double? FwhmPixels,
    double? FwhmArcseconds,
    double? Eccentricity,
    Guid? SessionId,
    Guid? BucketId,
    string? FileName,
    DateTimeOffset? CapturedAt,
    DateTimeOffset DiscoveredAt,
    DownloadStatus DownloadStatus,
    ThumbnailStatus ThumbnailStatus,
    bool HasPreview,
    bool IsApproved);

/// <summary>
/// Wire shape for a project's eligibility evaluation at <see cref="EvaluatedAt"/>.
/// </summary>
public sealed record ProjectEligibilityDto(
    Guid ProjectId,
    DateTimeOffset EvaluatedAt,
    IReadOnlyList<ProjectAssignmentReadiness> Evaluations);
