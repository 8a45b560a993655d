namespace IxvoRia.Analysis;

/// <summary>
/// Whole-frame star detection and per-star measurement shared by the zone focus measure and the
/// backfocus check. The background is a tiled map (median and MAD σ per tile), a star is a local
/// maximum ≥ 5σ above it with some supporting pixels, and each star is measured on its own
/// annulus-subtracted flux: centroid, half-flux diameter and isophotal second moments.
/// </summary>
public static class FrameAnalysis
{
    private const int Tile = 64;
    private const int Margin = 8;
    // A fainter peak this close to a brighter one is part of its PSF or a blend: dropped.
    private const int IsolationRadius = 10;
    private const int MaxStars = 5000;
    // Same gate as the zone measure: stars more elongated than this are trails or blends.
    private const double MaxEccentricity = 0.93;
    // Fewer field stars than this can't give a field elongation.
    private const int MinFieldStars = 8;

    /// <summary>Tiled background: per-tile median level and MAD-based σ.</summary>
    public sealed class BackgroundMap
    {
        private readonly int _nx;
        private readonly float[] _bg, _sigma;

        private BackgroundMap(int nx, float[] bg, float[] sigma) { _nx = nx; _bg = bg; _sigma = sigma; }

        internal static BackgroundMap Build(float[] img, int w, int h)
        {
            int nx = (w + Tile - 1) / Tile, ny = (h + Tile - 1) / Tile;
            var bg = new float[nx * ny]; var sg = new float[nx * ny];
            var samp = new List<float>(Tile * Tile / 4);
            for (int ty = 0; ty < ny; ty++)
                for (int tx = 0; tx < nx; tx++)
                {
                    samp.Clear();
                    // Every second pixel of the tile in both axes.
                    for (int y = ty * Tile; y < Math.Min(h, (ty + 1) * Tile); y += 2)
                        for (int x = tx * Tile; x < Math.Min(w, (tx + 1) * Tile); x += 2)
                            samp.Add(img[(long) y * w + x]);
                    var a = samp.ToArray();
                    Array.Sort(a);
                    float med = a[a.Length / 2];
                    for (int i = 0; i < a.Length; i++) a[i] = Math.Abs(a[i] - med);
                    Array.Sort(a);
                    bg[ty * nx + tx] = med;
                    sg[ty * nx + tx] = Math.Max(1.4826f * a[a.Length / 2], 0.001f);
                }
            return new BackgroundMap(nx, bg, sg);
        }

        /// <summary>Background level of the tile holding pixel (x, y).</summary>
        public double LevelAt(int x, int y) => _bg[y / Tile * _nx + x / Tile];

        /// <summary>Noise σ of the tile holding pixel (x, y).</summary>
        public double SigmaAt(int x, int y) => _sigma[y / Tile * _nx + x / Tile];
    }

    /// <summary>One measured star: flux centroid, background-subtracted flux and peak, HFD and the
    /// flux-weighted second moments about the centroid.</summary>
    private readonly record struct StarMeasure(double Cx, double Cy, double Flux, double Peak, double Hfd,
        double Ixx, double Iyy, double Ixy);

