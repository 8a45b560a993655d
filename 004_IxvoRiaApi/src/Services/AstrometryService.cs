namespace IxvoRia.Api.Services;

/// <summary>
/// Sky-geometry helpers: the field-of-view radius of a camera/telescope
/// combination, the angular distance between two sky points, and whether
/// FOV circles on the sky overlap each other or an area of interest.
/// </summary>
public static class AstrometryService
{
    private const double DegToRad = Math.PI / 180.0;
    private const double RadToDeg = 180.0 / Math.PI;

    /// <summary>Compute the FOV radius (centre → corner, degrees) from camera geometry. Null if any input is missing/non-positive.</summary>
    public static double? ComputeFovRadiusDegrees(int? focalLengthMm, double? pixelSizeMicrons, int? sensorWidthPx, int? sensorHeightPx)
    {
        // The negated comparison also rejects NaN, since NaN > 0 is false.
        if (focalLengthMm is null || focalLengthMm <= 0
            || pixelSizeMicrons is null || !(pixelSizeMicrons > 0)
            || sensorWidthPx is null || sensorWidthPx <= 0
            || sensorHeightPx is null || sensorHeightPx <= 0)
        {
            return null;
        }

        double f = focalLengthMm.Value;
        double pitchMm = pixelSizeMicrons.Value / 1000.0;
        double sensorWidthMm = sensorWidthPx.Value * pitchMm;
        double sensorHeightMm = sensorHeightPx.Value * pitchMm;

        // Example: 1000mm focal length, 5µm pixels, 4000×3000 gives a 20×15mm sensor. That is
        // about 1.146° wide, 0.859° high, 1.432° diagonal, so a 0.716° radius.
        double fovWidthDeg = 2.0 * Math.Atan(sensorWidthMm / (2.0 * f)) * RadToDeg;
        double fovHeightDeg = 2.0 * Math.Atan(sensorHeightMm / (2.0 * f)) * RadToDeg;

        // Full diagonal corner-to-corner span, then half for the centre→corner radius.
        double diagonalDeg = Math.Sqrt((fovWidthDeg * fovWidthDeg) + (fovHeightDeg * fovHeightDeg));
        return 0.5 * diagonalDeg;
    }

    /// <summary>Great-circle (angular) distance between two sky points, both given as RA/Dec in degrees.</summary>
    public static double AngularDistanceDegrees(double raADeg, double decADeg, double raBDeg, double decBDeg)
    {
        double decA = decADeg * DegToRad;
        double decB = decBDeg * DegToRad;
        double deltaDecRad = (decBDeg - decADeg) * DegToRad;
        // A wrapped RA difference still works because only sin² of the half-angle is used. For
        // example, 359° and 1° give the same result as a 2° gap.
        double deltaRaRad = (raBDeg - raADeg) * DegToRad;

        double sinHalfDec = Math.Sin(deltaDecRad / 2.0);
        double sinHalfRa = Math.Sin(deltaRaRad / 2.0);

        // Haversine term, which stays accurate for very small separations.
        double a = (sinHalfDec * sinHalfDec)
                 + (Math.Cos(decA) * Math.Cos(decB) * sinHalfRa * sinHalfRa);
        // Min clamps rounding above 1, which would otherwise make Asin return NaN near antipodal
        // points.
        double c = 2.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));

        return c * RadToDeg;
    }

    /// <summary>Do two circles on the sky overlap? True when their centres are no farther apart than the sum of their radii.</summary>
    public static bool CirclesIntersect(double raADeg, double decADeg, double radiusADeg, double raBDeg, double decBDeg, double radiusBDeg)
    {
        // Circles that just touch, with distance equal to the radius sum, count as overlapping.
        return AngularDistanceDegrees(raADeg, decADeg, raBDeg, decBDeg) <= radiusADeg + radiusBDeg;
    }

    /// <summary>
    /// True when a frame's FOV circle (centre RA/Dec, radius <paramref name="frameFovRadiusDeg"/>)
    /// overlaps the interest circle (target, radius <paramref name="interestRadiusDeg"/>). A missing
    /// frame FOV radius counts as zero.
    /// </summary>
    public static bool FrameIntersectsInterest(
        double frameRaDeg, double frameDecDeg, double? frameFovRadiusDeg,
        double targetRaDeg, double targetDecDeg, double interestRadiusDeg)
    {
        double angularDistanceDeg = AngularDistanceDegrees(frameRaDeg, frameDecDeg, targetRaDeg, targetDecDeg);
        // With no radius, the frame reduces to its centre point tested against the interest
        // circle.
        double fovRadiusDeg = frameFovRadiusDeg ?? 0.0;
        return angularDistanceDeg <= interestRadiusDeg + fovRadiusDeg;
    }
}
