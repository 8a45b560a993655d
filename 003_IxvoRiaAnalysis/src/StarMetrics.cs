namespace IxvoRia.Analysis;

/// <summary>
/// Star-level optical-quality metrics for a preview, from the DEBAYERED FULL image (before the
/// detail-preserving downsample that is useless for this). Scatter-aware: the preview is expected to
/// be white noise + sparse bright dots + some smear on a bright background, with foreground-star
/// counts that vary a lot frame to frame.
///
///   1. Detect candidate star peaks (local maxima above background + Nσ).
///   2. Fit an elliptical Gaussian (axis-aligned covariance model) to each candidate's 15×15 cube by
///      weighted nonlinear least squares (Levenberg–Marquardt), seeded by moments.
///   3. REJECT obvious scatter/smear — diffraction spikes, hot pixels, comets — via a quality gate:
///      hot-pixel singletons and spikes (→ peak right at the centre but buried in noise, which a cap
///      model fits with a huge noise-driven σ and high eccentricity), so the cap requires a minimum
///      amplitude vs background, a tight pixel core under the fitted ellipse, small asymmetry and an
///      acceptable fit error.
///   4. PSD = mean of star.FwhmMajor. NO perpendicular component (that isolated equipment, which the
///      UI no longer does). Eccentricity is kept as the mean over the accepted stars.
/// </summary>
public static partial class StarMetrics
{
    /// <summary>
    /// 1 sigma in pixels → FWHM in pixels: FWHM = σ × sqrt(8·ln 2) = σ × 2.3548200450309493.
    /// </summary>
    private const double SigmaToFwhm = 2.3548200450309493;

    /// <summary>
    /// Below this many accepted stars, Measure still reports the count but leaves the FWHM and
    /// eccentricity averages null, so a handful of survivors can't set the reading.
    /// </summary>
    private const int MinStarsForMetrics = 5;

    /// <summary>
    /// Minimum fitted peak amplitude above the background RMS to keep a star. Real stars in a tonemapped
    /// 1200×900 preview give amplitudes of 10–100× background RMS; spikes and hot pixels barely exceed
    /// noise, and their cap fit is both slightly extended AND has an enormous noise-driven σ, so this
    /// floor joins the σ/eccentricity caps to drop them.
    /// </summary>
    private const double MinAmplitudeSnr = 5.0;

    /// <summary>
    /// Measures the PSD of a debayered full image (single plane, row-major, w×h). The FWHM is reported in
    /// full-resolution pixels, so a 2×2-binned preview must pass <paramref name="binned2x2"/>: native
    /// binning merges 2×2 pixel blocks and sums them, so every reported PSD is exactly twice what the
    /// same star would measure at bin 1.
    /// </summary>
    public static Result Measure(double[] img, int w, int h, bool binned2x2 = false, int maxStars = 60_000)
    {
        // The product is taken as long so a large w×h can't overflow int and slip past the length
        // check. Frames under 32 pixels on a side can't hold the 8-pixel margin plus a 15×15 cube.
        if (img.Length < (long) w * h || w < 32 || h < 32) return Result.Empty;

        var (bg, sigma) = BackgroundStats(img, w, h);
        // BackgroundStats returns sigma 0 only when it sampled fewer than 16 pixels; otherwise it
        // is floored at 1e-6.
        if (sigma <= 0) return Result.Empty;
        var scale = binned2x2 ? 2.0 : 1.0;
        var stars = new List<Star>(1024);
        // Only pixels at least 4 robust sigmas above the median background become candidates.
        double thresh = bg + 4.0 * sigma;
        const int box = 7; // half-width → 15×15 cube

        // The loops keep an 8-pixel margin on the low side and box+1 on the high side, so the ±7
        // cube, the neighbour scan and the 3×3 local-max test never index outside the frame.
        for (int y = 8; y < h - box - 1; y++)
        {
            for (int x = 8; x < w - box - 1; x++)
            {
                // Stars are taken in row-major order, so when the cap is hit the accepted set
                // leans toward the top of the frame.
                if (img[(long) y * w + x] < thresh) continue;
                if (!IsLocalMax(img, w, x, y)) continue;
                // If another star lands within the 15×15 cube, this pixel is some flank of a bigger
                // star's PSF — fitting its perpendicular neighbour instead is the classic source of
                // "duplicate star" candidates with inflated eccentricity. Skip the whole blob.
                if (HasNeighbourPeak(img, w, x, y, box, thresh)) continue;
                var fit = FitEllipticalGaussian(img, w, x, y, box, bg);
                if (fit == null) continue;
                if (fit.Value.RelRmse > 0.1) continue;          // bad fit: not a clean star
                if (fit.Value.Amplitude < MinAmplitudeSnr * sigma) continue; // buried in noise: spike/hot pixel/comet in a tonemapped preview

                // Binning doubles the pixel pitch, so the fitted sigma is scaled by 2 to report
                // full-resolution pixels. For example, sigma 1.5 on a binned frame gives 2.3548 ×
                // 1.5 × 2 ≈ 7.06.
                double fwhmMaj = SigmaToFwhm * fit.Value.SigmaMajor * scale;
                double fwhmMin = SigmaToFwhm * fit.Value.SigmaMinor * scale;
                // Anything under 1.2 px is treated as a hot pixel and anything over 25 px as
                // smear; the limits apply after binning scaling.
                if (fwhmMaj < 1.2 || fwhmMaj > 25.0) continue;
                if (fwhmMin <= 0) continue;
                double ecc = fwhmMin / fwhmMaj;
                // A minor/major ratio below 0.5 (a trail or spike) is rejected. The kept ratio
                // then becomes e = sqrt(1 − r²); for example, r = 0.8 gives e = 0.6, so accepted
                // eccentricity never exceeds about 0.866.
                if (ecc < 0.5) continue;

                // Max(0, …) guards against the square root going slightly negative when the ratio
                // rounds just above 1.
                double eccentricity = Math.Sqrt(Math.Max(0.0, 1.0 - ecc * ecc));
                stars.Add(new Star(fit.Value.X, fit.Value.Y, fwhmMaj, fwhmMin, eccentricity));
            }
            // The cap is checked only after a whole row, so the count can exceed maxStars by up to
            // one row of stars.
            if (stars.Count >= maxStars) break;
        }

        // PSD across ALL surviving candidates, like NINA's "Average FWHM" / PHD2's FSM output.
        // No magnitude floor here — it was dropping real stars and inflating the PSD (small stars
        // whose images the brightness cut removed were the ones with small FWHM).
        if (stars.Count < MinStarsForMetrics)
            return new Result(stars.Count, default, default);

        // FWHM is rounded to 2 decimals and eccentricity to 3.
        return new Result(
            stars.Count,
            Math.Round(stars.Average(s => s.FwhmMajor), 2),
            Math.Round(stars.Average(s => s.Eccentricity), 3));
    }

