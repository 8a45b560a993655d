using IxvoRia.Analysis;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// A shareable, downscaled grayscale render of a raw frame, for passive visual
/// inspection. Pure presentation — it never affects the capture, the timer, or
/// the decision.
/// </summary>
public static class CollimationPreviewRenderer
{
    /// <summary>
    /// Grayscale PNG of the patch [rx,ry..'+rw' and '+rh'] (padded) CLAMPED to image
    /// bounds, area-mean downscaled so its longest edge is ≤ <paramref name="maxDim"/> and
    /// global-percentile auto-stretched. A clamp near an image edge produces a
    /// non-square crop rather than drifting the requested center.
    /// </summary>
    public static CollimationPreview RenderRegion(ushort[] pixels, int width, int height, int rx, int ry, int rw, int rh, int maxDim = 480)
    {
        var (sub, sw, sh) = CropRegion(pixels, width, height, rx, ry, rw, rh);
        return Render(sub, sw, sh, maxDim);
    }

    /// <summary>
    /// Clamped region CROP with a LOCAL stretch. <paramref name="black"/>/<paramref name="white"/>
    /// are the chosen star's own analysis levels (noise floor + peak),
    /// so a faint inner disk stays visible while the hot outer ring
    /// saturates without blowing out. Same block-mean downscale as <see cref="Render"/>.
    /// </summary>
    public static CollimationPreview RenderRegionStretched(ushort[] pixels, int width, int height, int rx, int ry, int rw, int rh,
        double black, double white, int maxDim = 480)
    {
        var (sub, sw, sh) = CropRegion(pixels, width, height, rx, ry, rw, rh);
        // Step is the smallest integer block size that fits the longest edge within maxDim: 1300
        // px at 480 gives step 3 and a 433-px output.
        int step = Math.Max(1, (Math.Max(sw, sh) + maxDim - 1) / maxDim);
        // Integer division drops trailing source columns and rows that would fill only part of a
        // block.
        var dw = Math.Max(1, sw / step);
        var dh = Math.Max(1, sh / step);
        // Holding the divisor at 1 or more stops division by zero when white is not above black.
        double scale = Math.Max(1, white - black);
        using var img = new Image<L8>(dw, dh);
        for (int y = 0; y < dh; y++)
        {
            var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
            for (int x = 0; x < dw; x++)
            {
                long sum = 0; int count = 0;
                for (int yy = 0; yy < step; yy++)
                {
                    int sy = y * step + yy;
                    if (sy >= sh) break;
                    for (int xx = 0; xx < step; xx++)
                    {
                        int sx = x * step + xx;
                        if (sx >= sw) break;
                        sum += sub[sy * sw + sx];
                        count++;
                    }
                }
                double mean = count > 0 ? (double)sum / count : 0;
                // Values below black map to 0 and values above white saturate at 255, linearly
                // between.
                row[x] = new L8((byte)Math.Clamp((mean - black) / scale * 255.0, 0, 255));
            }
        }
        using var pngStream = new MemoryStream();
        img.Save(pngStream, new PngEncoder { ColorType = PngColorType.Grayscale, BitDepth = PngBitDepth.Bit8, CompressionLevel = PngCompressionLevel.DefaultCompression });
        return new CollimationPreview(dw, dh, pngStream.ToArray());
    }

    /// <summary>
    /// Pure source-pixel bounds for a candidate-centered crop
    /// (`max(24,w/2)` pad, clamped to the frame) — no mutation of the source pixels,
    /// only the source rectangle `(cx0, cy0, cw, ch)`.
    /// </summary>
    public static (int cx0, int cy0, int cw, int ch) CropBounds(int width, int height, int rx, int ry, int rw, int rh)
    {
        // Padding is at least 24 px so small candidates still show their surroundings.
        int padX = Math.Max(24, rw / 2), padY = Math.Max(24, rh / 2);
        int cx0 = Math.Max(0, rx - padX), cy0 = Math.Max(0, ry - padY);
        int cx1 = Math.Min(width, rx + rw + padX), cy1 = Math.Min(height, ry + rh + padY);
        // Width and height are at least 1 even when the rectangle lies wholly outside the frame.
        return (cx0, cy0, Math.Max(1, cx1 - cx0), Math.Max(1, cy1 - cy0));
    }

    private static (ushort[] Pixels, int Width, int Height) CropRegion(ushort[] pixels, int width, int height, int rx, int ry, int rw, int rh)
    {
        var (cx0, cy0, cw, ch) = CropBounds(width, height, rx, ry, rw, rh);
        var sub = new ushort[cw * ch];
        for (int y = 0; y < ch; y++)
            Array.Copy(pixels, (cy0 + y) * width + cx0, sub, y * cw, cw);
        return (sub, cw, ch);
    }

