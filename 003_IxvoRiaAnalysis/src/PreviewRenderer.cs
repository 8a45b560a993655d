/*
 * Turns a float image into a downsampled, asinh-stretched grayscale JPEG returned as base64, with
 * overlays drawn on top. The overlays are a shaded field and arrow when tilt blur exceeds 0.15,
 * median FWHM labels in a 3×3 grid, and a north/east compass when the header's CD matrix can be
 * inverted. Render does the stretch and all the drawing. DrawLabel centres text on a point.
 * NorthEast inverts the CD matrix using values parsed by Num. Any exception inside Render yields
 * null instead of an image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SkiaSharp;

namespace IxvoRia.Analysis;

/// <summary>
/// FITS preview with the diagnostic overlays baked in: FWHM mosaic,
/// north/east compass (WCS), tilt axis (when significant).
/// </summary>
internal static class PreviewRenderer
{
    public static unsafe string? Render(float[] img, int w, int h, Dictionary<string, string> hdr,
        double[] X, double[] Y, double[] FW, double[] cf2, double tiltAng, double tiltBlur, double? scale)
    {
        try
        {
            // 1600px preview target.
            int ds = Math.Max(1, (int)Math.Round(w / 1600.0));
            int pw = (w + ds - 1) / ds, ph = (h + ds - 1) / ds;

            // Percentile stretch over a subsample.
            var samp = new List<float>(200_000);
            long n = (long)w * h;
            // Spreads about 200,000 samples over the whole image, taking every pixel when there
            // are fewer; an empty image leaves sArr empty, the index below throws, and Render
            // returns null.
            long step = Math.Max(1, n / 200_000);
            for (long i = 0; i < n; i += step) samp.Add(img[i]);
            var sArr = samp.ToArray();
            Array.Sort(sArr);
            // Black point at the 25th percentile, white at the 99.9th; den is floored at 1e-6 so a
            // flat image cannot divide by zero.
            float lo = sArr[(int)(0.25 * (sArr.Length - 1))];
            double den = Math.Max(sArr[(int)(0.999 * (sArr.Length - 1))] - lo, 1e-6);
            double asinhQ = Math.Asinh(12);

            using var preview = new SKBitmap(pw, ph, SKColorType.Rgba8888, SKAlphaType.Opaque);
            var px = (byte*)preview.GetPixels();
            for (int yy = 0; yy < ph; yy++)
            {
                // Nearest-neighbour sampling: each preview pixel takes the top-left source pixel
                // of its block, clamped to the last row and column.
                long srcRow = (long)Math.Min(yy * ds, h - 1) * w;
                for (int xx = 0; xx < pw; xx++)
                {
                    double t = Math.Clamp((img[srcRow + Math.Min(xx * ds, w - 1)] - lo) / den, 0, 1);
                    // asinh(12t)/asinh(12) keeps 0→0 and 1→1 but lifts faint values, e.g. t=0.1
                    // gives 1.016/3.18 ≈ 0.32, so v=81.
                    byte v = (byte)(255.0 * Math.Asinh(t * 12) / asinhQ);
                    long i = ((long)yy * pw + xx) * 4;
                    px[i] = v; px[i + 1] = v; px[i + 2] = v; px[i + 3] = 255;
                }
            }

            using var surface = SKSurface.Create(new SKImageInfo(pw, ph));
            var canvas = surface.Canvas;
            canvas.DrawBitmap(preview, 0, 0);
            // Multiply a source coordinate by sx or sy to get preview pixels; the grid loops below
            // divide by them to go back.
            float sx = (float)pw / w, sy = (float)ph / h;

            // ---- Tip/tilt quadrant field ----
            if (tiltBlur > 0.15)
            {
                // Half the image diagonal, so offsets from the centre normalise to at most 1 at
                // the corners.
                double pitchPx = Math.Sqrt(w * (double)w / 4 + h * (double)h / 4);
                using var quad = new SKPaint();
                // First pass finds the largest |linear term| over the 24-px grid so the second
                // pass scales a2 into [-1,1]; the 1e-9 start avoids dividing by zero when both
                // coefficients are zero.
                double amax = 1e-9;
                for (int gy = 0; gy < ph; gy += 24)
                    for (int gx = 0; gx < pw; gx += 24)
                    {
                        double rx = (gx / sx - w / 2.0) / pitchPx, ry = (gy / sy - h / 2.0) / pitchPx;
                        amax = Math.Max(amax, Math.Abs(cf2[1] * rx + cf2[2] * ry));
                    }
                for (int gy = 0; gy < ph; gy += 24)
                    for (int gx = 0; gx < pw; gx += 24)
                    {
                        double rx = (gx / sx - w / 2.0) / pitchPx, ry = (gy / sy - h / 2.0) / pitchPx;
                        double a2 = (cf2[1] * rx + cf2[2] * ry) / amax;
                        byte r, g3, b3;
                        // Positive a2 shades toward red, with green and blue falling from 192 at
                        // a2=0 to 96 at a2=1; negative a2 mirrors this toward blue, and alpha 77
                        // keeps the image visible.
                        if (a2 >= 0) { r = 0xB2; g3 = (byte)(96 * (1 - a2) + 96); b3 = (byte)(96 * (1 - a2) + 96); }
                        else { r = (byte)(96 * (1 + a2) + 96); g3 = (byte)(96 * (1 + a2) + 96); b3 = 0xB2; }
                        quad.Color = new SKColor(r, g3, b3, 77);
                        canvas.DrawRect(gx, gy, 24, 24, quad);
                    }
                float cx0 = pw / 2f, cy0 = ph / 2f;
                float len = 0.22f * Math.Min(pw, ph);
                // The arrow is 22% of the shorter preview side at tiltAng degrees from +x; because
                // screen y grows downward, positive angles turn clockwise.
                float en = (float)Math.Cos(tiltAng * Math.PI / 180) * len;
                float et = (float)Math.Sin(tiltAng * Math.PI / 180) * len;
                using var ax = new SKPaint { Color = SKColors.Magenta, StrokeWidth = 3.5f,
                    Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
                canvas.DrawLine(cx0, cy0, cx0 + en, cy0 + et, ax);
                float ang = (float)Math.Atan2(et, en);
                // Two 14-px strokes at ±2.6 rad from the shaft direction fold back into the
                // arrowhead.
                foreach (float da in new[] { 2.6f, -2.6f })   // arrowhead
                    canvas.DrawLine(cx0 + en, cy0 + et,
                        cx0 + en + 14 * (float)Math.Cos(ang + da), cy0 + et + 14 * (float)Math.Sin(ang + da), ax);
                DrawLabel(canvas, "soft side", cx0 + en * 1.15f, cy0 + et * 1.15f, SKColors.Magenta, 15, bold: true);
            }

            // ---- FWHM mosaic: median FWHM per cell ----
            for (int by = 0; by < 3; by++)
                for (int bx = 0; bx < 3; bx++)
                {
                    var cell = new List<double>();
                    for (int j = 0; j < X.Length; j++)
                        if (X[j] >= bx * w / 3.0 && X[j] < (bx + 1) * w / 3.0 &&
                            Y[j] >= by * h / 3.0 && Y[j] < (by + 1) * h / 3.0)
                            cell.Add(FW[j]);
                    // Cells with fewer than 6 stars stay unlabelled; for even counts the upper
                    // middle value is taken as the median.
                    if (cell.Count < 6) continue;
                    cell.Sort();
                    double med = cell[cell.Count / 2];
                    string txt = scale is double s ? (med * s).ToString("F1") + "″" : med.ToString("F2") + "px";
                    DrawLabel(canvas, txt, (bx + 0.5f) * pw / 3f, (by + 0.5f) * ph / 3f,
                        SKColors.White, 14, boxed: true);
                }

            // ---- Compass: north / east from WCS CD matrix ----
            var (nDir, eDir) = NorthEast(hdr);
            if (nDir is { } nCol && eDir is { } eCol)
            {
                // The compass sits near the top-right, with arms 5% of the preview width and
                // labels at 1.3× the arm length.
                float cx0 = pw * 0.92f, cy0 = ph * 0.10f, len = 0.05f * pw;
                using var paint = new SKPaint { Color = SKColors.Cyan, StrokeWidth = 2f,
                    Style = SKPaintStyle.Stroke, IsAntialias = true };
                foreach (var (dir, col) in new[] { (nCol, "N"), (eCol, "E") })
                {
                    var (dx, dy) = dir;
                    canvas.DrawLine(cx0, cy0, cx0 + (float)dx * len, cy0 + (float)dy * len, paint);
                    DrawLabel(canvas, col, cx0 + (float)dx * len * 1.3f, cy0 + (float)dy * len * 1.3f,
                        SKColors.Cyan, 13);
                }
            }

            using var image = surface.Snapshot();
            // JPEG quality 82.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 82);
            return Convert.ToBase64String(data.ToArray());
        }
        catch
        {
            return null;   // preview is decoration, not truth
        }
    }

    /// <summary>
    /// Centres text horizontally on x and roughly vertically on y, using the font size as the
    /// height; boxed adds a translucent black rounded rectangle padded by 5 px sideways and 4 px
    /// vertically.
    /// </summary>
    private static void DrawLabel(SKCanvas canvas, string text, float x, float y, SKColor color,
        float size, bool bold = false, bool boxed = false)
    {
        using var font = new SKFont(SKTypeface.Default, size) { Embolden = bold };
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        float w = font.MeasureText(text, out _);
        if (boxed)
        {
            using var bg = new SKPaint { Color = new SKColor(0, 0, 0, 140), IsAntialias = true };
            canvas.DrawRoundRect(x - w / 2 - 5, y - size / 2 - 4, w + 10, size + 8, 4, 4, bg);
        }
        canvas.DrawText(text, x - w / 2, y + size / 2 - 2, font, paint);
    }

    /// <summary>
    /// North/east unit vectors in detector pixel space, or nulls when the CD matrix
    /// is missing or singular.
    /// </summary>
    private static ((double dx, double dy)?, (double dx, double dy)?) NorthEast(Dictionary<string, string> hdr)
    {
        // CD * [x,y]^T maps detector step -> (RA,Dec) step; northward step = (0,1).
        if (Num(hdr, "CD1_1") is not double cd11 || Num(hdr, "CD1_2") is not double cd12 ||
            Num(hdr, "CD2_1") is not double cd21 || Num(hdr, "CD2_2") is not double cd22)
            return (null, null);
        // Solve CD * n = [0,1] and CD * e = [1,0] (n = north, e = east, in detector px).
        double det = cd11 * cd22 - cd12 * cd21;
        if (Math.Abs(det) < 1e-18) return (null, null);
        // Columns of CD⁻¹: CD⁻¹·[0,1] = [-cd12, cd11]/det and CD⁻¹·[1,0] = [cd22, -cd21]/det, each
        // then scaled to unit length.
        var n = (dx: -cd12 / det, dy: cd11 / det);
        var e = (dx: cd22 / det, dy: -cd21 / det);
        double nl = Math.Sqrt(n.dx * n.dx + n.dy * n.dy), el = Math.Sqrt(e.dx * e.dx + e.dy * e.dy);
        return ((n.dx / nl, n.dy / nl), (e.dx / el, e.dy / el));
    }
    /// <summary>
    /// Null when the key is absent or its value does not parse as an invariant-culture number.
    /// </summary>
    internal static double? Num(Dictionary<string, string> h, string k) =>
        h.TryGetValue(k, out var s) && double.TryParse(s, CultureInfo.InvariantCulture, out var v) ? v : null;
}
