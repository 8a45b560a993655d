using IxvoRia.Api.Models.Sequencing;
namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Where the Sun is in a site's sky, and when it next crosses a given altitude.
/// </summary>
/// <remarks>
/// Uses the low-precision solar series, which places the Sun to a small fraction
/// of a degree. That is ample for deciding whether the sky is dark enough, which
/// is a threshold rather than an edge.
/// </remarks>
public static class SunAltitudeSolver
{
    /// <summary>
    /// How far ahead a wait looks for the crossing.
    /// </summary>
    /// <remarks>
    /// One full day, so that every sunrise and sunset falls inside it.
    /// </remarks>
    public static readonly TimeSpan SearchWindow = TimeSpan.FromHours(24);

    private const double DegreesPerRadian = 180.0 / Math.PI;

    /// <summary>
    /// How finely time is scanned before a crossing is bisected.
    /// </summary>
    private static readonly TimeSpan ScanStep = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The Sun's altitude at <paramref name="whenUtc"/>, in degrees.
    /// </summary>
    public static double AltitudeDegrees(SiteLocation site, DateTimeOffset whenUtc)
    {
        ArgumentNullException.ThrowIfNull(site);

        // Days since the J2000.0 epoch (JD 2451545.0). The series' coefficients are per day from
        // that epoch; for example, midnight UT on 2 January 2000 gives d = 0.5.
        double d = JulianDate(whenUtc) - 2451545.0;

        // The Sun, by the low-precision series. Everything in degrees until
        // the trigonometry.
        double meanAnomaly = NormalizeDegrees(357.529 + 0.98560028 * d) / DegreesPerRadian;
        // Mean anomaly goes to radians here for the sines below. Mean longitude stays in degrees
        // because the equation of centre is added to it before converting.
        double meanLongitude = NormalizeDegrees(280.459 + 0.98564736 * d);
        // The equation of centre moves the Sun by at most about 1.9 degrees from its mean
        // longitude.
        double eclipticLongitude = NormalizeDegrees(meanLongitude
            + 1.915 * Math.Sin(meanAnomaly)
            + 0.020 * Math.Sin(2.0 * meanAnomaly)) / DegreesPerRadian;
        double obliquity = (23.439 - 0.00000036 * d) / DegreesPerRadian;

        // Atan2 keeps right ascension in the correct quadrant, and the result is folded into [0,
        // 360) degrees.
        double rightAscension = NormalizeDegrees(Math.Atan2(
            Math.Cos(obliquity) * Math.Sin(eclipticLongitude),
            Math.Cos(eclipticLongitude)) * DegreesPerRadian);
        double declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(eclipticLongitude));

        // This is the hour angle: sidereal time at the site minus right ascension. Adding the
        // longitude makes east longitudes positive.
        double localSiderealTime = NormalizeDegrees(
            280.46061837 + 360.98564736629 * d + site.LongitudeDeg - rightAscension) / DegreesPerRadian;
        double latitude = site.LatitudeDeg / DegreesPerRadian;

        double sinAltitude = Math.Sin(declination) * Math.Sin(latitude)
            + Math.Cos(declination) * Math.Cos(latitude) * Math.Cos(localSiderealTime);

        // Rounding can push the sine slightly past ±1, where Asin returns NaN, so it is clamped
        // first.
        return Math.Asin(Math.Clamp(sinAltitude, -1.0, 1.0)) * DegreesPerRadian;
    }

    /// <summary>
    /// The first moment at or after <paramref name="fromUtc"/> at which the Sun is
    /// at or below <paramref name="maximumAltitudeDeg"/> — or <c>null</c> if it
    /// never is within <see cref="SearchWindow"/>.
    /// </summary>
    public static DateTimeOffset? NextTimeBelow(SiteLocation site, double maximumAltitudeDeg, DateTimeOffset fromUtc)
    {
        // If the Sun is already at or below the limit, the start time itself is returned and no
        // scan runs.
        if (AltitudeDegrees(site, fromUtc) <= maximumAltitudeDeg)
        {
            return fromUtc;
        }

        DateTimeOffset until = fromUtc + SearchWindow;
        // This holds the last sample known to be above the limit, so the crossing lies between it
        // and the first sample found below.
        DateTimeOffset above = fromUtc;
        // A 24-hour window at 2-minute steps is 720 samples at most.
        for (DateTimeOffset at = fromUtc + ScanStep; at <= until; at += ScanStep)
        {
            if (AltitudeDegrees(site, at) > maximumAltitudeDeg)
            {
                above = at;
                continue;
            }

            return Bisect(site, maximumAltitudeDeg, above, at, wantBelow: true);
        }

        return null;
    }

    /// <summary>
    /// The first moment at or after <paramref name="fromUtc"/> at which the Sun is
    /// above <paramref name="maximumAltitudeDeg"/> — or <c>null</c> if it never is
    /// within <see cref="SearchWindow"/>.
    /// </summary>
    public static DateTimeOffset? NextTimeAbove(SiteLocation site, double maximumAltitudeDeg, DateTimeOffset fromUtc)
    {
        if (AltitudeDegrees(site, fromUtc) > maximumAltitudeDeg)
        {
            return fromUtc;
        }

        DateTimeOffset until = fromUtc + SearchWindow;
        // This holds the last sample known to be at or below the limit, which brackets the rise
        // for Bisect.
        DateTimeOffset below = fromUtc;
        for (DateTimeOffset at = fromUtc + ScanStep; at <= until; at += ScanStep)
        {
            if (AltitudeDegrees(site, at) <= maximumAltitudeDeg)
            {
                below = at;
                continue;
            }

            return Bisect(site, maximumAltitudeDeg, below, at, wantBelow: false);
        }

        return null;
    }

    /// <summary>
    /// Narrows the crossing between two times by half each step.
    /// </summary>
    private static DateTimeOffset Bisect(
        SiteLocation site, double maximumAltitudeDeg, DateTimeOffset before, DateTimeOffset after, bool wantBelow)
    {
        // Twenty halvings of a 2-minute bracket leave 120 s / 2^20, about 0.11 ms.
        for (int i = 0; i < 20; i++)
        {
            DateTimeOffset midpoint = before + (after - before) / 2;
            bool below = AltitudeDegrees(site, midpoint) <= maximumAltitudeDeg;
            if (below == wantBelow)
            {
                after = midpoint;
            }
            else
            {
                before = midpoint;
            }
        }

        // after is always on the wanted side, so the returned time satisfies the condition.
        return after;
    }

    /// <summary>
    /// Julian date of a UTC instant — the input the series runs on.
    /// </summary>
    private static double JulianDate(DateTimeOffset whenUtc)
    {
        // 2440587.5 is the Julian date of the Unix epoch. ToUniversalTime means the instant's
        // offset does not change the result.
        return 2440587.5 + (whenUtc.ToUniversalTime() - DateTimeOffset.UnixEpoch).TotalDays;
    }

    /// <summary>
    /// An angle in degrees folded into [0, 360).
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        // C# % keeps the sign of the dividend, so -30 % 360 is -30; adding 360 then gives 330.
        double folded = degrees % 360.0;
        return folded < 0.0 ? folded + 360.0 : folded;
    }
}
