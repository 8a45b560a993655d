using IxvoRia.Analysis.Collimation;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Collimation analysis of one frame. The bright blobs (<see cref="DonutDetector"/>) are the
/// candidates. The "shadow" method fits each round, inner-frame blob as a donut
/// (<see cref="PolarDonutFitter"/>): the error is the offset of the secondary's shadow from the ring
/// centre, as a fraction of the ring radius. The "fieldlines" method draws a line through every
/// elongated star along its long axis; the lines meet at the optical axis, whose offset from the
/// frame centre (a fraction of the half-diagonal) is the error.
/// </summary>
public static class DonutCollimationAnalyzer
{
    // A ring smaller than this can't be fitted: the star needs more defocus.
    private const double MinRingRadius = 8;
    // Bounding boxes more elongated than this are not donuts.
    private const double MaxAspect = 1.5;
    // Stars rounder than this axis ratio carry no field-line direction.
    private const double MinLineElongation = 1.2;

    public static DonutAnalysis Analyze(ushort[] pixels, int width, int height, int maxCandidates = 14,
        string? method = null, (double X, double Y)? anchor = null)
    {
        var (blobs, bg, sigma) = DonutDetector.Find(pixels, width, height, maxCandidates);
        if (blobs.Count == 0)
            return new DonutAnalysis(null, "No star found in the frame — point at a bright star and check the exposure.", [], null, null);
        return method == "fieldlines"
            ? FieldLines(blobs, width, height)
            : Shadow(pixels, width, height, blobs, bg, sigma, anchor);
    }

    private static DonutAnalysis Shadow(ushort[] px, int w, int h, List<DonutBlob> blobs, double bg, double sigma,
        (double X, double Y)? anchor)
    {
        var cands = new List<DonutCandidate>();
        foreach (var b in blobs)
        {
            double r = Math.Max(b.W, b.H) / 2.0, aspect = Math.Max(b.W, b.H) / (double) Math.Max(1, Math.Min(b.W, b.H));
            string? reject = b.X <= 0 || b.Y <= 0 || b.X + b.W >= w || b.Y + b.H >= h ? "touches the frame edge"
                : r < MinRingRadius ? "too small — defocus more"
                : aspect > MaxAspect ? "not round"
                : null;
            if (reject != null) { cands.Add(new DonutCandidate(b.X, b.Y, b.W, b.H, false, reject, null)); continue; }
            // The blob's box ends at the 3σ isophote outside the ring; the ring's peak sits inside it.
            var fit = PolarDonutFitter.Fit(px, w, h, b.X + b.W / 2.0, b.Y + b.H / 2.0, 0.8 * r, bg, sigma);
            if (fit == null)
            {
                cands.Add(new DonutCandidate(b.X, b.Y, b.W, b.H, false, "no donut fit — is the star defocused?", null));
                continue;
            }
            var m = new CollimationMeasurement(fit.Error, fit.AngleDegrees, fit.OuterR, "shadow", fit.Sigma);
            cands.Add(new DonutCandidate(b.X, b.Y, b.W, b.H, true, null, m, RingBreak(px, w, h, fit), fit));
        }
        var valid = cands.Where(c => c.Valid).ToList();
        // Across rounds the donut nearest the previous crop centre is kept; otherwise the brightest.
        var chosen = anchor is { } a
            ? valid.MinBy(c => Math.Pow(c.X + c.W / 2.0 - a.X, 2) + Math.Pow(c.Y + c.H / 2.0 - a.Y, 2))
            : valid.FirstOrDefault();
        var target = chosen ?? cands[0];
        return new DonutAnalysis(chosen?.Measurement,
            chosen == null ? $"No measurable donut: {cands[0].RejectReason}." : null, cands, chosen, target);
    }