    /// <summary>
    /// Detects star peaks over the whole frame. Returns their pixel positions (brightest first) and
    /// the background map that <see cref="MeasureStarPublic"/> measures them against.
    /// </summary>
    public static (List<int> Xs, List<int> Ys, BackgroundMap Map) DetectStarsPublic(float[] img, int w, int h)
    {
        var map = BackgroundMap.Build(img, w, h);
        var cands = new List<(int X, int Y, float V)>();
        for (int y = Margin; y < h - Margin; y++)
        {
            long row = (long) y * w;
            for (int x = Margin; x < w - Margin; x++)
            {
                float v = img[row + x];
                double bg = map.LevelAt(x, y), s = map.SigmaAt(x, y);
                if (v < bg + 5 * s) continue;
                if (!IsPeak(img, w, x, y, v)) continue;
                // At least 5 pixels of the 7×7 above 2.5σ: a hot pixel or a noise spike has none.
                int cnt = 0;
                double lo = bg + 2.5 * s;
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -3; dx <= 3; dx++)
                        if (img[row + (long) dy * w + x + dx] > lo) cnt++;
                if (cnt >= 5) cands.Add((x, y, v));
            }
        }
        cands.Sort((a, b) => b.V.CompareTo(a.V));
        var xs = new List<int>(); var ys = new List<int>();
        // Kept peaks are binned into IsolationRadius cells, so each test looks at 3×3 cells only.
        int gw = w / IsolationRadius + 1;
        var grid = new Dictionary<int, List<int>>();
        foreach (var c in cands)
        {
            int gx = c.X / IsolationRadius, gy = c.Y / IsolationRadius;
            bool near = false;
            for (int cy = gy - 1; cy <= gy + 1 && !near; cy++)
                for (int cx = gx - 1; cx <= gx + 1 && !near; cx++)
                    if (grid.TryGetValue(cy * gw + cx, out var cell))
                        foreach (var i in cell)
                        {
                            int dx = xs[i] - c.X, dy = ys[i] - c.Y;
                            if (dx * dx + dy * dy < IsolationRadius * IsolationRadius) { near = true; break; }
                        }
            if (near) continue;
            if (!grid.TryGetValue(gy * gw + gx, out var own)) grid[gy * gw + gx] = own = new List<int>();
            own.Add(xs.Count);
            xs.Add(c.X); ys.Add(c.Y);
            if (xs.Count >= MaxStars) break;
        }
        return (xs, ys, map);
    }

    /// <summary>
    /// Measures the star near (x, y). Returns <c>[cx, cy, flux, peak, hfd]</c> (m[4] is the
    /// half-flux diameter in pixels), or null when it sits on the edge, is too faint, too
    /// elongated or out of the HFD range.
    /// </summary>
    public static double[]? MeasureStarPublic(float[] img, BackgroundMap map, int w, int h, double x, double y)
        => MeasureStar(img, map, w, h, x, y) is { } s ? new[] { s.Cx, s.Cy, s.Flux, s.Peak, s.Hfd } : null;

    /// <summary>
    /// Field elongation of a frame for the backfocus check: b is the median tangential ellipticity
    /// of the stars outside the inner quarter of the field — positive when stars stretch along the
    /// circle around the centre (tangential), negative when they stretch along the radius (sagittal).
    /// Returns (b, median HFD, measured stars), or null with fewer than 8 usable field stars.
    /// </summary>
    public static (double B, double Fwhm, int Stars)? MeasureFieldB(ushort[] px, int w, int h)
    {
        var img = new float[px.Length];
        for (long i = 0; i < px.Length; i++) img[i] = px[i];
        var (xs, ys, map) = DetectStarsPublic(img, w, h);
        double fcx = (w - 1) / 2.0, fcy = (h - 1) / 2.0, rMax = Math.Sqrt(fcx * fcx + fcy * fcy);
        var bs = new List<double>(); var widths = new List<double>();
        for (int i = 0; i < xs.Count; i++)
        {
            if (MeasureStar(img, map, w, h, xs[i], ys[i]) is not { } s) continue;
            widths.Add(s.Hfd);
            double dx = s.Cx - fcx, dy = s.Cy - fcy, tr = s.Ixx + s.Iyy;
            // The centre has no radial direction, so its stars say nothing about the field.
            if (Math.Sqrt(dx * dx + dy * dy) < 0.25 * rMax || tr <= 0) continue;
            double e1 = (s.Ixx - s.Iyy) / tr, e2 = 2 * s.Ixy / tr, phi = Math.Atan2(dy, dx);
            bs.Add(-(e1 * Math.Cos(2 * phi) + e2 * Math.Sin(2 * phi)));
        }
        if (bs.Count < MinFieldStars) return null;
        return (Median(bs), Median(widths), widths.Count);
    }

    /// <summary>Strict maximum over the 5×5 neighbourhood; an equal neighbour earlier in raster
    /// order takes the peak, so a flat top reports once.</summary>
    private static bool IsPeak(float[] img, int w, int x, int y, float v)
    {
        for (int dy = -2; dy <= 2; dy++)
        {
            long row = (long) (y + dy) * w + x;
            for (int dx = -2; dx <= 2; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                float n = img[row + dx];
                bool earlier = dy < 0 || (dy == 0 && dx < 0);
                if (n > v || (earlier && n == v)) return false;
            }
        }
        return true;
    }

    private static StarMeasure? MeasureStar(float[] img, BackgroundMap map, int w, int h, double x0, double y0)
    {
        int ix = (int) Math.Round(x0), iy = (int) Math.Round(y0);
        if (ix < 0 || iy < 0 || ix >= w || iy >= h) return null;
        double sigma = map.SigmaAt(ix, iy), bg0 = map.LevelAt(ix, iy);
        // Footprint: walk the four axes out to the 2.5σ isophote; the ROI starts a half-width beyond it.
        int ext = 0;
        foreach (var (sx, sy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            int r = 1;
            while (r < 60 && ix + sx * r >= 0 && ix + sx * r < w && iy + sy * r >= 0 && iy + sy * r < h
                   && img[(long) (iy + sy * r) * w + ix + sx * r] > bg0 + 2.5 * sigma) r++;
            ext = Math.Max(ext, r);
        }
        int roi = Math.Clamp((int) (ext * 1.5) + 2, 8, 60);
        double cx = x0, cy = y0, hfd = 0, flux = 0, peak = 0, ixx = 0, iyy = 0, ixy = 0;
        var samp = new List<(double D2, double F)>(4 * roi * roi);
        var ann = new List<float>(512);
        for (int it = 0; it < 3; it++)
        {
            int icx = (int) Math.Round(cx), icy = (int) Math.Round(cy), m = roi + 3;
            if (icx < m || icy < m || icx >= w - m || icy >= h - m) return null;
            // Local sky: median of the ring just outside the ROI.
            ann.Clear();
            for (int dy = -m; dy <= m; dy++)
                for (int dx = -m; dx <= m; dx++)
                {
                    int d2 = dx * dx + dy * dy;
                    if (d2 > roi * roi && d2 <= m * m) ann.Add(img[(long) (icy + dy) * w + icx + dx]);
                }
            ann.Sort();
            double bg = ann.Count > 8 ? ann[ann.Count / 2] : bg0;
            double lo = 3 * sigma, sf = 0, sx = 0, sy = 0;
            peak = 0;
            for (int dy = -roi; dy <= roi; dy++)
                for (int dx = -roi; dx <= roi; dx++)
                {
                    if (dx * dx + dy * dy > roi * roi) continue;
                    double f = img[(long) (icy + dy) * w + icx + dx] - bg;
                    if (f > peak) peak = f;
                    if (f < lo) continue;
                    sf += f; sx += f * (icx + dx); sy += f * (icy + dy);
                }
            if (peak < 5 * sigma || sf <= 0) return null;
            cx = sx / sf; cy = sy / sf;
            // HFD from every ROI pixel (sky noise averages out; a threshold would cut the wings),
            // the second moments from the isophote above 3σ, which keeps the ellipse's shape.
            samp.Clear();
            ixx = iyy = ixy = 0;
            for (int dy = -roi; dy <= roi; dy++)
                for (int dx = -roi; dx <= roi; dx++)
                {
                    if (dx * dx + dy * dy > roi * roi) continue;
                    double f = img[(long) (icy + dy) * w + icx + dx] - bg;
                    double ex = icx + dx - cx, ey = icy + dy - cy;
                    samp.Add((ex * ex + ey * ey, f));
                    if (f >= lo) { ixx += f * ex * ex; iyy += f * ey * ey; ixy += f * ex * ey; }
                }
            ixx /= sf; iyy /= sf; ixy /= sf;
            samp.Sort((a, b) => a.D2.CompareTo(b.D2));
            flux = samp.Sum(s => s.F);
            if (flux <= 0) return null;
            double target = 0.5 * flux, cum = 0, r50 = 0;
            for (int i = 0; i < samp.Count; i++)
            {
                double next = cum + samp[i].F;
                if (next >= target)
                {
                    double r = Math.Sqrt(samp[i].D2), pr = i > 0 ? Math.Sqrt(samp[i - 1].D2) : 0;
                    r50 = samp[i].F > 0 ? pr + (r - pr) * (target - cum) / samp[i].F : r;
                    break;
                }
                cum = next;
            }
            hfd = 2 * r50;
            // Shrink the ROI to 1.6 HFD (≈3.8σ of a Gaussian, all but 0.1 % of its flux).
            int newRoi = Math.Min(roi, Math.Max(8, (int) Math.Ceiling(hfd * 1.6)));
            if (roi - newRoi <= 1) break;
            roi = newRoi;
        }
        double tr = ixx + iyy, det = Math.Sqrt((ixx - iyy) * (ixx - iyy) + 4 * ixy * ixy);
        double l1 = (tr + det) / 2, l2 = (tr - det) / 2;
        double ecc = l1 > 1e-9 ? Math.Sqrt(1 - Math.Max(0, l2) / l1) : 0;
        if (ecc > MaxEccentricity || hfd < 1.0 || hfd > 110) return null;
        return new StarMeasure(cx, cy, flux, peak, hfd, ixx, iyy, ixy);
    }

    private static double Median(List<double> v)
    {
        v.Sort();
        return v.Count % 2 == 1 ? v[v.Count / 2] : 0.5 * (v[v.Count / 2 - 1] + v[v.Count / 2]);
    }
}
