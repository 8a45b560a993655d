using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Local meridian math. An object transits at hour angle zero; west of the meridian the signed hour angle
/// is positive, east of it negative.
/// </summary>
public static class MeridianMath
{
    /// <summary>Four RA minutes are one sidereal degree.</summary>
    public static double MinutesFromMeridianToDegrees(double minutes) => minutes / 4.0;

    /// <summary>
    /// Inverse of the conversion above; 2.5 degrees is 10 minutes.
    /// </summary>
    public static double DegreesToMinutesFromMeridian(double degrees) => degrees * 4.0;

    /// <summary>Local sidereal time in degrees: J2000 Greenwich mean sidereal time plus the site's longitude.</summary>
    public static double LocalSiderealDegrees(SiteLocation site, DateTimeOffset utc)
    {
        // The Unix epoch is Julian date 2440587.5, so adding elapsed days gives the Julian date;
        // ToUniversalTime drops any offset first.
        var julianDate = 2440587.5 + (utc.ToUniversalTime() - DateTimeOffset.UnixEpoch).TotalDays;
        // Days since J2000 (JD 2451545.0) times the sidereal rate; the sum grows far past 360 and
        // is wrapped below.
        var gmst = 280.46061837 + 360.98564736629 * (julianDate - 2451545.0);
        return Normalize360(gmst + site.LongitudeDeg);
    }

    /// <summary>Signed hour angle in [-180, 180), where meridian is zero and west is positive.</summary>
    public static double SignedHourAngleDegrees(ObjectCoordinates target, SiteLocation site, DateTimeOffset utc)
    {
        // RA hours times 15 gives degrees, so 6h is 90°; wrapping keeps the difference in [0, 360)
        // before it is signed.
        var hourAngle = Normalize360(LocalSiderealDegrees(site, utc) - target.RaHours * 15.0);
        // Example: a wrapped 350° becomes -10°, ten degrees east of the meridian; 180° itself maps
        // to -180.
        return hourAngle >= 180d ? hourAngle - 360d : hourAngle;
    }

    /// <summary>
    /// True when a signed hour angle is inside [before, after]. All lengths are degrees.
    /// </summary>
    public static bool IsInsideTriggerWindow(double hourAngle, double before, double after) =>
        hourAngle >= before && hourAngle <= after;

    private static double Normalize360(double value)
    {
        // C# % keeps the dividend's sign, so -30 % 360 is -30 and needs the +360 step to become
        // 330.
        var normalized = value % 360d;
        return normalized < 0 ? normalized + 360d : normalized;
    }
}