    /// <summary>True if any pixel within ±<paramref name="box"/> of <c>(x, y)</c> (excluding the central
    /// 5×5 block itself) is a local maximum above <paramref name="threshold"/>. Catches the case where the
    /// centre pixel is a flank of a brighter neighbour's PSF.</summary>
    private static bool HasNeighbourPeak(double[] img, int w, int x, int y, int box, double threshold)
    {
        for (int dy = -box; dy <= box; dy++)
        {
            var row = (long) (y + dy) * w + x;
            for (int dx = -box; dx <= box; dx++)
            {
                // Skipping the central 5×5 keeps the candidate and its immediate plateau from
                // counting as their own neighbour.
                if (Math.Abs(dx) <= 2 && Math.Abs(dy) <= 2) continue; // own cube
                if (img[row + dx] < threshold) continue;
                if (IsLocalMax(img, w, x + dx, y + dy)) return true;
            }
        }
        return false;
    }

    private static bool IsLocalMax(double[] img, int w, int x, int y)
    {
        double c = img[(long) y * w + x];
        for (int dy = -1; dy <= 1; dy++)
        {
            var row = (long) (y + dy) * w + x;
            for (int dx = -1; dx <= 1; dx++)
                if ((dx != 0 || dy != 0) && img[row + dx] >= c) return false;
        }
        return true;
    }

