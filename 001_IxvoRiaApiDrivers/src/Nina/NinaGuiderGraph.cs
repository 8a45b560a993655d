namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Root-mean-square statistics over a window of guider steps.
/// </summary>
/// <param name="RA">RMS of RA distance in arcsec over the window.</param>
/// <param name="Dec">RMS of Dec distance in arcsec over the window.</param>
/// <param name="Total">Total RMS over the window.</param>
/// <param name="PeakRA">Largest |RA| seen in the window (arcsec).</param>
/// <param name="PeakDec">Largest |Dec| seen in the window (arcsec).</param>
/// <param name="Scale">Pixel scale (arcsec/pixel) at which the steps were recorded.</param>
/// <param name="DataPoints">How many steps were inspected to compute these stats.</param>
public sealed record NinaRms(
    double RA,
    double Dec,
    double Total,
    double PeakRA,
    double PeakDec,
    double Scale,
    int DataPoints);

/// <summary>
/// Guider graph snapshot — bundles the recent guide-step history with the
/// accumulated RMS stats and the guider's sample interval.
/// </summary>
/// <param name="RMS">Aggregated stats over the steps in <paramref name="GuideSteps"/>.</param>
/// <param name="Interval">Sampling interval of the guide steps.</param>
/// <param name="GuideSteps">Most recent guide steps.</param>
/// <param name="HistorySize">Configured history buffer length.</param>
/// <param name="PixelScale">Pixel scale (arcsec/pixel) of the guide steps.</param>
public sealed record NinaGuiderGraph(
    NinaRms RMS,
    int Interval,
    IReadOnlyList<NinaGuideStep> GuideSteps,
    int HistorySize,
    double PixelScale);
