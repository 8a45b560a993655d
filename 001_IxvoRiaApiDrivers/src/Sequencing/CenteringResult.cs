namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// What one pass of centring arrived at.
/// <para>
/// <see cref="Solved"/> is whether a position could be read off the frame at all.
/// <see cref="ErrorArcmin"/> is how far the solved centre was from the requested
/// target.
/// </para>
/// </summary>
public sealed record CenteringResult(bool Solved, ObjectCoordinates Actual, double ErrorArcmin)
{
    /// <summary>
    /// Angular separation between two points, in arcminutes (haversine on the sphere,
    /// not a planar approximation).
    /// </summary>
    public static double SeparationArcmin(ObjectCoordinates a, ObjectCoordinates b)
    {
        // Right ascension is in hours, and 15 degrees per hour converts it to radians via degrees,
        // e.g. 2 h gives 30 degrees.
        var ra1 = a.RaHours * 15 * Math.PI / 180;
        var ra2 = b.RaHours * 15 * Math.PI / 180;
        var dec1 = a.DecDegrees * Math.PI / 180;
        var dec2 = b.DecDegrees * Math.PI / 180;

        var dDec = dec2 - dec1;
        var dRa = ra2 - ra1;

        var h = Math.Pow(Math.Sin(dDec / 2), 2)
             + (Math.Cos(dec1) * Math.Cos(dec2) * Math.Pow(Math.Sin(dRa / 2), 2));
        // Min(1, ...) keeps rounding from pushing Asin past its domain for near-antipodal points;
        // the result runs 0 to 10800 arcmin.
        return 2 * Math.Asin(Math.Min(1, Math.Sqrt(h))) * 180 / Math.PI * 60;
    }
}
