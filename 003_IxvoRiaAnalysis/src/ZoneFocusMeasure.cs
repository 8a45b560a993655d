using SkiaSharp;

namespace IxvoRia.Analysis;

/// <summary>
/// Zone-based focus measurement (§6.5). Splits the chip into a 5-zone grid
/// (4 corners + centre at 20% of each axis) and measures the median HFD of the
/// detected stars in each zone.
///
/// Per-star measurement: centroid on background-subtracted flux, half-flux
/// radius r50 from the cumulative radial flux, HFD = 2×r50, sky background
/// from the median of an annulus around the star.
/// </summary>
public static class ZoneFocusMeasure
{
    public static readonly string[] ZoneNames = new[] { "top-left", "top-right", "centre", "bottom-left", "bottom-right" };
    public const int ZoneCount = 5;
    // A zone with fewer measurable stars has no defensible median and is
    // dropped: it would drag the V-curve fit toward a wrong position.
    private const int MinStarsPerZone = 4;
    // Stars more elongated than this are rejected individually.
    private const double MaxEccentricity = 0.93;

    /// <summary>Per-star reading: normalised position within its zone (0–1), measured HFD (pixels) and marker radius.</summary>
    /// <remarks>
    /// Create a new <see cref="T:IxvoRia.Analysis.ZoneFocusMeasure.ZoneStar" /> record.
    /// </remarks>
    public record ZoneStar(double X, double Y, double Fwhm, double R = 0.02);

    /// <summary>
    /// Per-zone measurement record — the zone's median HFD (null when too few
    /// stars), every measured star, and an optional base64 JPEG preview.
    /// </summary>
    public record ZoneDetail(double? MedianFwhm, List<ZoneStar> Stars, string PreviewJpegB64);

    private record struct Comp(double Cx, double Cy, double Ext, double Flux);

    /// <summary>
    /// ushort[] convenience overload for the live focus run — the pixels are
    /// converted once. Returns each zone's median FWHM (pixels) or
    /// null when the zone yielded fewer than MinStarsPerZone usable stars.
    /// </summary>
    public static double?[] Measure(ushort[] pixels, int w, int h)
    {
        var f = new float[pixels.Length];
        for (long i = 0; i < pixels.Length; i++) f[i] = pixels[i];
        return Measure(f, w, h);
    }

    /// <summary>
    /// Detects stars over the whole frame, assigns each to the zone it falls
    /// in and returns each zone's median FWHM, or null below MinStarsPerZone.
    /// </summary>
    public static double?[] Measure(float[] img, int w, int h)
    {
        var (xs, ys, map) = FrameAnalysis.DetectStarsPublic(img, w, h);
        // A zone is 20% of each axis, truncated. For example, w = 6000 gives zw = 1200. The corner
        // zones sit flush against the edges, and the centre zone is offset by (w − zw)/2.
        int zw = (int)(w * 0.2), zh = (int)(h * 0.2);
        var zones = new[] { (0, 0), (w - zw, 0), ((w - zw) / 2, (h - zh) / 2), (0, h - zh), (w - zw, h - zh) };
        var perZone = new List<double>[ZoneCount];
        for (int z = 0; z < ZoneCount; z++) perZone[z] = new List<double>();

        for (int i = 0; i < xs.Count; i++)
        {
            int zone = -1;
            for (int z = 0; z < ZoneCount; z++)
            {
                // The zones do not overlap, because each spans 20% of an axis. A star outside all
                // five is ignored. The break keeps a star counted once.
                if (xs[i] >= zones[z].Item1 && xs[i] < zones[z].Item1 + zw &&
                    ys[i] >= zones[z].Item2 && ys[i] < zones[z].Item2 + zh)
                {
                    zone = z;
                    break;
                }
            }
            if (zone < 0) continue;
            var m = FrameAnalysis.MeasureStarPublic(img, map, w, h, xs[i], ys[i]);
            // m[4] is the measured width this path takes the median of.
            if (m != null) perZone[zone].Add(m[4]);
        }

        var result = new double?[ZoneCount];
        for (int z = 0; z < ZoneCount; z++)
        {
            if (perZone[z].Count < MinStarsPerZone)
            {
                result[z] = null;
                continue;
            }
            perZone[z].Sort();
            var list = perZone[z];
            // For an even count the median is the mean of the two middle values, so four stars at
            // 3, 4, 5, 9 give 4.5.
            result[z] = list.Count % 2 == 1
                ? list[list.Count / 2]
                : 0.5 * (list[list.Count / 2 - 1] + list[list.Count / 2]);
        }
        return result;
    }

