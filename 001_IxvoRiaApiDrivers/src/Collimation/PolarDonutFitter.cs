using System;
using System.Collections.Generic;
using System.Linq;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Donut (defocused star) geometry for collimation. Radial profiles are taken along 90..360 spokes from
/// the given center; on each spoke the outer edge of the ring and the edge of the secondary's shadow are
/// found as extrema of the profile derivative, and each edge is fit with a robust Taubin circle.
/// Error = offset between the two circle centers divided by the outer radius.
/// </summary>
public static class PolarDonutFitter
{
    public static DonutFit? Fit(ushort[] pixels, int width, int height,
        double cx, double cy, double ringRadius, double localBg, double localSigma,
    double holeCx = 0, double holeCy = 0, double holeRadius = 0) // shadow of the secondary: its center and radius (0 = half the ring radius at the given center)
    {
        if (holeRadius <= 0) { holeRadius = 0.5 * ringRadius; holeCx = cx; holeCy = cy; }
        const double DarkR = 0.40, SearchOut = 1.40, TemplateOut = 1.60;
        int nSpokes = Math.Clamp((int)(8 * ringRadius), 90, 360);
        bool saturated = false;
        var outerPts = new List<(double X, double Y)>();
        var innerPts = new List<(double X, double Y)>();

        // Два прохода: второй строит спицы из центра внешнего кольца, найденного в первом
        for (int pass = 0; pass < 2; pass++)
        {
            outerPts.Clear(); innerPts.Clear();
            int maxStep = (int)(TemplateOut * ringRadius / 0.5);
            var prof = new double[maxStep + 1];
            var tmps = new List<(double Ux, double Uy, int Dark, int OuterEnd, double MidVal, double RingVal, double Scatter, double[] Dev)>(nSpokes);

            for (int s = 0; s < nSpokes; s++)
            {
                double theta = 2 * Math.PI * s / nSpokes, cos = Math.Cos(theta), sin = Math.Sin(theta);
                int steps = 0;
                for (int k = 0; k <= maxStep; k++) // шаг 0,5 px
                {
                    double vx = cx + k * .5 * cos, vy = cy + k * .5 * sin;
                    double v = Bilinear(pixels, width, height, vx, vy);
                    if (double.IsNaN(v)) break;
                    prof[k] = v; steps = k;
                }
                // A spoke that leaves the image before three quarters of its length is dropped, so
                // stars near the frame edge lose spokes and can push the counts below the later
                // thresholds.
                if (steps < maxStep * 3 / 4) continue;
                for (int pk = 0; pk < 2; pk++) // два прохода сглаживания ядром [¼ ½ ¼]
                {
                    double prev = prof[0];
                    // The smoothing runs in place, so prev keeps the unsmoothed value of k−1;
                    // otherwise the left neighbour would already be smoothed and the kernel would
                    // lean to one side.
                    for (int k = 1; k < steps; k++) { double cur = prof[k]; prof[k] = .25 * prev + .5 * cur + .25 * prof[k + 1]; prev = cur; }
                }
                int darkEnd = (int)(DarkR * ringRadius / .5), maxK = Math.Min(steps, (int)(SearchOut * ringRadius / .5));
                if (maxK <= darkEnd + 2) continue;
                int dark = darkEnd;
                // The ring peak is searched only outside 0.40·R, so the dark centre and the shadow
                // edge can never be taken for the ring.
                for (int k = darkEnd; k <= maxK; k++) if (prof[k] > prof[dark]) dark = k;
                double ringVal = prof[dark];
                if (ringVal - localBg < 4 * localSigma) continue; // спица не дошла до кольца — ненадёжна (шум/край)
                if (ringVal >= 65500) saturated = true;
                double midVal = MedianRange(prof, (int)(1.45 * ringRadius / .5), steps); // за хвостом PSF — фон+шум
                double scatter = MedianRange(prof, 0, Math.Max(2, (int)(.3 * ringRadius / .5))); // в чёрном центре: центральный рассеянный свет + электроника
                var dev = new double[steps + 1]; // производная профиля (центральная разность)
                for (int k = 1; k < steps; k++) dev[k] = (prof[k + 1] - prof[k - 1]) / 2.0;
                tmps.Add((cos, sin, dark, steps, midVal, ringVal, scatter, dev));
            }

            // Медианный радиус внешнего края по всем спицам задаёт окно поиска на каждой спице
            var radii = new List<double>();
            foreach (var d in tmps)
            {
                if (d.RingVal - d.MidVal <= 3 * localSigma) continue;
                int imax = -1; double curv = 0;
                // This first scan uses the whole span past the peak, only to get a median radius;
                // a stray dip can win on one spoke, but the median ignores it.
                for (int k = d.Dark + 1; k < d.OuterEnd; k++) if (d.Dev[k] < curv) { curv = d.Dev[k]; imax = k; }
                double minDepth = Math.Max(.3 * localSigma, (d.RingVal - d.MidVal) / 60.0); // пик мельче ~2% контраста — шум/край
                if (imax > 0 && -curv > minDepth) radii.Add(imax);
            }
            // The return is null when fewer than half the spokes show a clear outer edge; with 90
            // spokes that means at least 45.
            if (radii.Count < nSpokes / 2) return null;
            radii.Sort();
            double medR = radii[radii.Count / 2]; // медианный радиус внешнего края по спицам (в шагах 0,5 px)

            foreach (var d in tmps)
            {
                if (d.RingVal - d.MidVal > 3 * localSigma)
                {
                    // The final search window is ±15% around the median edge, e.g. medR = 200
                    // steps (100 px) gives steps 170..230, never closer in than one step past the
                    // ring peak.
                    int a = Math.Max(d.Dark + 1, (int)(.85 * medR)), b = Math.Min(d.OuterEnd - 1, (int)(1.15 * medR));
                    int idx = -1; double curv = 0;
                    for (int k = a; k <= b; k++) if (d.Dev[k] < curv) { curv = d.Dev[k]; idx = k; } // самый крутой спад яркости — внешний край кольца
                    double minDepth = Math.Max(.3 * localSigma, (d.RingVal - d.MidVal) / 60.0); // пик мельче ~2% контраста — шум/край
                    if (idx > 0 && -curv > minDepth)
                    {
                        double r = SubpixelExtremum(d.Dev, idx);
                        outerPts.Add((cx + r * .5 * d.Ux, cy + r * .5 * d.Uy));
                    }
                }
                if (d.RingVal - d.Scatter > 3 * localSigma)
                {
                    // край тени вторички: луч пересекает заданную окружность тени, край ищется на 0.55..1.6 этого расстояния
                    double ex = holeCx - cx, ey = holeCy - cy, pr = ex * d.Ux + ey * d.Uy;
                    // Ray–circle intersection: the spoke meets the shadow circle at t = pr ±
                    // √disc; disc ≤ 0 means this spoke misses the circle, and the far crossing
                    // tEnd is used.
                    double disc = pr * pr + holeRadius * holeRadius - (ex * ex + ey * ey);
                    if (disc > 0)
                    {
                        double tEnd = pr + Math.Sqrt(disc);
                        if (tEnd > 1.0)
                        {
                            // kTo stays two steps inside the ring peak, so the rising edge of the
                            // shadow is never confused with the peak itself.
                            int kFrom = Math.Max(1, (int)(.55 * tEnd / .5)), kTo = Math.Min(d.Dark - 2, (int)(1.6 * tEnd / .5));
                            int idx = -1; double best = 0;
                            // The shadow edge is where brightness rises most steeply moving
                            // outward, hence the largest positive derivative; the outer edge is
                            // the most negative one.
                            for (int k = kFrom; k <= kTo; k++) if (d.Dev[k] > best) { best = d.Dev[k]; idx = k; }
                            double minDepth = Math.Max(.3 * localSigma, (d.RingVal - d.Scatter) / 60.0);
                            if (idx > 0 && best > minDepth)
                            {
                                double r = SubpixelExtremum(d.Dev, idx);
                                innerPts.Add((cx + r * .5 * d.Ux, cy + r * .5 * d.Uy));
                            }
                        }
                    }
                }
            }
            // Fewer shadow points are demanded than ring points (a third against a half), and this
            // check runs on both passes.
            if (outerPts.Count < nSpokes / 2 || innerPts.Count < nSpokes / 3) return null;
            var outer = RobustCircleFit(outerPts);
            if (outer == null) return null;
            // The first pass only recentres the spokes on the fitted ring; the shadow fit from
            // pass 0 is thrown away.
            if (pass == 0) { cx = outer.Value.Cx; cy = outer.Value.Cy; continue; } // второй проход — из центра внешнего кольца
            var inner = RobustCircleFit(innerPts);
            if (inner == null) return null;

            // Ошибка: смещение центра тени относительно центра внешнего кольца в долях внешнего радиуса
            var (ocx, ocy, orr, stOut, nOut) = outer.Value;
            var (icx, icy, irr, stIn, nIn) = inner.Value;
            double shift = Math.Sqrt((icx - ocx) * (icx - ocx) + (icy - ocy) * (icy - ocy));
            // The divisor is at least 1 and error is capped at 1.0, so a degenerate tiny ring
            // cannot give a huge value.
            double error = Math.Min(1.0, shift / Math.Max(1, orr));
            // Image y grows downward, so dy is negated to make 90° point up in the image.
            double angle = Math.Atan2(-(icy - ocy), icx - ocx) * 180 / Math.PI;
            if (angle < 0) angle += 360;
            // Each centre's variance is taken as 2·rms²/N (x and y share the residual), and the
            // outer and inner variances add because the two fits use separate point sets.
            double resid = Math.Sqrt(2.0 * stOut * stOut / Math.Max(1, nOut) + 2.0 * stIn * stIn / Math.Max(1, nIn));
            // The 5e-4 floor keeps Sigma from reaching zero on a perfect fit.
            double sigmaE = Math.Max(5e-4, resid / Math.Max(1, orr)); // погрешность ошибки, доля R
            return new DonutFit(
                Math.Round(ocx, 2), Math.Round(ocy, 2), Math.Round(orr, 2),
                Math.Round(icx, 2), Math.Round(icy, 2), Math.Round(irr, 2),
                Math.Round(error, 4), Math.Round(angle, 1), Math.Round(sigmaE, 4), nOut, nIn,
                Math.Round(Math.Max(stOut, stIn), 2), saturated);
            }
        return null; // unreachable: the loop either refines the center or returns
    }

