namespace IxvoRia.Analysis;

/// <summary>
/// Recovers the focus travel offset between panels that are NOT at the same absolute coordinate
/// (left-expedition focuser pairs A↔C, B↔D). Same-expedition panels are compared directly; cross-pair
/// panels differ by a constant offset only because both the focuser travel origin and the v1 position
/// reference are coarse — so an offset between five points per pair is an estimation, refined below.
///
/// Model: the V-curve of panel i after a travel offset τ_i is sampled at known positions, so fit one
/// MASTER curve m(p) jointly over all panels of a board with each panel shifted by its τ:
/// Σ_pts (y − m(x − τ))² / y².
/// The per-panel shape differs by geometry/lens only (4.7% + scatter) so shifts are searched per panel
/// and refined by alternating with the master, iterating to a fixed point (<0.25 click).
/// </summary>
public static class VCurveFit
{
    /// <summary>
    /// Shifts (one per zone, same order, panel n's coordinate is <c>start + step·n</c>) so the shifted
    /// clouds are one master curve; reference = zone 0. Returns <c>null</c> when any zone has fewer than
    /// <paramref name="minSamples"/> usable points (a partial run can't be registered and must stay unoffset).
    /// </summary>
    public static double[]? Register(IReadOnlyList<(double X, double Y)>[] zones, int minSamples = 5)
    {
        // Non-positive and NaN Y values are dropped because the error weights divide by y².
        var clouds = zones.Select(z => z.Where(p => p.Y > 0 && !double.IsNaN(p.Y)).ToArray()).ToArray();
        if (clouds.Any(z => z.Length < minSamples)) return null;
        // Seed each panel's shift at the position of its lowest sample.
        var tau = clouds.Select(z => z.MinBy(p => p.Y).X).ToArray();

        // The loop runs at most 12 alternations; if it hasn't converged by then, the last shifts
        // are returned as they stand.
        for (int pass = 0; pass < 12; pass++)
        {
            // Shifted-cloud master: pool every panel's shifted points; the master at a position is a
            // 1/y²-weighted local linear fit of the pooled points within ±10 (or the 5 nearest).
            var cloud = new List<(double X, double Y)>();
            for (int z = 0; z < clouds.Length; z++)
                foreach (var (cx, cy) in clouds[z]) cloud.Add((cx - tau[z], cy));
            cloud.Sort((a, b) => a.X.CompareTo(b.X));
            // The master value is the intercept of a 1/y²-weighted line through nearby pooled
            // points, so low (in-focus) samples dominate the fit.
            double Master(double cy)
            {
                var near = cloud.Where(p => Math.Abs(p.X - cy) <= 10).ToArray();
                // A window with fewer than 3 points can't support a line, so the 5 nearest points
                // are used instead.
                if (near.Length < 3)
                    near = cloud.OrderBy(p => Math.Abs(p.X - cy)).Take(5).ToArray();
                double s0 = 0, s1 = 0, s2 = 0, t0 = 0, t1 = 0;
                foreach (var (px, py) in near)
                {
                    double w = 1 / (py * py), dx = px - cy;
                    s0 += w; s1 += w * dx; s2 += w * dx * dx;
                    t0 += w * py; t1 += w * dx * py;
                }
                double det = s0 * s2 - s1 * s1;
                // When all neighbours share one X, the slope is undefined, and the weighted mean
                // of Y is used.
                if (Math.Abs(det) < 1e-12) return t0 / s0;
                double k = (s0 * t1 - s1 * t0) / det;
                return (t0 - k * s1) / s0;
            }
            // Refine each shift against that master by a grid search of ±25 in 0.5 steps around the
            // current value.
            var newTau = new double[clouds.Length];
            double maxD = 0;
            for (int z = 0; z < clouds.Length; z++)
            {
                double best = tau[z];
                double bestE = double.MaxValue;
                // The ±25 search in 0.5 steps costs 101 master evaluations per sample per pass.
                // The shift can move at most 25 per pass.
                for (double t = tau[z] - 25; t <= tau[z] + 25; t += 0.5)
                {
                    double s = 0;
                    // Residuals are divided by y², making the error relative, so the high wings of
                    // the V don't outweigh the minimum.
                    foreach (var (cx, cy) in clouds[z]) { var e = cy - Master(cx - t); s += e * e / (cy * cy); }
                    if (s < bestE) { bestE = s; best = t; }
                }
                newTau[z] = best;
                maxD = Math.Max(maxD, Math.Abs(best - tau[z]));
            }
            tau = newTau;
            // The loop stops once no shift moved by 0.25 or more in a pass. No shift is
            // renormalised to zone 0 here.
            if (maxD < 0.25) break;
        }
        return tau;
    }
}