    /// <summary>
    /// Brightness around the ring, midway between the shadow edge and the outer edge: its faintest and
    /// brightest levels (ADU), the direction of the brightest side (degrees, y up) and the
    /// asymmetry (bright − faint) / (bright + faint).
    /// </summary>
    private static RingBreakInfo RingBreak(ushort[] px, int w, int h, DonutFit f)
    {
        const int n = 72;
        var ring = new double[n];
        double rr = (f.OuterR + f.InnerR) / 2;
        for (int i = 0; i < n; i++)
        {
            double t = 2 * Math.PI * i / n;
            int x = (int) Math.Round(f.OuterCx + rr * Math.Cos(t)), y = (int) Math.Round(f.OuterCy + rr * Math.Sin(t));
            ring[i] = x >= 0 && y >= 0 && x < w && y < h ? px[(long) y * w + x] : 0;
        }
        // 5-sample circular mean against pixel noise.
        var sm = Enumerable.Range(0, n).Select(i => Enumerable.Range(-2, 5).Average(k => ring[(i + k + n) % n])).ToArray();
        double lo = sm.Min(), hi = sm.Max();
        int imax = Array.IndexOf(sm, hi);
        double angle = (360 - 360.0 * imax / n) % 360;
        return new RingBreakInfo(lo, hi, Math.Round(angle, 1), hi + lo > 0 ? Math.Round((hi - lo) / (hi + lo), 4) : 0);
    }

    private static DonutAnalysis FieldLines(List<DonutBlob> blobs, int w, int h)
    {
        var lines = new List<FieldLine>();
        var cands = new List<DonutCandidate>();
        foreach (var b in blobs)
        {
            double tr = b.Ixx + b.Iyy, det = Math.Sqrt((b.Ixx - b.Iyy) * (b.Ixx - b.Iyy) + 4 * b.Ixy * b.Ixy);
            double l1 = (tr + det) / 2, l2 = (tr - det) / 2;
            bool elongated = l2 > 0 && Math.Sqrt(l1 / l2) >= MinLineElongation;
            cands.Add(new DonutCandidate(b.X, b.Y, b.W, b.H, elongated, elongated ? null : "round — no direction", null));
            if (!elongated) continue;
            double th = 0.5 * Math.Atan2(2 * b.Ixy, b.Ixx - b.Iyy), sx = Math.Cos(th), sy = Math.Sin(th), half = Math.Max(b.W, b.H) / 2.0;
            lines.Add(new FieldLine(b.Cx - half * sx, b.Cy - half * sy, b.Cx + half * sx, b.Cy + half * sy, sx, sy));
        }
        if (lines.Count < 3)
            return new DonutAnalysis(null, "Field lines need at least 3 elongated stars in the frame.", cands, null, cands[0]);
        // Least-squares meeting point: minimise Σ (nᵢ·(p − cᵢ))² over the lines' normals nᵢ.
        double a11 = 0, a12 = 0, a22 = 0, b1 = 0, b2 = 0;
        foreach (var l in lines)
        {
            double nx = -l.Sy, ny = l.Sx, c = nx * l.X1 + ny * l.Y1;
            a11 += nx * nx; a12 += nx * ny; a22 += ny * ny; b1 += nx * c; b2 += ny * c;
        }
        double d = a11 * a22 - a12 * a12;
        if (Math.Abs(d) < 1e-9)
            return new DonutAnalysis(null, "The field lines are parallel — no meeting point.", cands, null, cands[0]);
        double ix = (a22 * b1 - a12 * b2) / d, iy = (a11 * b2 - a12 * b1) / d;
        double ox = ix - w / 2.0, oy = iy - h / 2.0;
        double angle = Math.Atan2(-oy, ox) * 180 / Math.PI;
        if (angle < 0) angle += 360;
        var hfr = blobs.Select(b => Math.Max(b.W, b.H) / 2.0).OrderBy(v => v).ElementAt(blobs.Count / 2);
        var m = new CollimationMeasurement(Math.Round(Math.Sqrt(ox * ox + oy * oy) / (0.5 * Math.Sqrt(w * w + h * h)), 4),
            Math.Round(angle, 1), hfr, "fieldlines");
        return new DonutAnalysis(m, null, cands, null, cands[0], new FieldLinesInfo(lines, ix, iy));
    }
}
