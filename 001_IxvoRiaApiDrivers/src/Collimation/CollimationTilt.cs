using IxvoRia.Analysis;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Reference-tilt estimate. Display-only: it never gates, excludes, or scores
/// a frame and is NOT a collimation decision.
///
/// The tilt (radians) is the measured error divided by the sum of the
/// obstruction-shadow scale and the outer-ring scale; the axis offset is 2·f·tilt.
/// </summary>
public sealed record CollimationTilt(double TiltArcmin, double TiltSigmaArcmin, double AxisOffsetMm);

public static class CollimationTiltEstimator
{
    /// <summary>
    /// Needs a shadow-method measurement with a positive HFR, focal length,
    /// aperture, a plausible pixel size, and a secondary distance (defaulted
    /// from the aperture). <c>null</c> otherwise.
    /// </summary>
    public static CollimationTilt? Estimate(CollimationMeasurement m, double? focalLengthMm, double? apertureMm,
        double? secondaryDistMm, double? pixelSizeUm, double obstructionRatio = 0.35)
    {
        // The formula applies only to the shadow method; other methods give no estimate.
        if (m.Method != "shadow") return null;
        if (focalLengthMm is not > 0 || apertureMm is not > 0) return null;
        // Pixel sizes outside 0.5–50 µm are treated as bad metadata and give no estimate.
        if (pixelSizeUm is not ( > 0.5 and < 50) || m.Hfr <= 0) return null;
        var f = focalLengthMm!.Value;
        var d = apertureMm!.Value;
        // Without a given distance it defaults from the aperture: a 200 mm aperture gives 250 mm.
        var r2 = secondaryDistMm is > 0 ? secondaryDistMm.Value : d / 2 + 150;   // typical secondary spacing
        // The secondary must lie within the focal length, and at least 20 mm from it, for f − r2
        // to stay positive.
        if (d >= f || r2 >= f || r2 < 20) return null;
        var q = f / d;                                                 // focal ratio
        // HFR is turned from pixels to millimetres: 2 px at 3.76 µm is 0.00752 mm.
        var obsMm = f * (1 - obstructionRatio * obstructionRatio) / (4 * q * q * (m.Hfr * pixelSizeUm!.Value / 1000));
        var outerMm = 4 * (f - r2) / d;
        var denom = obsMm + outerMm;
        if (denom <= 0) return null;
        var perRad = m.Error / denom;
        // A missing sigma gives a spread of 0 rather than no result.
        var sigRad = (m.Sigma ?? 0) / denom;
        return new CollimationTilt(
            Math.Round(perRad * (60.0 * 180 / Math.PI), 1),
            Math.Round(sigRad * (60.0 * 180 / Math.PI), 1),
            Math.Round(2 * f * perRad, 2));
    }
}
