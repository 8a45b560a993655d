using IxvoRia.Api.Drivers.Sequencing;
using System;

namespace IxvoRia.Api.Services.Sequencing
{
    /// <summary>
    /// The site the rig is observing from, in degrees.
    /// </summary>
    public sealed record SiteLocation(double LatitudeDeg, double LongitudeDeg)
    {
        /// <summary>
        /// Whether the coordinates describe a point on the Earth at all — latitude inside ±90°, longitude inside ±180°.
        ///
        /// A site that fails this is reported as absent rather than carried into the solver,
        /// so a half-written configuration is never worse than one that was never written.
        /// </summary>
        public bool IsPlausible
        {
            get
            {
                // Bounds are inclusive, so the poles and the antimeridian count as plausible; NaN
                // fails every comparison and is rejected.
                return LatitudeDeg is >= -90 and <= 90 && LongitudeDeg is >= -180 and <= 180;
            }
        }
    }
    /// <summary>
    /// Where a target is in the sky, as a function of time: its altitude at an instant, and when it next crosses a
    /// given altitude.
    /// </summary>
    public static class AltitudeSolver
    {
        private const double DegreesPerRadian = 57.29577951308232;
        private const double HoursToDegrees = 15.0;

        /// <summary>
        /// How far ahead the search looks for the next crossing before giving up.
        /// </summary>
        public static readonly TimeSpan SearchWindow = TimeSpan.FromHours(24);

        /// <summary>
        /// The nominal precision of a reported crossing.
        /// </summary>
        public static readonly TimeSpan TransitionAccuracy = TimeSpan.FromSeconds(1);

        // How finely the search walks the window looking for where the altitude crosses the limit; the crossing
        // found is then refined by bisection.
        private static readonly TimeSpan ScanStep = TimeSpan.FromMinutes(1);

        /// <summary>The target's altitude above the local horizon, in degrees.</summary>
        public static double AltitudeDegrees(ObjectCoordinates target, SiteLocation site, DateTimeOffset whenUtc)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(site);

            double latitude = site.LatitudeDeg / DegreesPerRadian;
            double declination = target.DecDegrees / DegreesPerRadian;
            // Hour angle = local sidereal time − right ascension, with RA hours ×15 to degrees;
            // e.g. LST 100°, RA 6 h gives 10°.
            var hourAngle = NormalizeDegrees(
                LocalMeanSiderealTimeDegrees(site, whenUtc) - target.RaHours * HoursToDegrees) / DegreesPerRadian;

            //   sin(alt) = sin(dec)·sin(lat) + cos(dec)·cos(lat)·cos(hour)
            var sinAltitude = Math.Sin(declination) * Math.Sin(latitude)
                + Math.Cos(declination) * Math.Cos(latitude) * Math.Cos(hourAngle);
            // Clamped because rounding can push the sum fractionally past ±1, where Asin returns
            // NaN.
            return Math.Asin(Math.Clamp(sinAltitude, -1.0, 1.0)) * DegreesPerRadian;
        }

        /// <summary>The earliest instant at or after <paramref name="fromUtc"/> at which the target is at least
        /// <paramref name="minimumAltitudeDeg"/> above the horizon, or <c>null</c> if it never gets there within the
        /// search window.</summary>
        public static DateTimeOffset? NextTimeAbove(
            ObjectCoordinates target,
            SiteLocation site,
            double minimumAltitudeDeg,
            DateTimeOffset fromUtc)
        {
            // Already at or above the limit: the answer is the starting instant itself, with no
            // search.
            if (AltitudeDegrees(target, site, fromUtc) >= minimumAltitudeDeg)
            {
                return fromUtc;
            }

            var end = fromUtc + SearchWindow;
            var below = fromUtc;
            var now = fromUtc + ScanStep;
            // Checks every minute up to 24 h ahead, at most 1440 evaluations; a pass above the
            // limit shorter than a minute between samples can be missed.
            while (now <= end)
            {
                if (AltitudeDegrees(target, site, now) < minimumAltitudeDeg)
                {
                    below = now;
                }
                else
                {
                    // below and now bracket the crossing one minute apart; twenty halvings narrow
                    // that to about 0.06 s.
                    return Bisect(target, site, minimumAltitudeDeg, below, now);
                }

                now += ScanStep;
            }

            // Never reaches the limit within 24 h, e.g. a target that never rises at this
            // latitude.
            return null;
        }

