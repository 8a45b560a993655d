/*
 * Carries guiding samples plus nullable RA, Dec, total RMS and average-distance statistics in
 * arcseconds.
 */
namespace IxvoRia.Api.DTOs;

public record GuidingHistoryResponse(
    IReadOnlyList<GuidingHistorySample> Samples,
    double? RaRmsArcsec,
    double? DecRmsArcsec,
    double? TotalRmsArcsec,
    double? AvgDistArcsec,
    int SampleCount);
