/*
 * Turns a FITS frame into an 8-bit JPEG thumbnail, a JPEG preview or a PNG preview. Each public
 * entry point picks one of three paths: three-plane RGB data, a Bayer mosaic recognised by
 * BayerDebayer.Detect from the headers, or plain mono. Each path runs its pixel planes through
 * MtfAutoStretch before copying the bytes into an ImageSharp image. Previews are shrunk with
 * Lanczos3 only when the longer side exceeds MaxPreviewSize, while thumbnails are always rescaled
 * so their longer side becomes MaxThumbnailSize. Every entry point creates the output directory
 * before saving.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;

namespace IxvoRia.Api.Services;

public static class ThumbnailGenerator
{
    // Bump when stretch/output algorithm changes to auto-regenerate cached preview/thumbnail images.
    public const int CurrentVersion = 7;
    private const int MaxThumbnailSize = 200;
    public const int MaxPreviewSize = 2560;
    public const int JpegQuality = 92;

    // Auto-stretch parameters: target brightness of the median and shadow clip in sigmas below it.
    private const double TargetBackground = 0.25;
    /// <summary>
    /// Larger values move the black point further below the median, which keeps more faint
    /// background above zero.
    /// </summary>
    private const double ShadowClipSigma = 2.8;

    public static void Generate(FitsReader.FitsImage fits, string outputPath)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputPath)!);

        var encoder = new JpegEncoder { Quality = JpegQuality };
        // The scale fits the longer side to MaxThumbnailSize, so a 4000×3000 frame gives 0.05 and
        // a 200×150 thumbnail. Frames smaller than 200 pixels get a scale above 1 and are
        // enlarged.
        var scale = (double)MaxThumbnailSize / Math.Max(fits.Width, fits.Height);
        var newWidth = (int)(fits.Width * scale);
        var newHeight = (int)(fits.Height * scale);

        if (fits.IsRgb)
        {
            using var img = BuildRgbImage(fits);
            // This resize passes no options, so it uses ImageSharp's default resampler rather than
            // the Lanczos3 used for previews.
            img.Mutate(ctx => ctx.Resize(newWidth, newHeight));
            img.Save(outputPath, encoder);
        }
        else
        {
            // A null pattern means the headers describe no Bayer layout, so the single plane is
            // treated as mono data.
            var pattern = BayerDebayer.Detect(fits.Headers);
            if (pattern is null)
            {
                // Mono camera — autostretch grayscale
                var stretched = MtfAutoStretch(fits.Pixels);
                using var img = new Image<L8>(fits.Width, fits.Height);
                for (var y = 0; y < fits.Height; y++)
                {
                    // Rows are written straight into the pixel buffer span. The stretched array is
                    // row-major, so pixel (x, y) sits at index y·Width + x.
                    var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
                    for (var x = 0; x < fits.Width; x++)
                        row[x] = new L8(stretched[y * fits.Width + x]);
                }
                img.Mutate(ctx => ctx.Resize(newWidth, newHeight));
                img.Save(outputPath, encoder);
            }
            else
            {
                // Color camera — debayer and autostretch each channel independently
                using var img = BuildColorImage(fits, pattern.Value);
                img.Mutate(ctx => ctx.Resize(newWidth, newHeight));
                img.Save(outputPath, encoder);
            }
        }
    }

    /// Full-resolution preview JPEG (capped at MaxPreviewSize) so users can see
    /// what the newly-taken frame actually looks like.
    public static void GeneratePreview(FitsReader.FitsImage fits, string outputPath)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputPath)!);
        var encoder = new JpegEncoder { Quality = JpegQuality };

        // RGB is checked before Bayer detection, so a three-plane image is never debayered.
        if (fits.IsRgb)
        {
            using var rgb = BuildRgbPreviewImage(fits);
            rgb.Save(outputPath, encoder);
            return;
        }

        var previewPattern = BayerDebayer.Detect(fits.Headers);
        if (previewPattern is not null)
        {
            using var downsampledColor = BuildColorPreviewImage(fits, previewPattern.Value);
            downsampledColor.Save(outputPath, encoder);
            return;
        }

        using var downsampled = BuildPreviewImage(fits);
        downsampled.Save(outputPath, encoder);
    }

    /// Lossless PNG preview (capped at MaxPreviewSize) — 8-bit grayscale for
    /// mono cameras, 8-bit RGB for RGB and color cameras.
    public static void GeneratePreviewPng(FitsReader.FitsImage fits, string outputPath)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputPath)!);

        if (fits.IsRgb)
        {
            using var rgb = BuildRgbPreviewImage(fits);
            // Eight-bit depth is enough because the stretched data are already bytes.
            rgb.Save(outputPath, new PngEncoder
            {
                BitDepth = PngBitDepth.Bit8,
                ColorType = PngColorType.Rgb,
                CompressionLevel = PngCompressionLevel.DefaultCompression,
            });
            return;
        }

        var colorPattern = BayerDebayer.Detect(fits.Headers);
        if (colorPattern is not null)
        {
            using var color = BuildColorPreviewImage(fits, colorPattern.Value);
            var colorEncoder = new PngEncoder
            {
                BitDepth = PngBitDepth.Bit8,
                ColorType = PngColorType.Rgb,
                CompressionLevel = PngCompressionLevel.DefaultCompression,
            };
            color.Save(outputPath, colorEncoder);
            return;
        }

        using var gray = BuildPreviewImage(fits);
        var encoder = new PngEncoder
        {
            BitDepth = PngBitDepth.Bit8,
            ColorType = PngColorType.Grayscale,
            CompressionLevel = PngCompressionLevel.DefaultCompression,
        };
        gray.Save(outputPath, encoder);
    }

    /// <summary>
    /// Returns an image that the caller owns and must dispose.
    /// </summary>
    private static Image<L8> BuildPreviewImage(FitsReader.FitsImage fits)
    {
        var stretched = MtfAutoStretch(fits.Pixels);
        var img = new Image<L8>(fits.Width, fits.Height);
        for (var y = 0; y < fits.Height; y++)
        {
            var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
            for (var x = 0; x < fits.Width; x++)
                row[x] = new L8(stretched[y * fits.Width + x]);
        }
        ResizeIfNeeded(img, MaxPreviewSize, fits.Width, fits.Height);
        return img;
    }

    private static Image<Rgb24> BuildColorImage(
        FitsReader.FitsImage fits,
        BayerDebayer.Pattern pattern)
    {
        // Bilinear yields one full-resolution plane per channel. Stretching each plane on its own
        // maps every channel's median to TargetBackground, which pulls the background towards
        // neutral grey.
        var (rChan, gChan, bChan) = BayerDebayer.Bilinear(fits.Pixels, fits.Width, fits.Height, pattern);
        var rStretched = MtfAutoStretch(rChan);
        var gStretched = MtfAutoStretch(gChan);
        var bStretched = MtfAutoStretch(bChan);

        var img = new Image<Rgb24>(fits.Width, fits.Height);
        for (var y = 0; y < fits.Height; y++)
        {
            var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
            for (var x = 0; x < fits.Width; x++)
            {
                var idx = y * fits.Width + x;
                row[x] = new Rgb24(rStretched[idx], gStretched[idx], bStretched[idx]);
            }
        }
        return img;
    }

    private static Image<Rgb24> BuildColorPreviewImage(
        FitsReader.FitsImage fits,
        BayerDebayer.Pattern pattern)
    {
        var img = BuildColorImage(fits, pattern);
        ResizeIfNeeded(img, MaxPreviewSize, fits.Width, fits.Height);
        return img;
    }

    /// <summary>
    /// Pixels holds the red plane here, and PixelsG and PixelsB hold the other two.
    /// </summary>
    internal static Image<Rgb24> BuildRgbImage(FitsReader.FitsImage fits)
    {
        // Each channel is auto-stretched against its own range.
        var rStretched = MtfAutoStretch(fits.Pixels);
        var gStretched = MtfAutoStretch(fits.PixelsG);
        var bStretched = MtfAutoStretch(fits.PixelsB);

        var img = new Image<Rgb24>(fits.Width, fits.Height);
        for (var y = 0; y < fits.Height; y++)
        {
            var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
            for (var x = 0; x < fits.Width; x++)
            {
                var idx = y * fits.Width + x;
                row[x] = new Rgb24(rStretched[idx], gStretched[idx], bStretched[idx]);
            }
        }
        return img;
    }

    private static Image<Rgb24> BuildRgbPreviewImage(FitsReader.FitsImage fits)
    {
        var img = BuildRgbImage(fits);
        ResizeIfNeeded(img, MaxPreviewSize, fits.Width, fits.Height);
        return img;
    }

    private static void ResizeIfNeeded<TPixel>(Image<TPixel> image, int maxSize, int width, int height)
        where TPixel : unmanaged, SixLabors.ImageSharp.PixelFormats.IPixel<TPixel>
    {
        // Width and height come from the FITS data rather than from the image. A 6000×4000 frame
        // gives a scale of 0.4267 and a 2560×1706 result, while frames no larger than 2560 keep
        // their size.
        var scale = (double)maxSize / Math.Max(width, height);
        if (scale < 1.0)
        {
            var newWidth = (int)(width * scale);
            var newHeight = (int)(height * scale);
            // Lanczos3 keeps high-frequency detail much better than the default
            // Bicubic when downsampling.
            image.Mutate(ctx => ctx.Resize(new ResizeOptions
            {
                Size = new Size(newWidth, newHeight),
                Sampler = KnownResamplers.Lanczos3,
            }));
        }
    }

    /// Midtones-transfer auto-stretch: clips shadows ShadowClipSigma (MAD-based)
    /// below the median, clips highlights at the 99.99th percentile and maps the
    /// median to TargetBackground.
    private static byte[] MtfAutoStretch(double[] pixels)
    {
        // Subsample for speed — full image stats are unnecessary.
        const int maxSamples = 500000;

        var maxIndex = Math.Min(pixels.Length, maxSamples);
        // With 1,000,000 pixels, step is 2 and the samples are indices 0, 2, …, 999998. Images
        // under 500,000 pixels are sampled in full.
        var step = Math.Max(1, pixels.Length / maxIndex);

        var sorted = new double[maxIndex];
        for (var i = 0; i < maxIndex; i++)
            sorted[i] = pixels[i * step];
        // The sorted samples supply the median, the minimum and the highlight percentile by index.
        Array.Sort(sorted);

        var mid = sorted[maxIndex / 2];
        var deviations = new double[maxIndex];
        for (var i = 0; i < maxIndex; i++)
            deviations[i] = Math.Abs(sorted[i] - mid);
        Array.Sort(deviations);
        // The median of the absolute deviations is the MAD, which outliers such as stars barely
        // shift.
        var mad = deviations[maxIndex / 2];
        // The factor 1.4826 scales the MAD to a standard deviation under a Gaussian noise
        // assumption.
        var sigma = mad * 1.4826;

        var min = sorted[0];
        // For 500,000 samples this picks index 499994, the 99.99th percentile.
        var p999 = sorted[(int)(0.9999 * (maxIndex - 1))];

        // The black point never drops below the darkest sample.
        var clipLow = Math.Max(min, mid - ShadowClipSigma * sigma);
        var range = p999 - clipLow;
        // Flat data give a zero range. The fallback uses a range of 1 from the minimum, so the
        // division below stays defined.
        if (range <= 0) { range = 1; clipLow = min; p999 = min + 1; }

        var normMid = (mid - clipLow) / range;
        // Clamping keeps the median strictly inside (0, 1), so the solved midtone level stays
        // finite.
        normMid = Math.Clamp(normMid, 0.0001, 0.9999);

        // Compute stretch parameter
        // We want MTF(mid, m) = TargetBackground
        double midLevel = normMid * -0.75 / (-0.5 * normMid - TargetBackground);

        // Solving MTF(x, m) = 0.25 for m gives m = 0.75·x / (0.5·x + 0.25). For example, normMid
        // 0.1 gives m 0.25, and MTF(0.1, 0.25) = 0.075 / 0.3 = 0.25.
        midLevel = Math.Clamp(midLevel, 0.001, 0.999);

        // MTF(x, m) = ((m - 1) * x) / ((2m - 1) * x - m), input scaled to [0, 1]
        var f1 = midLevel - 1.0;
        var f2 = 2.0 * midLevel - 1.0;
        var f3 = -midLevel;
        // The output holds one byte for every input pixel, not only for the sampled ones.
        var lut = new byte[pixels.Length];
        for (var i = 0; i < pixels.Length; i++)
        {
            var v = (pixels[i] - clipLow) / range;
            double result;
            // Values below the black point become 0, and values at or above the highlight point
            // become 255.
            if (v <= 0) result = 0;
            else if (v >= 1) result = 255;
            else
            {
                var transformed = f1 * v / (f2 * v + f3);
                result = transformed * 255.0;
            }
            // The final clamp guards the byte cast, and the cast truncates rather than rounds.
            if (result < 0) result = 0;
            else if (result > 255) result = 255;
            lut[i] = (byte)result;
        }
        return lut;
    }
}