        /// <summary>The earliest instant at or after <paramref name="fromUtc"/> at which the target is below
        /// <paramref name="minimumAltitudeDeg"/>, or <c>null</c> if it never gets there within the search window.</summary>
        public static DateTimeOffset? NextTimeBelow(
            ObjectCoordinates target,
            SiteLocation site,
            double minimumAltitudeDeg,
            DateTimeOffset fromUtc)
        {
            if (AltitudeDegrees(target, site, fromUtc) < minimumAltitudeDeg)
            {
                return fromUtc;
            }

            var end = fromUtc + SearchWindow;
            var above = fromUtc;
            var now = fromUtc + ScanStep;
            while (now <= end)
            {
                if (AltitudeDegrees(target, site, now) >= minimumAltitudeDeg)
                {
                    above = now;
                }
                else
                {
                    // The crossing lies between the last sample at or above and the first below.
                    return BisectDescending(target, site, minimumAltitudeDeg, above, now);
                }

                now += ScanStep;
            }

            return null;
        }

        /// <summary>
        /// How long the target stays continuously above <paramref name="minimumAltitudeDeg"/>, starting at or after
        /// <paramref name="fromUtc"/>. Zero when it is already below; <c>null</c> when it never comes down within the
        /// search window, which for a target circling above the limit is the common answer.
        /// </summary>
        public static TimeSpan? ContinuousTimeAbove(
            ObjectCoordinates target,
            SiteLocation site,
            double minimumAltitudeDeg,
            DateTimeOffset fromUtc)
        {
            if (AltitudeDegrees(target, site, fromUtc) < minimumAltitudeDeg)
            {
                return TimeSpan.Zero;
            }

            var nextTimeBelow = NextTimeBelow(target, site, minimumAltitudeDeg, fromUtc);
            if (nextTimeBelow is null)
            {
                return null;
            }

            // Measured from fromUtc, so it includes no time before the start.
            return nextTimeBelow.Value - fromUtc;
        }

        private static DateTimeOffset Bisect(
            ObjectCoordinates target,
            SiteLocation site,
            double minimumAltitudeDeg,
            DateTimeOffset below,
            DateTimeOffset above)
        {
            // Twenty halvings of a one-minute bracket: 60 s / 2^20 ≈ 57 µs, well inside
            // TransitionAccuracy.
            for (var i = 0; i < 20; i++)
            {
                var middle = below + (above - below) / 2;
                if (AltitudeDegrees(target, site, middle) >= minimumAltitudeDeg)
                {
                    above = middle;
                }
                else
                {
                    below = middle;
                }
            }

            // Return the first time the target is provably at or above the limit, so a gate built on this will be
            // satisfied rather than fractionally missed.
            return above;
        }

        private static DateTimeOffset BisectDescending(
            ObjectCoordinates target,
            SiteLocation site,
            double minimumAltitudeDeg,
            DateTimeOffset above,
            DateTimeOffset below)
        {
            for (var i = 0; i < 20; i++)
            {
                var middle = above + (below - above) / 2;
                if (AltitudeDegrees(target, site, middle) >= minimumAltitudeDeg)
                {
                    above = middle;
                }
                else
                {
                    below = middle;
                }
            }

            // Return the first time the target is provably below the limit, so a gate built on this will be satisfied
            // rather than fractionally missed.
            return below;
        }

        /// <summary>
        /// Local mean sidereal time in degrees, normalised to [0°, 360°), equal to right ascension on the local
        /// meridian.
        /// </summary>
        private static double LocalMeanSiderealTimeDegrees(SiteLocation site, DateTimeOffset whenUtc)
        {
            // Days since J2000.0.
            var days = JulianDate(whenUtc) - 2_451_545.0;
            // Linear sidereal-time approximation in days since J2000.0: 280.46061837° at the
            // epoch, gaining 360.98564736629° per solar day; east longitude is positive.
            var localSiderealDegrees = 280.46061837 + 360.98564736629 * days + site.LongitudeDeg;
            return NormalizeDegrees(localSiderealDegrees);
        }

        private static double JulianDate(DateTimeOffset whenUtc)
        {
            // The Julian date of the Unix epoch, 1970-01-01 00:00 UTC.
            const double JDAtUnixEpoch = 2_440_587.5;
            // Julian date from elapsed time since the Unix epoch, treating each day as 86,400 s.
            return JDAtUnixEpoch + (whenUtc - DateTimeOffset.UnixEpoch).TotalDays;
        }

        private static double NormalizeDegrees(double degrees)
        {
            // C# % keeps the sign of the dividend, so -30 % 360 is -30, shifted here to 330.
            var normalized = degrees % 360.0;
            return normalized < 0 ? normalized + 360.0 : normalized;
        }
    }
}