    /// <summary>
    /// Gaussian elimination with partial pivoting for an N×N system. We don't include
    /// MathNet.Numerics (10+ MB of native code we'd be fighting on Apple Silicon); for a fixed, small
    /// N×N solve a 100-line Gaussian eliminator is both smaller and easier to audit.
    /// Returns false if the system is singular under pivoting.
    /// </summary>
    private static bool SolveN(Span<double> m, Span<double> rhs, int n, out double[] solution)
    {
        solution = new double[n];
        // Augmented [n × (n+1)] system, row-major.
        var a = new double[n * (n + 1)];
        for (int r = 0; r < n; r++)
        {
            for (int c = 0; c < n; c++) a[r * (n + 1) + c] = m[r * n + c];
            a[r * (n + 1) + n] = rhs[r];
        }
        for (int i = 0; i < n; i++)
        {
            // Partial pivot: bring the largest |a[i]| below the diagonal up to row i.
            int piv = i;
            for (int r = i + 1; r < n; r++)
                if (Math.Abs(a[r * (n + 1) + i]) > Math.Abs(a[piv * (n + 1) + i])) piv = r;
            // A pivot magnitude below 1e-14 is treated as singular rather than dividing by
            // near-zero.
            if (Math.Abs(a[piv * (n + 1) + i]) < 1e-14) return false;
            if (piv != i)
                for (int c = 0; c <= n; c++) (a[i * (n + 1) + c], a[piv * (n + 1) + c]) = (a[piv * (n + 1) + c], a[i * (n + 1) + c]);

            for (int r = 0; r < n; r++)
            {
                if (r == i) continue;
                double f = a[r * (n + 1) + i] / a[i * (n + 1) + i];
                if (f == 0) continue;
                for (int c = i; c <= n; c++) a[r * (n + 1) + c] -= f * a[i * (n + 1) + c];
            }
        }
        for (int i = 0; i < n; i++)
        {
            // After Gauss-Jordan elimination the matrix is diagonal, so each unknown is one
            // division.
            solution[i] = a[i * (n + 1) + n] / a[i * (n + 1) + i];
            if (!double.IsFinite(solution[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Fast 4×4 solver: the same elimination as <see cref="SolveN"/>, but with its working matrix on the
    /// stack so the inner LM loop doesn't allocate one on every iteration.
    /// </summary>
    private static bool Solve4(Span<double> m, Span<double> rhs, out double[] solution)
    {
        // Inline a 4×4 specialisation to avoid the per-iteration array → span conversion in the LM hot loop.
        solution = new double[4];
        Span<double> a = stackalloc double[4 * 5];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++) a[r * 5 + c] = m[r * 4 + c];
            a[r * 5 + 4] = rhs[r];
        }
        for (int i = 0; i < 4; i++)
        {
            int piv = i;
            for (int r = i + 1; r < 4; r++)
                if (Math.Abs(a[r * 5 + i]) > Math.Abs(a[piv * 5 + i])) piv = r;
            // This uses a looser singular threshold (1e-12) than SolveN (1e-14), so
            // near-degenerate systems fail here earlier.
            if (Math.Abs(a[piv * 5 + i]) < 1e-12) return false;
            if (piv != i)
                for (int c = 0; c < 5; c++) (a[i * 5 + c], a[piv * 5 + c]) = (a[piv * 5 + c], a[i * 5 + c]);
            for (int r = 0; r < 4; r++)
            {
                if (r == i) continue;
                double f = a[r * 5 + i] / a[i * 5 + i];
                for (int c = i; c < 5; c++) a[r * 5 + c] -= f * a[i * 5 + c];
            }
        }
        for (int i = 0; i < 4; i++)
        {
            solution[i] = a[i * 5 + 4] / a[i * 5 + i];
            if (!double.IsFinite(solution[i])) return false;
        }
        return true;
    }

    private static (double bg, double sigma) BackgroundStats(double[] img, int w, int h)
    {
        // Sampling on a stride keeps roughly 400 samples along the shorter side, bounding the sort
        // cost on large frames.
        int step = Math.Max(1, Math.Min(w, h) / 400);
        var sample = new List<double>(1 << 14);
        for (int y = 0; y < h; y += step)
            for (int x = 0; x < w; x += step)
                sample.Add(img[(long) y * w + x]);
        if (sample.Count < 16) return (0, 0);
        var a = sample.ToArray();
        Array.Sort(a);
        double median = a[a.Length / 2];
        for (int i = 0; i < a.Length; i++) a[i] = Math.Abs(a[i] - median);
        Array.Sort(a);
        // Median absolute deviation × 1.4826 estimates Gaussian sigma while ignoring bright stars.
        // For example, a MAD of 10 gives sigma ≈ 14.8.
        double sigma = 1.4826 * a[a.Length / 2];
        return (median, Math.Max(sigma, 1e-6));
    }

    /// <summary>Native 2×2 pixel-summing (matches astro's "native" binning mode): w' = w/2, each output = sum of 4 input pixels.</summary>
    public static (double[] data, int w, int h) Bin2x2(double[] img, int w, int h)
    {
        // An odd final row or column is dropped by integer division.
        int w2 = w / 2, h2 = h / 2;
        var outp = new double[w2 * h2];
        for (int y = 0; y < h2; y++)
        {
            long r0 = (long) (2 * y) * w, r1 = (long) (2 * y + 1) * w;
            for (int x = 0; x < w2; x++)
            {
                int x0 = 2 * x;
                outp[y * w2 + x] = img[r0 + x0] + img[r0 + x0 + 1] + img[r1 + x0] + img[r1 + x0 + 1];
            }
        }
        return (outp, w2, h2);
    }

    /// <summary>One accepted star's measured properties.</summary>
    public readonly record struct Star(double X, double Y, double FwhmMajor, double FwhmMinor, double Eccentricity);

    public sealed record Result(int StarCount, double? Fwhm, double? Eccentricity)
    {
        /// <summary>
        /// Empty means the frame could not be analysed at all, as distinct from a count with null
        /// averages.
        /// </summary>
        public static readonly Result Empty = new(0, null, null);
    }

    /// <summary>One fitted star: centre (image pixels), sigmas (major ≥ minor), quality, amplitude.</summary>
    private readonly record struct Fit(double X, double Y, double SigmaMajor, double SigmaMinor, double RelRmse, double Amplitude);
}
