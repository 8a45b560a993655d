using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Explicit immutable quality filter contract for one accepted project.
/// The numeric filters are scoped to the Target and Channel that supplied them.
/// </summary>
public sealed record ProjectQualityRequirements(
    Guid TargetId,
    Guid ChannelId,
    double? MaxEccentricity,
    double? MaxFwhmArcseconds,
    int? MinStarCount);

/// <summary>
/// Explicit immutable quality evidence for one Project owner frame.
/// </summary>
public sealed record ProjectFrameQualityFacts(
    bool PhotoExists,
    bool IsDeleted,
    PhotoType? PhotoType,
    DownloadStatus? DownloadStatus,
    MetadataStatus? MetadataStatus,
    bool HasLocalFileReference,
    bool ChannelPlacementPending,
    Guid? ActualTargetId,
    Guid? ActualChannelId,
    int? StarCount,
    double? FwhmPixels,
    double? Eccentricity,
    double? PixelSizeMicrons,
    double? FocalLengthMm);

/// <summary>
/// Immutable result of automatic project quality classification.
/// </summary>
public sealed record ProjectQualityEvaluation(
    ProjectAutomaticDecision Decision,
    IReadOnlyList<string> ReasonCodes,
    int? StarCount,
    double? FwhmPixels,
    double? FwhmArcseconds,
    double? Eccentricity)
{
    /// <summary>
    /// True only for the Pending decision and false for every other value of
    /// ProjectAutomaticDecision. It is derived from Decision on each read rather than stored, so it
    /// cannot disagree with Decision. ReasonCodes and the measured values are not consulted, so a
    /// Pending result may still carry reason codes or measurements.
    /// </summary>
    public bool IsPending => Decision == ProjectAutomaticDecision.Pending;
}
