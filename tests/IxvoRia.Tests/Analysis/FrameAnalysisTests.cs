using IxvoRia.Analysis;

namespace IxvoRia.Tests.Analysis;

/// <summary>The frame analysis of 003 on star fields drawn here: Gaussian stars on a noisy sky.</summary>
public class FrameAnalysisTests
{
    private const double Sky = 1000, Noise = 5;

    /// <summary>Draws Gaussian stars (x, y, σ along θ, σ across θ, θ) on a sky with Gaussian noise.</summary>
    private static double[] Draw(int w, int h, IEnumerable<(double X, double Y, double Sa, double Sb, double Theta)> stars, int seed = 1)
    {
        var rnd = new Random(seed);
        var img = new double[w * h];
        for (int i = 0; i < img.Length; i++)
            img[i] = Sky + Noise * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
        foreach (var (sx, sy, sa, sb, th) in stars)
        {
            double c = Math.Cos(th), s = Math.Sin(th), amp = 3000 + 1000 * rnd.NextDouble();
            for (int y = (int)sy - 15; y <= (int)sy + 15; y++)
                for (int x = (int)sx - 15; x <= (int)sx + 15; x++)
                {
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    double dx = x - sx, dy = y - sy, a = dx * c + dy * s, b = -dx * s + dy * c;
                    img[y * w + x] += amp * Math.Exp(-(a * a / (2 * sa * sa) + b * b / (2 * sb * sb)));
                }
        }
        return img;
    }

    /// <summary>A grid of round stars every 25 px, σ given per position.</summary>
    private static List<(double, double, double, double, double)> Grid(int w, int h, Func<double, double, double> sigma)
    {
        var list = new List<(double, double, double, double, double)>();
        for (double y = 20.3; y < h - 20; y += 25)
            for (double x = 20.6; x < w - 20; x += 25)
                list.Add((x, y, sigma(x, y), sigma(x, y), 0));
        return list;
    }

    [Fact]
    public void StarMetrics_counts_the_drawn_stars_and_reads_their_fwhm()
    {
        var stars = Grid(400, 300, (_, _) => 2.0);
        var img = Draw(400, 300, stars);

        var r = StarMetrics.Measure(img, 400, 300);

        Assert.Equal(stars.Count, r.StarCount);
        Assert.InRange(r.Fwhm!.Value, 2.0 * 2.3548 - 0.1, 2.0 * 2.3548 + 0.1);
        Assert.InRange(r.Eccentricity!.Value, 0, 0.25);
        // The 2×2-binned frame reports full-resolution pixels again.
        var (b, bw, bh) = StarMetrics.Bin2x2(img, 400, 300);
        Assert.InRange(StarMetrics.Measure(b, bw, bh, binned2x2: true).Fwhm!.Value, 4.2, 5.6);
    }

    [Fact]
    public void ZoneFocusMeasure_gives_each_zone_the_width_of_its_own_stars()
    {
        // Tilted field: σ grows from 1.5 on the left edge to 2.5 on the right.
        const int w = 800, h = 500;
        var img = Draw(w, h, Grid(w, h, (x, _) => 1.5 + x / w));
        var f = img.Select(v => (float)v).ToArray();

        var medians = ZoneFocusMeasure.Measure(f, w, h);
        var detail = ZoneFocusMeasure.MeasureDetailed(f, w, h, withJpeg: false);

        // Zone centres: x = 80 (left), 720 (right), 400 (centre); HFD of a Gaussian = 2.3548 σ.
        var expected = new[] { 80.0, 720, 400, 80, 720 }.Select(x => 2.3548 * (1.5 + x / w)).ToArray();
        for (int z = 0; z < ZoneFocusMeasure.ZoneCount; z++)
        {
            Assert.InRange(medians[z]!.Value, expected[z] * 0.93, expected[z] * 1.07);
            Assert.InRange(detail[z].MedianFwhm!.Value, expected[z] * 0.9, expected[z] * 1.07);
            Assert.True(detail[z].Stars.Count >= 4);
        }
        Assert.True(medians[1] > medians[2] && medians[2] > medians[0]);
    }

    [Fact]
    public void VCurveFit_registers_each_zone_at_its_drawn_vertex()
    {
        // Hyperbolic V-curves sampled every 10 steps, vertices off the sample grid.
        var vertices = new[] { 1123.0, 1141.5, 1130.0, 1108.0, 1152.0 };
        var zones = vertices.Select(c => (IReadOnlyList<(double X, double Y)>)Enumerable.Range(0, 25)
            .Select(i => 1000.0 + 10 * i).Select(x => (x, Math.Sqrt(2.5 * 2.5 + Math.Pow((x - c) / 12, 2)))).ToList()).ToArray();

        var tau = VCurveFit.Register(zones, minSamples: 5)!;

        for (int z = 1; z < 5; z++)
            Assert.InRange(tau[z] - tau[0], vertices[z] - vertices[0] - 1, vertices[z] - vertices[0] + 1);
        // One zone short of samples: no registration.
        zones[3] = zones[3].Take(4).ToList();
        Assert.Null(VCurveFit.Register(zones, minSamples: 5));
    }

    [Theory]
    [InlineData(Math.PI / 2, 1)]   // stretched along the circle round the centre: tangential, b > 0
    [InlineData(0.0, -1)]          // stretched along the radius: sagittal, b < 0
    public void MeasureFieldB_signs_tangential_and_sagittal_elongation(double turn, int sign)
    {
        const int w = 800, h = 600;
        var stars = Grid(w, h, (_, _) => 0).Select(s =>
        {
            var (x, y, _, _, _) = s;
            return (x, y, 2.6, 1.8, Math.Atan2(y - (h - 1) / 2.0, x - (w - 1) / 2.0) + turn);
        }).ToList();
        var img = Draw(w, h, stars).Select(v => (ushort)Math.Clamp(v, 0, 65535)).ToArray();

        var m = FrameAnalysis.MeasureFieldB(img, w, h);

        Assert.NotNull(m);
        Assert.InRange(m.Value.B * sign, 0.15, 0.5);
        Assert.True(m.Value.Stars > 100);
    }
}
