namespace IxvoRia.Api.Services;

using IxvoRia.Api.Models;

/// <summary>
/// Pure helpers for bucket-membership tolerance math + best-band selection. No
/// dependencies; split out so unit tests can exercise the geometry without spinning
/// up the full BucketId service surface.
/// </summary>
public static class TemperatureBucketing
{
    /// <summary>
    /// Symmetric straddle reach around a bucket's average: a bucket avg of A with
    /// tolerance T covers exactly the integer range [A - T, A + T]. A member
    /// reading at A + Δ shifts the computed mean to (A + A + Δ) / 2 = A + Δ/2 —
    /// still within T whenever Δ ≤ 2T. Max total spread = 2T, and the band IS
    /// the membership check.
    /// </summary>
    public static int MaxSpread(int tolerance) => 2 * tolerance;

    /// <summary>
    /// The candidate seeds both min and max, so an empty member list always fits (spread 0) and a
    /// negative tolerance rejects everything.
    /// </summary>
    public static bool Fits(IEnumerable<int> memberTemps, int candidate, int tolerance)
    {
        var min = candidate;
        var max = candidate;
        foreach (var t in memberTemps)
        {
            if (t < min) min = t;
            if (t > max) max = t;
        }
        return max - min <= MaxSpread(tolerance);
    }

    /// <summary>
    /// Integer average of member temps, midpoints rounded away from zero. Matches the
    /// value bucketing/backfill writes into <c>BucketId</c>.
    /// </summary>
    public static int Average(IReadOnlyCollection<int> temps)
        => (int)Math.Round(temps.Average(), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Picks the best matching band out of <paramref name="candidates"/> for a photo
    /// at <paramref name="temp"/>. A candidate matches only if every existing member
    /// plus this photo's temp fits inside MaxSpread. Ties broken by distance to
    /// candidate's current avg, then by member count, then by id — stable across
    /// calls so the same photo always lands in the same band.
    /// </summary>
    public static PhotoBucket? SelectBand(IEnumerable<PhotoBucket> candidates, int temp, int tolerance)
    {
        PhotoBucket? best = null;
        var bestDist = double.MaxValue;
        var bestSize = -1;
        foreach (var c in candidates)
        {
            var memberTemps = MemberTemps(c);
            if (!Fits(memberTemps, temp, tolerance)) continue;

            // An empty band scores distance 0, so it beats any populated band unless that band's
            // average equals the photo's temperature exactly.
            var avg = memberTemps.Count > 0
                ? (double)memberTemps.Average()
                : temp;
            var dist = Math.Abs(avg - temp);
            // Example: members 10 and 14 with candidate 12 give distance 0; between equal
            // distances the larger band wins, and between equal sizes the smaller Id wins.
            if (dist < bestDist
                || (dist == bestDist && memberTemps.Count > bestSize)
                || (dist == bestDist && memberTemps.Count == bestSize
                    && (best is null || c.Id.CompareTo(best.Id) < 0)))
            {
                best = c;
                bestDist = dist;
                bestSize = memberTemps.Count;
            }
        }
        return best;
    }

    /// <summary>
    /// Photos without a temperature are ignored, so they neither widen the spread nor shift the
    /// average.
    /// </summary>
    private static List<int> MemberTemps(PhotoBucket b)
        => b.Photos.Where(p => p.Temperature.HasValue)
                   .Select(p => p.Temperature!.Value)
                   .ToList();
}