    /// <summary>Субпиксельный экстремум параболы через [j−1, j, j+1] (для уже сглаженного ядром).</summary>
    private static double SubpixelExtremum(double[] d, int j)
    {
        if (j <= 0 || j >= d.Length - 1) return j;
        double denom = d[j - 1] - 2 * d[j] + d[j + 1];
        if (Math.Abs(denom) < 1e-9) return j;
        // Vertex of the parabola through three samples; it is clamped to ±0.5 so it cannot leave
        // the sample's own half-step cell.
        double delta = 0.5 * (d[j - 1] - d[j + 1]) / denom;
        return j + Math.Clamp(delta, -.5, .5);
    }

    private static double MedianRange(double[] profile, int from, int to)
    {
        // With an empty or inverted range the single value at the clamped start index is returned.
        if (to <= from) return profile[Math.Clamp(from, 0, profile.Length - 1)];
        var work = new double[to - from];
        Array.Copy(profile, from, work, 0, to - from);
        Array.Sort(work);
        return work[work.Length / 2];
    }

    private static double Bilinear(ushort[] px, int width, int height, double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        // The upper bound is width−1 and height−1 so the +1 neighbours stay in the array; points
        // on or past the last row or column count as off image.
        if (x0 < 0 || y0 < 0 || x0 >= width - 1 || y0 >= height - 1) return double.NaN;
        double fx = x - x0, fy = y - y0;
        double p00 = px[y0 * width + x0], p10 = px[y0 * width + x0 + 1], p01 = px[(y0 + 1) * width + x0], p11 = px[(y0 + 1) * width + x0 + 1];
        return p00 * (1 - fx) * (1 - fy) + p10 * fx * (1 - fy) + p01 * (1 - fx) * fy + p11 * fx * fy;
    }