    /// <summary>
    /// Full per-zone measurement: median HFD plus every measured star's
    /// normalised position, for the elevation heat map (§6.1.4).
    /// </summary>
    /// <remarks>
    /// Threshold on the 3×3 mean → flood-fill connected components
    /// (4-connectivity, drop those within the extent of a brighter
    /// component) → zone MAD noise + annulus background → centroid on
    /// background-subtracted flux → half-flux radius at 50%.
    /// </remarks>
    public static ZoneDetail[] MeasureDetailed(ushort[] pixels, int w, int h, bool withJpeg)
    {
        var f = new float[pixels.Length];
        for (long i = 0; i < pixels.Length; i++) f[i] = pixels[i];
        return MeasureDetailed(f, w, h, withJpeg);
    }

    public static ZoneDetail[] MeasureDetailed(float[] img, int w, int h, bool withJpeg)
    {
        int zw = (int)(w * 0.2), zh = (int)(h * 0.2);
        var zones = new[] { (0, 0), (w - zw, 0), ((w - zw) / 2, (h - zh) / 2), (0, h - zh), (w - zw, h - zh) };
        var result = new ZoneDetail[ZoneCount];

        for (int z = 0; z < ZoneCount; z++)
        {
            var (med, sigma) = ZoneStats(img, w, zones[z].Item1, zones[z].Item2, zw, zh);
            // Connected components: the star blob is one component. Brightest
            // first so an extended/overlapping pair keeps its true core.
            var comps = Components(img, w, zones[z].Item1, zones[z].Item2, zw, zh, med, sigma);
            comps.Sort((a, b) => b.Flux.CompareTo(a.Flux));
            var kept = new List<Comp>();
            foreach (var c in comps)
            {
                // Components are visited brightest first. A fainter one is dropped if its centroid
                // lies within 0.7 × mean extent + 6 px of one already kept. This removes fragments
                // and halo pieces of a bright star. For example, two components with extents 10
                // and 20 give a radius of 16.5 px.
                if (!kept.Any(m => { double dx = c.Cx - m.Cx, dy = c.Cy - m.Cy,
                    r = 0.7 * (c.Ext + m.Ext) / 2 + 6; return dx * dx + dy * dy < r * r; }))
                    kept.Add(c);
                // At most 300 components are kept per zone, which bounds the per-star fit cost in
                // a dense field.
                if (kept.Count >= 300) break;
            }
            var stars = new List<ZoneStar>();
            var fwhms = new List<double>();
            var seenStars = new List<(double cx, double cy, double hfd)>();
            foreach (var c in kept)
            {
                // ROI from the component extent, clamped to 12–60 px.
                var res = MeasureHfd(img, w, h, c.Cx, c.Cy, Math.Clamp((int)(c.Ext * 0.9), 12, 60), med, sigma,
                        out _, out _);
                if (res is { } hs)
                {
                    var cx = hs.cx; var cy = hs.cy; var hfd = hs.hfd;
                    // This is a second dedup on the fitted centroids. Two components can converge
                    // on the same star during the fit. The radius is 0.6 × the larger HFD + 3 px,
                    // and the first, brighter fit wins.
                    if (seenStars.Any(s => { double dx = cx - s.cx, dy = cy - s.cy,
                        r = 0.6 * Math.Max(hfd, s.hfd) + 3; return dx * dx + dy * dy < r * r; })) continue;
                    seenStars.Add((cx, cy, hfd));
                    fwhms.Add(hfd);
                    stars.Add(new ZoneStar(
                        (cx - zones[z].Item1) / (double)zw,
                        (cy - zones[z].Item2) / (double)zh,
                        Math.Round(hfd, 1),
                        // renderer marker size tracks measured PSF; cap keeps
                        // a saturated/wide blob from covering the whole zone
                        Math.Clamp(hfd * 0.75 / zw, 0.008, 0.45)));
                }
            }
            // Outer gate: after per-star ecc+HFD, drop any surviving star
            // whose HFD is more than 2 SD from the zone's own mean.
            // A blended double/triple can slip MaxEccentricity and measures
            // well above the true HFD.
            // Gate only fires with ≥8 survivors (a 4–7 row has noisy SD and
            // is left alone). The median recomputes from whatever survives.
            if (fwhms.Count >= 8)
            {
                double mean = fwhms.Average();
                // This uses the population SD, dividing by N. The sd > 0.01 test skips the gate
                // when all HFDs are practically equal. If the 2σ cut would leave fewer than
                // MinStarsPerZone, the gate is abandoned and the full set is kept.
                double sd = Math.Sqrt(fwhms.Sum(v => (v - mean) * (v - mean)) / fwhms.Count);
                if (sd > 0.01)
                {
                    var keepIdx = Enumerable.Range(0, fwhms.Count)
                        .Where(i => Math.Abs(fwhms[i] - mean) <= 2.0 * sd).ToList();
                    if (keepIdx.Count >= MinStarsPerZone)
                    {
                        // stars and fwhms are filtered with the same index list. They stay
                        // parallel because both were appended together and seenStars dedup skipped
                        // them together.
                        stars = keepIdx.Select(i => stars[i]).ToList();
                        fwhms = keepIdx.Select(i => fwhms[i]).ToList();
                    }
                }
            }
            double? medVal = null;
            if (fwhms.Count >= MinStarsPerZone)
            {
                fwhms.Sort();
                medVal = fwhms.Count % 2 == 1
                    ? fwhms[fwhms.Count / 2]
                    : 0.5 * (fwhms[fwhms.Count / 2 - 1] + fwhms[fwhms.Count / 2]);
            }
            string? preview = withJpeg ? RenderZoneCrop(img, w, zones[z].Item1, zones[z].Item2, zw, zh) : null;
            result[z] = new ZoneDetail(medVal, stars, preview);
        }
        return result;
    }

