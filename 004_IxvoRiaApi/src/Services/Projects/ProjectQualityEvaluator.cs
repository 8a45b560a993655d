/*
 * Decides whether one captured frame meets a project's quality requirements, returning an
 * automatic Accepted, Pending or Rejected verdict together with the cleaned metrics it used.
 * Evaluate first turns negative or non-finite facts into null. It then rejects absent or deleted
 * photos, and holds frames as Pending while they are still downloading, awaiting channel placement
 * or awaiting metadata. Otherwise it collects every failing rule into a reason list.
 * EffectiveDecision lets a manual override take precedence over that verdict.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using System.Collections.Generic;

namespace IxvoRia.Api.Services.Projects;

public static class ProjectQualityEvaluator
{
    /// <summary>
    /// 206265 arcseconds per radian divided by 1000, because pixel size in microns over focal
    /// length in millimetres carries a factor of 1e-3.
    /// </summary>
    private const double ArcsecondsPerRadianScaled = 206.265;

    public static ProjectQualityEvaluation Evaluate(
        ProjectQualityRequirements requirements,
        ProjectFrameQualityFacts facts)
    {
        // A negative star count is treated as unknown, the same as null.
        int? stars = facts.StarCount is >= 0 ? facts.StarCount : null;
        double? fwhmPixels = Finite(facts.FwhmPixels);
        double? eccentricity = Finite(facts.Eccentricity);
        double? fwhmArcseconds = FwhmArcseconds(
            fwhmPixels,
            facts.PixelSizeMicrons,
            facts.FocalLengthMm);

        // This check runs before the pending rules, so a missing or deleted photo is rejected even
        // while its download is still running.
        if (!facts.PhotoExists || facts.IsDeleted)
        {
            return Rejected(["PhotoMissing"], stars, fwhmPixels, fwhmArcseconds, eccentricity);
        }

        bool acquisitionActive = facts.DownloadStatus is DownloadStatus.Pending
            or DownloadStatus.Downloading
            or DownloadStatus.Queued;
        bool awaitingMetadata = facts.DownloadStatus == DownloadStatus.Downloaded
            && facts.MetadataStatus == MetadataStatus.None;
        if (acquisitionActive || facts.ChannelPlacementPending || awaitingMetadata)
        {
            return Pending(stars, fwhmPixels, fwhmArcseconds, eccentricity);
        }

        // The checks below never return early, so a frame can carry several reasons at once, in
        // the order they are added.
        var reasons = new List<string>(capacity: 8);
        if (facts.ActualTargetId != requirements.TargetId)
        {
            reasons.Add("WrongTarget");
        }

        if (facts.PhotoType != PhotoType.Light
            || facts.ActualChannelId != requirements.ChannelId)
        {
            reasons.Add("WrongChannel");
        }

        if (facts.DownloadStatus == DownloadStatus.Failed || !facts.HasLocalFileReference)
        {
            reasons.Add("PhotoMissing");
        }

        if (facts.MetadataStatus == MetadataStatus.Failed)
        {
            reasons.Add("MetadataFailed");
        }

        // Only one MetricUnavailable reason is added, however many required metrics are missing; a
        // missing metric also skips its threshold check further down.
        bool missingMetric = false;
        if (requirements.MaxEccentricity is not null && eccentricity is null)
        {
            missingMetric = true;
        }

        if (requirements.MaxFwhmArcseconds is not null && fwhmArcseconds is null)
        {
            missingMetric = true;
        }

        if (requirements.MinStarCount is not null && stars is null)
        {
            missingMetric = true;
        }

        if (missingMetric)
        {
            reasons.Add("MetricUnavailable");
        }

        // The comparisons are strict, so a value exactly equal to the maximum, or to the minimum
        // star count, passes.
        if (requirements.MaxEccentricity is { } maxEccentricity
            && eccentricity is { } photoEccentricity
            && photoEccentricity > maxEccentricity)
        {
            reasons.Add("EccentricityTooHigh");
        }

        if (requirements.MaxFwhmArcseconds is { } maxFwhm
            && fwhmArcseconds is { } photoFwhm
            && photoFwhm > maxFwhm)
        {
            reasons.Add("FwhmTooHigh");
        }

        if (requirements.MinStarCount is { } minStars
            && stars is { } photoStars
            && photoStars < minStars)
        {
            reasons.Add("StarCountTooLow");
        }

        if (reasons.Count > 0)
        {
            return Rejected(reasons, stars, fwhmPixels, fwhmArcseconds, eccentricity);
        }

        return new(
            ProjectAutomaticDecision.Accepted,
            [],
            stars,
            fwhmPixels,
            fwhmArcseconds,
            eccentricity);
    }

    /// <summary>
    /// ForceAccept or ForceReject always wins. Any other override value defers to the automatic
    /// decision, and an automatic value other than Accepted or Rejected maps to Pending.
    /// </summary>
    public static ProjectEffectiveDecision EffectiveDecision(
        ProjectAutomaticDecision automatic,
        ProjectManualOverride manualOverride) => manualOverride switch
    {
        ProjectManualOverride.ForceAccept => ProjectEffectiveDecision.Accepted,
        ProjectManualOverride.ForceReject => ProjectEffectiveDecision.Rejected,
        _ => automatic switch
        {
            ProjectAutomaticDecision.Accepted => ProjectEffectiveDecision.Accepted,
            ProjectAutomaticDecision.Rejected => ProjectEffectiveDecision.Rejected,
            _ => ProjectEffectiveDecision.Pending
        }
    };

    internal static double? FwhmArcseconds(
        double? fwhmPixels,
        double? pixelSizeMicrons,
        double? focalLengthMm)
    {
        double? pixels = Finite(fwhmPixels);
        double? pixel = Finite(pixelSizeMicrons);
        double? focal = Finite(focalLengthMm);
        // Null, zero, negative and non-finite inputs all yield null. For example, 2.5 px with 3.76
        // µm pixels at a 500 mm focal length gives 2.5 × 206.265 × 3.76 / 500 ≈ 3.88 arcseconds.
        if (pixels is not > 0d || pixel is not > 0d || focal is not > 0d)
        {
            return null;
        }

        double arcseconds = pixels.Value * ArcsecondsPerRadianScaled * pixel.Value / focal.Value;
        // This catches a product that overflows to infinity when the inputs are very large but
        // finite.
        return double.IsFinite(arcseconds) && arcseconds >= 0d ? arcseconds : null;
    }

    /// <summary>
    /// Collapses NaN and infinities to null, so every later check only needs a null test.
    /// </summary>
    private static double? Finite(double? value) =>
        value is not null && double.IsFinite(value.Value) ? value.Value : null;

    private static ProjectQualityEvaluation Pending(
        int? stars,
        double? fwhmPixels,
        double? fwhmArcseconds,
        double? eccentricity) => new(
        ProjectAutomaticDecision.Pending,
        [],
        stars,
        fwhmPixels,
        fwhmArcseconds,
        eccentricity);

    private static ProjectQualityEvaluation Rejected(
        IReadOnlyList<string> reasons,
        int? stars,
        double? fwhmPixels,
        double? fwhmArcseconds,
        double? eccentricity) => new(
        ProjectAutomaticDecision.Rejected,
        reasons,
        stars,
        fwhmPixels,
        fwhmArcseconds,
        eccentricity);
}