    public static CollimationPreview Render(ushort[] pixels, int width, int height, int maxDim = 720)
    {
        // The length check runs before any indexing, so a wrong width or height fails here and not
        // partway through.
        if (pixels.Length != width * height) throw new ArgumentException("pixel/dimension mismatch");
        int step = Math.Max(1, (Math.Max(width, height) + maxDim - 1) / maxDim);
        var dw = Math.Max(1, width / step);
        var dh = Math.Max(1, height / step);

        // Pass 1: per-display-pixel AREA MEAN of the raw 16-bit pixels over
        // each step×step block, counting only in-bounds pixels (sum/count).
        var px16 = new float[dw * dh];
        for (int y = 0; y < dh; y++)
            for (int x = 0; x < dw; x++)
            {
                long sum = 0; int count = 0;
                for (int yy = 0; yy < step; yy++)
                {
                    int sy = y * step + yy;
                    if (sy >= height) break;
                    for (int xx = 0; xx < step; xx++)
                    {
                        int sx = x * step + xx;
                        if (sx >= width) break;
                        sum += pixels[sy * width + sx];
                        count++;
                    }
                }
                px16[y * dw + x] = count > 0 ? (float)sum / count : 0f;
            }

        // Pass 2: GLOBAL-PERCENTILE levels (2% / 98%) describing the whole
        // tile's intensity distribution.
        var sorted = (float[])px16.Clone();
        // The index is clamped to the array bounds, so p = 0.98 on 1000 samples reads index 979.
        float Pct(double p) => sorted[(int)Math.Clamp(p * (sorted.Length - 1), 0, sorted.Length - 1)];
        // The local function reads sorted only when called, so sorting it here still comes before
        // the percentile lookups.
        Array.Sort(sorted);
        var lo = Pct(0.02);
        var hi = Pct(0.98);
        // Sky-subtracted floor: locate the sky mode from a 256-bin histogram of
        // [lo,hi], then put the black point at mode + 4σ.
        var (mode, sigma) = SkyBump(sorted, lo, hi);
        // The black point sits 4σ above the sky mode, so most background noise renders pure black.
        var full = mode + 4f * sigma;
        // White is the 99.9th percentile, at least 1 above black, so only the brightest 0.1% clip.
        var low = Math.Max(full + 1f, Pct(0.999));   // bright cores SATURATE at white
        var range = Math.Max(1f, low - full);
        var px = new byte[dw * dh];
        for (int i = 0; i < px16.Length; i++)
        {
            // gamma < 1 lifts the faint donut mode off the sky background
            var t = Math.Pow(Math.Clamp((px16[i] - full) / range, 0f, 1f), 0.9);
            px[i] = (byte)Math.Clamp(t * 255.0, 0, 255);
        }
        // 8-bit grayscale PNG.
        using var img = new Image<L8>(dw, dh);
        for (int y = 0; y < dh; y++)
        {
            var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
            for (int x = 0; x < dw; x++)
            {
                row[x] = new L8(px[y * dw + x]);
            }
        }

        using var ms = new MemoryStream();
        img.Save(ms, new PngEncoder { ColorType = PngColorType.Grayscale, BitDepth = PngBitDepth.Bit8, CompressionLevel = PngCompressionLevel.DefaultCompression });
        return new CollimationPreview(dw, dh, ms.ToArray());
    }

    /// <summary>
    /// Sky-bump levels for the display stretch: histogram the tile's [lo,hi]
    /// global-percentile band → robust mode (most-populated bin) → HWHM from the
    /// lower shoulder (the signal-heavy upper shoulder biases it wide) → σ = HWHM/1.177.
    /// </summary>
    private static (float Mode, float Sigma) SkyBump(float[] sorted, float lo, float hi)
    {
        // Span is at least 1 so a flat tile (lo == hi) does not divide by zero.
        float span = Math.Max(1f, hi - lo);
        float BinVal(int p) => lo + (p + 0.5f) / 256f * span;
        var bins = new int[256];
        foreach (var vv in sorted)
        {
            if (vv < lo || vv > hi) continue;
            // Scaling by 255 instead of 256 puts the top value hi into bin 255 rather than past
            // the last bin.
            var b = (int)((vv - lo) / span * 255f);
            bins[Math.Clamp(b, 0, 255)]++;
        }
        int peakBin = 0;
        // A strict greater-than keeps the lowest bin on a tie.
        for (int b = 0, best = 0; b < 256; b++)
            if (bins[b] > best) { best = bins[b]; peakBin = b; }
        var mode = BinVal(peakBin);
        var halfFloor = bins[peakBin] / 2;
        int below = peakBin;
        while (below > 0 && bins[below] > halfFloor) below--;
        var hwhm = Math.Max(mode - BinVal(below), span / 256f);   // ≥1 bin
        // Sigma is held between one bin width and a quarter of the span, so a narrow or broken
        // histogram cannot collapse or blow up the stretch.
        var sigma = Math.Clamp(hwhm / 1.177f, span / 256f, span / 4f);
        return (mode, sigma);
    }
}
