namespace IxvoRia.Analysis;

public static partial class StarMetrics
{
    /// <summary>
    /// Fits an axis-aligned elliptical Gaussian <c>A·exp(−(dx²/2σx² + dy²/2σy²))</c> over the fixed
    /// background <paramref name="bg"/> to the (2·box+1)² cube around <c>(x, y)</c>. Seeded by flux
    /// moments, refined first as a round Gaussian (4 parameters, <see cref="Solve4"/>) and then with
    /// both sigmas free (5 parameters, <see cref="SolveN"/>), each by Levenberg–Marquardt with
    /// Poisson-like weights 1/(0.1·peak + signal). Returns null when the fit fails or leaves the cube.
    /// </summary>
    private static Fit? FitEllipticalGaussian(double[] img, int w, int x, int y, int box, double bg)
    {
        int side = 2 * box + 1, n = side * side;
        var u = new double[n]; var v = new double[n]; var d = new double[n]; var wt = new double[n];
        double a0 = img[(long) y * w + x] - bg;
        if (!(a0 > 0)) return null;
        double m0 = 0, mx = 0, my = 0;
        for (int k = 0, dy = -box; dy <= box; dy++)
            for (int dx = -box; dx <= box; dx++, k++)
            {
                u[k] = dx; v[k] = dy;
                d[k] = img[(long) (y + dy) * w + x + dx] - bg;
                wt[k] = 1.0 / (0.1 * a0 + Math.Max(0.0, d[k]));
                if (d[k] > 0) { m0 += d[k]; mx += d[k] * dx; my += d[k] * dy; }
            }
        mx /= m0; my /= m0;
        double mxx = 0, myy = 0;
        for (int k = 0; k < n; k++)
            if (d[k] > 0) { mxx += d[k] * (u[k] - mx) * (u[k] - mx); myy += d[k] * (v[k] - my) * (v[k] - my); }
        double s0 = Math.Clamp(Math.Sqrt(0.5 * (mxx + myy) / m0), 0.5, box);

        // Round fit: [A, x0, y0, s].
        var round = Lm(new[] { a0, 0.0, 0.0, s0 }, 4, (p, k, jac) =>
        {
            double ex = u[k] - p[1], ey = v[k] - p[2], s2 = p[3] * p[3];
            double e = Math.Exp(-(ex * ex + ey * ey) / (2 * s2)), g = p[0] * e;
            jac[0] = e; jac[1] = g * ex / s2; jac[2] = g * ey / s2; jac[3] = g * (ex * ex + ey * ey) / (s2 * p[3]);
            return g;
        }, n, d, wt, box);
        if (round == null) return null;

        // Elliptical fit: [A, x0, y0, sx, sy].
        var p5 = Lm(new[] { round[0], round[1], round[2], round[3], round[3] }, 5, (p, k, jac) =>
        {
            double ex = u[k] - p[1], ey = v[k] - p[2], sx2 = p[3] * p[3], sy2 = p[4] * p[4];
            double e = Math.Exp(-(ex * ex / (2 * sx2) + ey * ey / (2 * sy2))), g = p[0] * e;
            jac[0] = e; jac[1] = g * ex / sx2; jac[2] = g * ey / sy2;
            jac[3] = g * ex * ex / (sx2 * p[3]); jac[4] = g * ey * ey / (sy2 * p[4]);
            return g;
        }, n, d, wt, box);
        if (p5 == null) return null;

        // Relative RMS error: the unweighted residual RMS over the cube as a fraction of the amplitude.
        double ss = 0;
        for (int k = 0; k < n; k++)
        {
            double r = d[k] - Model5(p5, u[k], v[k]);
            ss += r * r;
        }
        double rel = Math.Sqrt(ss / n) / p5[0];
        return new Fit(x + p5[1], y + p5[2], Math.Max(p5[3], p5[4]), Math.Min(p5[3], p5[4]), rel, p5[0]);
    }

    private static double Model5(double[] p, double u, double v)
    {
        double ex = u - p[1], ey = v - p[2];
        return p[0] * Math.Exp(-(ex * ex / (2 * p[3] * p[3]) + ey * ey / (2 * p[4] * p[4])));
    }

    /// <summary>Model value at sample k, writing its parameter derivatives into <c>jac</c>.</summary>
    private delegate double ModelFn(double[] p, int k, double[] jac);

    /// <summary>
    /// Levenberg–Marquardt on the weighted squared residuals. Parameter 0 is the amplitude (kept
    /// positive), 1–2 the centre offset (kept inside the cube), the rest are sigmas (0.3…2·box).
    /// Returns null when the solve is singular or the result leaves those bounds.
    /// </summary>
    private static double[]? Lm(double[] p, int np, ModelFn model, int n, double[] d, double[] wt, int box)
    {
        var jac = new double[np];
        double lambda = 1e-3;
        double Chi2(double[] q)
        {
            double c = 0;
            for (int k = 0; k < n; k++) { double r = d[k] - model(q, k, jac); c += wt[k] * r * r; }
            return c;
        }
        bool InBounds(double[] q)
        {
            if (!(q[0] > 0) || Math.Abs(q[1]) > box || Math.Abs(q[2]) > box) return false;
            for (int i = 3; i < np; i++) if (!(q[i] >= 0.3 && q[i] <= 2.0 * box)) return false;
            return true;
        }
        double chi = Chi2(p);
        var jtj = new double[np * np];
        var jtr = new double[np];
        var m = new double[np * np];
        for (int iter = 0; iter < 60; iter++)
        {
            Array.Clear(jtj); Array.Clear(jtr);
            for (int k = 0; k < n; k++)
            {
                double r = d[k] - model(p, k, jac);
                for (int i = 0; i < np; i++)
                {
                    jtr[i] += wt[k] * jac[i] * r;
                    for (int j = 0; j <= i; j++) jtj[i * np + j] += wt[k] * jac[i] * jac[j];
                }
            }
            for (int i = 0; i < np; i++) for (int j = 0; j < i; j++) jtj[j * np + i] = jtj[i * np + j];
            bool improved = false;
            while (lambda < 1e10)
            {
                Array.Copy(jtj, m, m.Length);
                for (int i = 0; i < np; i++) m[i * np + i] *= 1 + lambda;
                double[] step;
                bool ok = np == 4 ? Solve4(m, jtr, out step) : SolveN(m, jtr, np, out step);
                if (!ok) return null;
                var trial = new double[np];
                for (int i = 0; i < np; i++) trial[i] = p[i] + step[i];
                double c = InBounds(trial) ? Chi2(trial) : double.MaxValue;
                if (c < chi)
                {
                    bool done = chi - c < 1e-9 * chi;
                    p = trial; chi = c; lambda = Math.Max(lambda / 10, 1e-7); improved = true;
                    if (done) return InBounds(p) ? p : null;
                    break;
                }
                lambda *= 10;
            }
            if (!improved) break;
        }
        return InBounds(p) ? p : null;
    }
}