    /// <summary>
    /// Flood-fill connected components (4-neighbour) over a 3×3-mean
    /// threshold mask, 1.2σ above the zone background. Returns components
    /// with flux-weighted centroid, bounding-box extent and total
    /// background-subtracted flux.
    /// </summary>
    private static List<Comp> Components(float[] img, int w, int x0, int y0,
        int zw, int zh, double med, double sigma)
    {
        var mask = new bool[zw * zh];
        float thr = (float)(med + 1.2 * sigma);
        // 3×3 mean: unresolved cores between close/faint stars stay together
        // instead of fragmenting.
        for (int y = 0; y < zh; y++)
            for (int x = 0; x < zw; x++)
            {
                float s = 0; int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y + dy;
                    if (yy < 0 || yy >= zh) continue;
                    long row = (long)(y0 + yy) * w + x0;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx;
                        if (xx < 0 || xx >= zw) continue;
                        s += img[row + xx]; n++;
                    }
                }
                // The mask threshold is low, 1.2σ. The 3×3 mean suppresses single-pixel noise
                // enough to let faint wings join their core.
                mask[y * zw + x] = s / n > thr;
            }
        var comps = new List<Comp>();
        var seen = new bool[zw * zh];
        var stack = new Stack<int>();
        for (int start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || seen[start]) continue;
            stack.Push(start); seen[start] = true;
            int minx = int.MaxValue, maxx = int.MinValue, miny = int.MaxValue, maxy = int.MinValue;
            double sumx = 0, sumy = 0, sumf = 0;
            int count = 0;
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                int yy = i / zw, xx = i % zw;
                count++;
                // Pixels are clamped at the zone median before weighting. Sub-background pixels in
                // the mask then cannot pull the centroid or make the flux negative.
                double v = Math.Max(0.0, img[(long)(y0 + yy) * w + (x0 + xx)] - med);
                sumf += v; sumx += v * xx; sumy += v * yy;
                if (xx < minx) minx = xx; if (xx > maxx) maxx = xx;
                if (yy < miny) miny = yy; if (yy > maxy) maxy = yy;
                // This uses 4-connectivity over zone-local indices. The xx checks stop a left or
                // right step from wrapping onto the adjacent row. Vertical steps off the zone are
                // caught by the bounds test.
                foreach (var ni in new[] { i - 1, i + 1, i - zw, i + zw })
                {
                    if (ni < 0 || ni >= mask.Length) continue;
                    if (ni == i - 1 && xx == 0) continue;
                    if (ni == i + 1 && xx == zw - 1) continue;
                    if (mask[ni] && !seen[ni]) { seen[ni] = true; stack.Push(ni); }
                }
            }
            // Fewer than 5 pixels, or no positive flux, means a hot pixel or a noise speck.
            if (count < 5 || sumf <= 0) continue;         // hot pixel / noise
            double ext = Math.Max(maxx - minx + 1, maxy - miny + 1);
            // Extent is the larger bounding-box side. Anything over 120 px is treated as a streak
            // or a nebula edge, not a star.
            if (ext > 120) continue;                      // a streak, not a star
            comps.Add(new Comp(x0 + sumx / sumf, y0 + sumy / sumf, ext, sumf));
        }
        return comps;
    }

    /// <summary>Per-star fit: flux centroid + half-flux HFD (ROI shrinks with width, up to 3 iterations). Returns (cx, cy, hfdPx) or null.</summary>
    private static (double cx, double cy, double hfd)? MeasureHfd(float[] img, int w, int h,
        double cx0, double cy0, int roi0, double med, double sigma,
        out double eccOut, out string? reject)
    {
        eccOut = 0; reject = null;
        double cx = cx0, cy = cy0;
        double hfd = 0, ecc = 0;
        int roi = Math.Clamp(roi0, 8, 60);
        var ann = new List<float>(512);
        var samp = new List<(double d2, double f)>(256);
        for (int it = 0; it < 3; it++)
        {
            int icx = (int)Math.Round(cx), icy = (int)Math.Round(cy);
            int m = roi + 4;
            // The annulus reaches out to roi + 4, so the centre must be at least that far from
            // every frame edge. Otherwise the row reads would run past the image. The fallback of
            // the median when the ring holds 8 pixels or fewer only matters when the ROI is
            // already small.
            if (icx < m || icy < m || icx >= w - m || icy >= h - m) { reject = "edge"; return null; }
            ann.Clear();
            for (int dy = -m; dy <= m; dy++)
            {
                long row = (long)(icy + dy) * w + icx;
                for (int dx = -m; dx <= m; dx++)
                {
                    int d2 = dx * dx + dy * dy;
                    if (d2 > roi * roi && d2 <= m * m) ann.Add(img[row + dx]);
                }
            }
            // Robust sky background: median of the annulus.
            double bgSub = med;                           // zone median = robust fallback
            if (ann.Count > 8)
            {
                // Sorting the annulus is what makes its middle element the median. Taking the
                // median rather than the mean keeps a neighbouring star that falls inside the ring
                // from lifting the sky level.
                ann.Sort();
                bgSub = ann[ann.Count / 2];
            }
            double lo = 3.0 * sigma;                       // background-subtracted: threshold only
            double sumF = 0, sumXF = 0, sumYF = 0;
            int nAbove = 0;
            double maxBg = 0;
            for (int dy = -roi; dy <= roi; dy++)
            {
                long row = (long)(icy + dy) * w + icx;
                for (int dx = -roi; dx <= roi; dx++)
                {
                    if (dx * dx + dy * dy > roi * roi) continue;
                    double f = img[row + dx] - bgSub;
                    if (f > maxBg) maxBg = f;
                    if (f < lo) continue;
                    sumF += f; sumXF += f * (icx + dx); sumYF += f * (icy + dy);
                    nAbove++;
                }
            }
            // This needs at least 5 pixels at 3σ or more, summed flux of at least 40σ and a peak
            // of at least 6σ over the annulus sky. For example, with σ = 10 that means a peak of
            // 60 and a summed flux of 400. A faint bump that passes the component mask but fails
            // any of these is rejected as "low-support".
            if (nAbove < 5 || sumF < 40 * sigma || maxBg < 6 * sigma) { reject = "low-support"; return null; }
            // The centroid is recomputed on every pass. The next pass re-centres the ROI and the
            // annulus on it, so a starting point off the flux peak converges within the three
            // passes.
            cx = sumXF / sumF; cy = sumYF / sumF;
            samp.Clear();
            double cxx = 0, cyy = 0, cxy = 0;
            for (int dy = -roi; dy <= roi; dy++)
            {
                long row = (long)(icy + dy) * w + icx;
                for (int dx = -roi; dx <= roi; dx++)
                {
                    if (dx * dx + dy * dy > roi * roi) continue;
                    double f = img[row + dx] - bgSub;
                    if (f < lo) continue;
                    double ex = (icx + dx) - cx, ey = (icy + dy) - cy;
                    samp.Add((ex * ex + ey * ey, f));
                    cxx += f * ex * ex; cyy += f * ey * ey; cxy += f * ex * ey;
                }
            }
            if (samp.Count == 0) { reject = "no-samples"; return null; }
            samp.Sort((a, b) => a.d2.CompareTo(b.d2));
            double total = samp.Sum(v => v.f);
            double target = 0.5 * total, cum = 0;
            // rMax is only a fallback. If no sample reaches half of the total, HFD stays at 0.5
            // and is then rejected by the hfd-range gate.
            double rMax = 0.25;
            // Linear inverse over the radial cumulative flux curve: the radius
            // at which half the total flux is enclosed, interpolated between
            // the two samples that straddle it.
            for (int si = 0; si < samp.Count; si++)
            {
                double nextCum = cum + samp[si].f;
                if (nextCum >= target)
                {
                    double ringR = Math.Sqrt(samp[si].d2);
                    double prevR = si > 0 ? Math.Sqrt(samp[si - 1].d2) : 0;
                    // This interpolates linearly inside the sample that crosses half the flux. For
                    // example, if the previous sample is at r = 2, this one at r = 3 with f = 100,
                    // and 40 more flux is still needed, then r50 = 2 + 1 × 40/100 = 2.4, so HFD =
                    // 4.8.
                    rMax = samp[si].f > 0
                        ? prevR + (ringR - prevR) * (target - cum) / samp[si].f
                        : ringR;
                    break;
                }
                cum = nextCum;
            }
            hfd = 2.0 * rMax;
            double n = total;
            double mxx = cxx / n, myy = cyy / n, mxy = cxy / n;
            double tr = mxx + myy;
            // These are the eigenvalues of the flux-weighted second-moment matrix. Eccentricity is
            // √(1 − λmin/λmax): a round star gives 0 and a line gives 1. The gate is
            // MaxEccentricity = 0.93, which is roughly a 2.7:1 axis ratio.
            double det = Math.Sqrt((mxx - myy) * (mxx - myy) + 4 * mxy * mxy);
            double lo2 = (tr + det) / 2, lo1 = (tr - det) / 2;
            ecc = lo2 > 1e-9 ? Math.Sqrt(1 - Math.Max(0, lo1) / lo2) : 0;
            // The ROI shrinks to 1.6 × HFD, with a floor of 8 px, and never grows. This stops sky
            // noise in a ROI that was too large from inflating the half-flux radius. For example,
            // with roi = 30 and HFD = 5, the new roi is 8.
            int newRoi = Math.Min(roi, Math.Max(8, (int)Math.Ceiling(hfd * 1.6)));
            // The loop stops once the ROI would shrink by only 0 or 1 px, because a further pass
            // would change almost nothing.
            if (roi - newRoi <= 1) break;
            roi = newRoi;
        }
        eccOut = ecc;
        if (ecc > MaxEccentricity) { reject = "elongated"; return null; }
        if (hfd < 1.0 || hfd > 110) { reject = "hfd-range"; return null; }
        return (cx, cy, hfd);
    }

    /// <summary>
    /// Zone background level and noise: subsample the zone (every 4th pixel),
    /// then median and MAD-based sigma. Robust to a bright star filling part
    /// of the zone.
    /// </summary>
    private static (double med, double sigma) ZoneStats(float[] img, int w,
        int x0, int y0, int zw, int zh)
    {
        var samp = new List<float>(8192);
        for (int y = 0; y < zh; y += 4)
            for (int x = 0; x < zw; x += 4)
                samp.Add(img[(long)(y0 + y) * w + x0 + x]);
        var a = samp.ToArray();
        Array.Sort(a);
        // The upper middle element is used for an even count, with no averaging.
        float med = a[a.Length / 2];
        for (int i = 0; i < a.Length; i++) a[i] = Math.Abs(a[i] - med);
        Array.Sort(a);
        // 1.4826 × MAD estimates σ for Gaussian noise. The 0.001 floor keeps a flat or clipped
        // zone from producing zero thresholds. Sampling every 4th pixel in both axes uses about
        // 1/16 of the zone.
        double mad = Math.Max(1.4826 * a[a.Length / 2], 0.001);
        return (med, mad);
    }

    /// <summary>
    /// Peak detection: the 3×3 mean must exceed median + (5/3)·σ and be the
    /// maximum of its 5×5 neighbourhood, with at least 5 pixels above
    /// median + 2.5·σ within ±3 px. Up to 300 candidates, brightest first.
    /// </summary>
    private static List<(int x, int y)> DetectPeaksGuider(float[] img, int w, int x0, int y0, int zw, int zh, double med, double sigma)
    {
        // 3x3 mean map (zone-local)
        var mean3 = new float[zw * zh];
        for (int y = 0; y < zh; y++)
            for (int x = 0; x < zw; x++)
            {
                float s = 0; int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y + dy;
                    if (yy < 0 || yy >= zh) continue;
                    long row = (long)(y0 + yy) * w + x0;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx;
                        if (xx < 0 || xx >= zw) continue;
                        s += img[row + xx]; n++;
                    }
                }
                mean3[y * zw + x] = s / n;
            }
        // Averaging 3×3 divides the noise σ by 3. So μ + 5σ/3 on the mean map is the same as μ +
        // 5σ per pixel.
        double thr = med + 5.0 * sigma / 3.0;             // peak threshold (μ+5σ in 3x3 mean terms)
        double lo = med + 2.5 * sigma;                     // per-pixel support floor (μ+2.5σ)
        var cands = new List<(int x, int y, float peak)>();
        // An 8 px margin keeps the 5×5 max test and the ±3 px support window inside the zone.
        for (int y = 8; y < zh - 8; y++)
            for (int x = 8; x < zw - 8; x++)
            {
                float v = mean3[y * zw + x];
                if (v < thr) continue;
                bool isMax = true;
                for (int dy = -2; dy <= 2 && isMax; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        // A strictly greater test lets equal neighbours on a flat-topped or
                        // saturated core each report a peak.
                        if (mean3[(y + dy) * zw + (x + dx)] > v) { isMax = false; break; }
                    }
                if (!isMax) continue;
                int cnt = 0;
                for (int dy = -3; dy <= 3; dy++)
                {
                    long row = (long)(y0 + y + dy) * w + x0 + x;
                    for (int dx = -3; dx <= 3; dx++)
                        if (img[row + dx] > lo) cnt++;
                }
                if (cnt < 5) continue;
                cands.Add((x0 + x, y0 + y, v));
            }
        return cands.OrderByDescending(c => c.peak).Take(300).Select(c => (c.x, c.y)).ToList();
    }

    /// <summary>Flood-fill blob extraction (§A.2-family): connected bright pixels above the zone background. Catches the faint stars a local-max detector misses.</summary>
    private static List<(double cx, double cy, double ext)> DetectBlobs(float[] img, int w, int h, int x0, int y0, int zw, int zh)
    {
        var stars = new List<(double cx, double cy, double ext)>();
        try
        {
            var samp = new List<float>(8192);
            for (int y = 0; y < zh; y += 4)
                for (int x = 0; x < zw; x += 4)
                    samp.Add(img[(long)(y0 + y) * w + x0 + x]);
            var srt = samp.ToArray(); Array.Sort(srt);
            float med = srt[srt.Length / 2];
            for (int i = 0; i < srt.Length; i++) srt[i] = Math.Abs(srt[i] - med);
            Array.Sort(srt);
            float sd = Math.Max(1.4826f * srt[srt.Length / 2], 0.001f);
            var mask = new bool[zw * zh];
            float thr = med + 1.2f * sd;
            for (int y = 0; y < zh; y++)
                for (int x = 0; x < zw; x++)
                {
                    float s = 0; int n = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int yy = y + dy;
                        if (yy < 0 || yy >= zh) continue;
                        long row = (long)(y0 + yy) * w + x0;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int xx = x + dx;
                            if (xx < 0 || xx >= zw) continue;
                            s += img[row + xx]; n++;
                        }
                    }
                    mask[y * zw + x] = s / n > thr;
                }
            var seen = new bool[zw * zh];
            // Blobs must have between 25 pixels and 1/6 of the zone area. Their extent must be
            // between 6 and 100 px, and at most 40 are returned.
            int minPix = 25, maxPix = (zw * zh) / 6;
            var stack = new Stack<int>();
            for (int start = 0; start < mask.Length; start++)
            {
                if (!mask[start] || seen[start]) continue;
                stack.Push(start); seen[start] = true;
                int minx = int.MaxValue, maxx = int.MinValue, miny = int.MaxValue, maxy = int.MinValue;
                long sumx = 0, sumy = 0;
                int count = 0;
                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    int yy = i / zw, xx = i % zw;
                    count++;
                    sumx += xx; sumy += yy;
                    if (xx < minx) minx = xx; if (xx > maxx) maxx = xx;
                    if (yy < miny) miny = yy; if (yy > maxy) maxy = yy;
                    foreach (var ni in new[] { i - 1, i + 1, i - zw, i + zw })
                    {
                        if (ni < 0 || ni >= mask.Length) continue;
                        if (ni == i - 1 && xx == 0) continue;
                        if (ni == i + 1 && xx == zw - 1) continue;
                        if (mask[ni] && !seen[ni]) { seen[ni] = true; stack.Push(ni); }
                    }
                }
                if (count < minPix || count > maxPix) continue;
                double ext = Math.Max(maxx - minx + 1, maxy - miny + 1);
                if (ext > 100 || ext < 6) continue;
                stars.Add((x0 + (double)sumx / count, y0 + (double)sumy / count, ext));
                if (stars.Count >= 40) break;
            }
        }
        catch
        {
            // Fall back to however many blobs were found.
        }
        return stars;
    }

    /// <summary>
    /// Downscale the zone to a ~320 px wide greyscale JPEG (SkiaSharp) for
    /// the UI's zone preview. No softening and no dither (both would fake
    /// stars / smear them).
    /// </summary>
    private static unsafe string? RenderZoneCrop(float[] img, int w, int x0, int y0, int zw, int zh)
    {
        try
        {
            // Integer decimation keeps the preview about 320 px wide, or the full width for a zone
            // narrower than 640. It takes plain point samples, with no averaging.
            int stride = Math.Max(1, zw / 320);             // ~320px-wide preview
            int ow = zw / stride, oh = zh / stride;
            // Robust windowing: the median is sky; black point at
            // median + 1.5×MAD, white point at the 99.9th percentile or at
            // least 20×MAD above black.
            var samp = new List<float>(ow * oh);
            for (int y = 0; y < oh; y++)
                for (int x = 0; x < ow; x++)
                    samp.Add(img[(long)(y0 + y * stride) * w + x0 + x * stride]);
            var srt = samp.ToArray();
            Array.Sort(srt);
            float skyMed = srt[(int)(0.5 * (srt.Length - 1))];
            // The spread is the 75th percentile minus the median, scaled by 1.48. This is a quick
            // upper-quartile estimate, not a true MAD.
            float mad = Math.Abs(srt[(int)(0.75 * (srt.Length - 1))] - skyMed) * 1.48f;
            float lo = skyMed + Math.Max(1.5f * mad, 0.001f);
            // The white point is at least 20 × spread above black. This stops a starless zone from
            // being stretched into pure noise.
            float hi = Math.Max(
                srt[(int)(0.999 * (srt.Length - 1))],
                lo + 20f * mad);
            double span = Math.Max(hi - lo, 1e-6);
            using var bmp = new SKBitmap(ow, oh, SKColorType.Gray8, SKAlphaType.Opaque);
            var px = (byte*)bmp.GetPixels();
            for (int y = 0; y < oh; y++)
            {
                for (int x = 0; x < ow; x++)
                {
                    double t = (img[(long)(y0 + y * stride) * w + x0 + x * stride] - lo) / span;
                    if (t < 0) t = 0; if (t > 1) t = 1;
                    // t is clamped to 0–1 before scaling, so the byte cast never wraps.
                    px[y * ow + x] = (byte)(255 * t);
                }
            }
            using var img2 = SKImage.FromBitmap(bmp);
            using var data = img2.Encode(SKEncodedImageFormat.Jpeg, 78);
            return Convert.ToBase64String(data.ToArray());
        }
        catch
        {
            // Diagnostic JPEG is niceness — never take the zone result with it.
            return null;
        }
    }

    /// <summary>
    /// Diagnostic verdict for one detected connected component: position,
    /// extent, whether it was accepted or the gate that rejected it,
    /// eccentricity and HFD.
    /// </summary>
    /// <remarks>
    /// Create a new <see cref="T:IxvoRia.Analysis.ZoneFocusMeasure.CompDiag" /> record.
    /// </remarks>
    public record CompDiag(double Cx, double Cy, double Ext,
        bool Accepted, string Reason, double Ecc, double Hfd);

    /// <summary>
    /// DIAGNOSTIC TOOL — the same per-zone component detection and HFD
    /// measurement as MeasureDetailed, but every component is returned with
    /// its verdict (accepted, or the gate that rejected it) together with an
    /// annotated JPEG of the zone (base64).
    /// </summary>
    public static (string TableTsv, List<CompDiag> Comps)[] MeasureDiagnostic(ushort[] pixels, int w, int h)
    {
        var imgD = new float[pixels.Length];
        for (long i = 0; i < pixels.Length; i++) imgD[i] = pixels[i];
        int zw = (int)(w * 0.2), zh = (int)(h * 0.2);
        var zones = new[] { (0, 0), (w - zw, 0), ((w - zw) / 2, (h - zh) / 2), (0, h - zh), (w - zw, h - zh) };
        var outZones = new (string table, List<CompDiag> comps)[ZoneCount];
        for (int z = 0; z < ZoneCount; z++)
        {
            var (med, sigma) = ZoneStats(imgD, w, zones[z].Item1, zones[z].Item2, zw, zh);
            var comps = Components(imgD, w, zones[z].Item1, zones[z].Item2, zw, zh, med, sigma);
            comps.Sort((a, b) => b.Flux.CompareTo(a.Flux));
            var kept = new List<Comp>();
            foreach (var c in comps)
            {
                if (!kept.Any(m =>
                {
                    double dx = c.Cx - m.Cx, dy = c.Cy - m.Cy,
                           r = 0.7 * (c.Ext + m.Ext) / 2 + 6;
                    return dx * dx + dy * dy < r * r;
                })) kept.Add(c);
                if (kept.Count >= 300) break;
            }
            var comp = new List<CompDiag>();
            foreach (var c in kept)
            {
                // Same fit as MeasureDetailed; the reject reason is kept.
                var hs = MeasureHfd(imgD, w, h, c.Cx, c.Cy,
                    Math.Clamp((int)(c.Ext * 0.9), 12, 60), med, sigma,
                    out double ecc, out string? reject);
                if (hs is { } hv)
                    comp.Add(new CompDiag(hv.cx, hv.cy, c.Ext, true, "ok", ecc, hv.hfd));
                else
                    comp.Add(new CompDiag(c.Cx, c.Cy, c.Ext, false, reject ?? "?", ecc, 0));
            }
            outZones[z] = (RenderZoneDiagnostic(imgD, w, zones[z].Item1, zones[z].Item2, zw, zh, comp), comp);
        }
        return outZones;
    }

    /// <summary>
    /// The zone for the diagnostic: its own ~640 px wide preview with green
    /// rings around accepted components and red rings around rejected ones.
    /// </summary>
    private static unsafe string? RenderZoneDiagnostic(float[] img, int w,
        int x0, int y0, int zw, int zh, List<CompDiag> comps)
    {
        try
        {
            int stride = Math.Max(1, zw / 640);
            int ow = zw / stride, oh = zh / stride;
            var samp = new List<float>(ow * oh);
            for (int y = 0; y < oh; y++)
                for (int x = 0; x < ow; x++)
                    samp.Add(img[(long)(y0 + y * stride) * w + x0 + x * stride]);
            var srt = samp.ToArray();
            Array.Sort(srt);
            float skyMed = srt[(int)(0.5 * (srt.Length - 1))];
            float mad = Math.Abs(srt[(int)(0.75 * (srt.Length - 1))] - skyMed) * 1.48f;
            float lo = skyMed + Math.Max(1.5f * mad, 0.001f);
            float hi = Math.Max(srt[(int)(0.999 * (srt.Length - 1))], lo + 20f * mad);
            double span = Math.Max(hi - lo, 1e-6);
            using var output = new SKBitmap(ow, oh, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(output))
            {
                using (var disp = new SKBitmap(ow, oh, SKColorType.Gray8, SKAlphaType.Opaque))
                {
                    var px = (byte*)disp.GetPixels();
                    for (int y = 0; y < oh; y++)
                        for (int x = 0; x < ow; x++)
                        {
                            double t = (img[(long)(y0 + y * stride) * w + x0 + x * stride] - lo) / span;
                            if (t < 0) t = 0; if (t > 1) t = 1;
                            px[y * ow + x] = (byte)(255 * t);
                        }
                    canvas.DrawBitmap(disp, 0, 0);
                }
                using var acceptPaint = new SKPaint { Color = new SKColor(80, 255, 120), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
                using var rejectPaint = new SKPaint { Color = new SKColor(255, 70, 70), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
                foreach (var c in comps)
                {
                    // Centroids are in frame pixels. They are shifted to the zone origin and
                    // divided by stride to land on the preview. Rings are at least 4 px so small
                    // stars stay visible.
                    float pcx = (float)((c.Cx - x0) / stride), pcy = (float)((c.Cy - y0) / stride);
                    float r = Math.Max(4, (float)(c.Ext / stride / 2));
                    canvas.DrawCircle(pcx, pcy, r, c.Accepted ? acceptPaint : rejectPaint);
                }
            }
            using var image = SKImage.FromBitmap(output);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 82);
            return Convert.ToBase64String(data.ToArray());
        }
        catch
        {
            return null; // niceness, never fails the result
        }
    }
}