    /// <summary>Robust algebraic circle fit (Taubin) with up to two rounds of dropping points whose residual exceeds 2.5·rms.</summary>
    internal static (double Cx, double Cy, double R, double Rms, int N)? RobustCircleFit(List<(double X, double Y)> points)
    {
        var pts = points;
        (double Cx, double Cy, double R)? fit = null;
        for (int iter = 0; iter < 3; iter++)
        {
            fit = TaubinFit(pts);
            if (fit == null) return null;
            var (cx, cy, r) = fit.Value;
            var resid = pts.Select(p => Math.Abs(Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)) - r)).ToList();
            double rms = Math.Sqrt(resid.Sum(r2 => r2 * r2) / resid.Count);
            // The third fit is always returned even if points were removed, so at most two pruning
            // rounds happen.
            if (iter == 2 || rms < .05) return (cx, cy, r, rms, pts.Count);
            // The threshold floor of 0.1 stops an already tight fit from discarding good points
            // over tiny residuals.
            var kept = pts.Where((_, i) => resid[i] <= 2.5 * Math.Max(.1, rms)).ToList();
            // If pruning would keep fewer than max(6, half) of the points, the current fit is kept
            // rather than trusting a thinned set.
            if (kept.Count < Math.Max(6, pts.Count / 2)) return (cx, cy, r, rms, pts.Count);
            pts = kept;
        }
        return null;
    }

    private static (double Cx, double Cy, double R)? TaubinFit(List<(double X, double Y)> pts)
    {
        int n = pts.Count;
        // Fewer than six points gives null, which the caller treats as a failed fit.
        if (n < 6) return null;
        double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
        double sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0, szz = 0;
        foreach (var (x, y) in pts)
        {
            double u = x - mx, v = y - my, z = u * u + v * v;
            sxx += u * u; syy += v * v; sxy += u * v;
            sxz += u * z; syz += v * z; szz += z * z;
        }
        sxx /= n; syy /= n; sxy /= n; sxz /= n; syz /= n; szz /= n;
        double Mz = sxx + syy;
        double cov = sxx * syy - sxy * sxy;
        // Characteristic polynomial: a3·η³ + a2·η² + a1·η + a0 = 0
        double a3 = 4.0 * Mz;
        double a2 = -3.0 * Mz * Mz - szz;
        double a1 = szz * Mz + 4.0 * cov * Mz - sxz * sxz - syz * syz - Mz * Mz * Mz;
        double a0 = sxz * sxz * syy + syz * syz * sxx - szz * cov - 2.0 * sxz * syz * sxy + Mz * Mz * cov;
        // Newton from η = 0 toward the smallest root; stops once a step no longer improves the value
        double eta = 0.0, f = a0;
        for (int i = 0; i < 20; i++)
        {
            double df = a1 + eta * (2.0 * a2 + eta * 3.0 * a3);
            if (Math.Abs(df) < 1e-12) break;
            double next = eta - f / df;
            // Iteration only moves η upward from zero; a step that goes down, stalls or turns NaN
            // stops it with the last good η.
            if (double.IsNaN(next) || next <= eta) break;
            double fNext = a0 + next * (a1 + next * (a2 + next * a3));
            if (Math.Abs(fNext) >= Math.Abs(f)) break;
            eta = next; f = fNext;
        }
        double det = 2.0 * (eta * eta - eta * Mz + cov);
        if (Math.Abs(det) < 1e-12) return null;
        double a = (sxz * (syy - eta) - syz * sxy) / det;
        double b = (syz * (sxx - eta) - sxz * sxy) / det;
        // Radius from the centred coordinates: r² = a² + b² + Mz + 2η.
        double r = Math.Sqrt(a * a + b * b + Mz + 2.0 * eta);
        return (a + mx, b + my, r);
    }
}
