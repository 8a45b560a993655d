/*
 * Turns a FITS file or an ordinary raster image into three stored renditions: a full-size PNG, an
 * HD PNG at most 1920 pixels on its longer side, and a 200-pixel JPEG thumbnail. It returns their
 * storage-relative paths with the image size. For FITS, GeneratePngs parses the header, checks
 * dimensions and data length, and reads one or three planes through ReadChannel. Each plane is
 * mapped to bytes either linearly (AsSaved) or with a percentile stretch (AutoStretch), then
 * written into a grey or RGB image row by row. The save helpers resolve absolute paths through the
 * injected resolver and create folders as needed.
 */
using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace IxvoRia.Api.Services;

public class FitsImageService
{
    public record ProcessingResult(
        string FullResPngRelPath,
        string HdPngRelPath,
        string ThumbnailRelPath,
        int Width,
        int Height);

    private readonly IStoragePathResolver _pathResolver;
    private const int MaxHdSize = 1920;
    private const int MaxThumbnailSize = 200;
    private const int JpegQuality = 85;

    public FitsImageService(IStoragePathResolver pathResolver) => _pathResolver = pathResolver;

    public ProcessingResult GeneratePngs(string fitsAbsPath, Guid photoId, bool asSaved = false)
    {
        using var fs = new FileStream(fitsAbsPath, FileMode.Open, FileAccess.Read);
        var headers = FitsReader.ReadHeaders(fs);

        var bitpix = GetIntHeader(headers, "BITPIX");
        var naxis = GetIntHeader(headers, "NAXIS");
        var width = GetIntHeader(headers, "NAXIS1");
        var height = GetIntHeader(headers, "NAXIS2");
        // A missing NAXIS3 counts as one plane; when it exceeds 3 only the first three planes are
        // read.
        var channels = naxis >= 3 ? GetIntHeader(headers, "NAXIS3", 1) : 1;
        var bzero = GetDoubleHeader(headers, "BZERO", 0.0);
        var bscale = GetDoubleHeader(headers, "BSCALE", 1.0);

        if (width <= 0 || height <= 0)
            throw new InvalidDataException("FITS image has no valid dimensions.");
        if (bitpix is not (8 or 16 or 32 or 64 or -32 or -64))
            throw new InvalidDataException($"FITS image has unsupported BITPIX {bitpix}.");

        var bytesPerPixel = Math.Abs(bitpix) / 8;
        var planes = channels >= 3 ? 3L : 1L;
        var planeBytes = (long)width * height * bytesPerPixel;
        // Rejects planes too large for one array, and files shorter than the planes to be read,
        // before allocating anything; the remaining length is measured from where header reading
        // left the stream.
        if (planeBytes > Array.MaxLength || planes * planeBytes > fs.Length - fs.Position)
            throw new EndOfStreamException("Unexpected end of FITS data");

        // Planes follow one another in row-major order, which the sequential reads and the idx
        // computation below rely on.
        var pixelCount = width * height;

        if (channels >= 3)
        {
            // Each plane is stretched on its own.
            var r = ReadChannel(fs, pixelCount, bytesPerPixel, bitpix, bzero, bscale);
            var g = ReadChannel(fs, pixelCount, bytesPerPixel, bitpix, bzero, bscale);
            var b = ReadChannel(fs, pixelCount, bytesPerPixel, bitpix, bzero, bscale);

            // Without asSaved each channel is stretched with its own black and white points.
            var redPixels = asSaved ? AsSaved(r, bitpix) : AutoStretch(r);
            var greenPixels = asSaved ? AsSaved(g, bitpix) : AutoStretch(g);
            var bluePixels = asSaved ? AsSaved(b, bitpix) : AutoStretch(b);

            using (var fullRes = new Image<Rgb24>(width, height))
            {
                for (int iy = 0; iy < height; iy++)
                {
                    var row = fullRes.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(iy);
                    for (int ix = 0; ix < width; ix++)
                    {
                        int idx = iy * width + ix;
                        row[ix] = new Rgb24(redPixels[idx], greenPixels[idx], bluePixels[idx]);
                    }
                }

                var fullRelPath = SavePng(fullRes, photoId, "full", width, height);
                // The HD and thumbnail renditions are both resized from the full-resolution image.
                var hdRelPath = SavePngResized(fullRes, photoId, "hd", width, height, MaxHdSize);
                var thumbRelPath = SaveThumbnail(fullRes, photoId, width, height);

                return new ProcessingResult(fullRelPath, hdRelPath, thumbRelPath, width, height);
            }
        }
        else
        {
            var monochrome = ReadChannel(fs, pixelCount, bytesPerPixel, bitpix, bzero, bscale);
            var monoPixels = asSaved ? AsSaved(monochrome, bitpix) : AutoStretch(monochrome);

            using (var fullRes = new Image<L8>(width, height))
            {
                for (int iy = 0; iy < height; iy++)
                {
                    var row = fullRes.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(iy);
                    for (int ix = 0; ix < width; ix++)
                    {
                        row[ix] = new L8(monoPixels[iy * width + ix]);
                    }
                }

                var fullRelPath = SavePng(fullRes, photoId, "full", width, height);
                var hdRelPath = SavePngResized(fullRes, photoId, "hd", width, height, MaxHdSize);
                var thumbRelPath = SaveThumbnail(fullRes, photoId, width, height);

                return new ProcessingResult(fullRelPath, hdRelPath, thumbRelPath, width, height);
            }
        }
    }

    /// <summary>
    /// Fills the buffer with repeated Read calls, since one call may return fewer bytes than asked,
    /// and throws if the stream ends first; FitsReader.ConvertPixels then turns the bytes into
    /// values.
    /// </summary>
    private static double[] ReadChannel(Stream stream, int pixelCount, int bytesPerPixel, int bitpix, double bzero, double bscale)
    {
        var raw = new byte[pixelCount * bytesPerPixel];
        int offset = 0;
        while (offset < raw.Length)
        {
            int read = stream.Read(raw, offset, raw.Length - offset);
            if (read == 0) throw new EndOfStreamException("Unexpected end of FITS data");
            offset += read;
        }

        var pixels = new double[pixelCount];
        FitsReader.ConvertPixels(raw, pixels, bitpix, bzero, bscale);
        return pixels;
    }

    // Linear in the photo's own levels, zero black.
    internal static byte[] AsSaved(double[] pixels, int bitpix)
    {
        // A float FITS carries unscaled values in [0,1].
        var full = bitpix > 0 ? Math.Pow(2, bitpix) - 1 : 1;
        var bytes = new byte[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Integer data uses its full unsigned range as white, 255 for 8-bit and 65535 for
            // 16-bit, so a 16-bit value of 32768 gives about 0.50001, which maps to 128.
            var value = pixels[i] / full;
            // Math.Clamp passes NaN through, so NaN is mapped to zero explicitly.
            bytes[i] = double.IsNaN(value) ? (byte)0
                : (byte)Math.Round(Math.Clamp(value, 0, 1) * byte.MaxValue);
        }
        return bytes;
    }

    // Clip 0.1% of the sampled values at both ends.
    internal static byte[] AutoStretch(double[] pixels)
    {
        var samples = BlackPoint.Sample(pixels.Length, index => pixels[index]);
        // With no samples the result is an empty array rather than one byte per pixel.
        if (samples.Length == 0) return [];

        // The sample is indexed as ordered values, with the 0.1% and 99.9% positions as black and
        // white: 1,000,001 samples give indices 1000 and 999,000.
        var min = samples[(int)(0.001 * (samples.Length - 1))];
        var max = samples[(int)(0.999 * (samples.Length - 1))];
        var range = max - min;
        // A flat sample would divide by zero; a range of 1 sends values at min to black instead.
        if (range <= 0) range = 1;

        var result = new byte[pixels.Length];
        for (var i = 0; i < pixels.Length; i++)
        {
            var value = (pixels[i] - min) / range;
            // The cast truncates, so only values at or above max reach 255.
            result[i] = (byte)(Math.Clamp(value, 0, 1) * 255);
        }
        return result;
    }

    private string SavePng<TPixel>(Image<TPixel> image, Guid id, string suffix, int w, int h)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        // The photo id plus suffix names the file, so the full and HD renditions share a folder
        // without clashing.
        var relPath = Path.Combine("processed", "png", $"{id}_{suffix}.png");
        var absPath = _pathResolver.ToAbsolute(relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(absPath)!);
        image.SaveAsPng(absPath);
        return relPath;
    }

    private string SavePngResized<TPixel>(Image<TPixel> image, Guid id, string suffix, int w, int h, int maxSize)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        var relPath = Path.Combine("processed", "png", $"{id}_{suffix}.png");
        var absPath = _pathResolver.ToAbsolute(relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(absPath)!);

        using (var resized = image.Clone(ctx =>
        {
            // Only shrinks: 6000×4000 gets scale 0.32 and becomes 1920×1280, while an image within
            // 1920 pixels is cloned at its own size.
            var scale = (double)maxSize / Math.Max(w, h);
            if (scale < 1) ctx.Resize((int)(w * scale), (int)(h * scale));
        }))
        {
            resized.SaveAsPng(absPath);
            return relPath;
        }
    }

    private string SaveThumbnail<TPixel>(Image<TPixel> image, Guid id, int w, int h)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        var relPath = Path.Combine("processed", "thumbs", $"{id}.jpg");
        var absPath = _pathResolver.ToAbsolute(relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(absPath)!);

        using (var thumb = image.Clone(ctx =>
        {
            // Always resized, upward too: 6000×4000 becomes 200×133 and 100×50 becomes 200×100.
            var scale = (double)MaxThumbnailSize / Math.Max(w, h);
            ctx.Resize((int)(w * scale), (int)(h * scale));
        }))
        {
            var jpegOptions = new JpegEncoder { Quality = JpegQuality };
            thumb.Save(absPath, jpegOptions);
            return relPath;
        }
    }

    private static int GetIntHeader(List<FitsReader.FitsHeader> headers, string keyword, int defaultValue = 0)
    {
        // The first header with the keyword wins, ignoring case; a value that is not a plain
        // integer, such as 16.0, yields the default.
        var hdr = headers.FirstOrDefault(h => h.Keyword.Equals(keyword, StringComparison.OrdinalIgnoreCase));
        return hdr != null && int.TryParse(hdr.Value.Trim(), out var val) ? val : defaultValue;
    }

    private static double GetDoubleHeader(List<FitsReader.FitsHeader> headers, string keyword, double defaultValue = 0.0)
    {
        var hdr = headers.FirstOrDefault(h => h.Keyword.Equals(keyword, StringComparison.OrdinalIgnoreCase));
        // Parsed with the invariant culture so a decimal point reads the same under any machine
        // locale.
        return hdr != null && double.TryParse(hdr.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val) ? val : defaultValue;
    }

    public ProcessingResult GenerateFromRasterImage(string srcAbsPath, Guid photoId)
    {
        // Decoded to 8-bit RGB whatever the source format, then saved through the same three
        // helpers as FITS output.
        using (var image = Image.Load<Rgb24>(srcAbsPath))
        {
            int width = image.Width;
            int height = image.Height;

            var fullRelPath = SavePng(image, photoId, "full", width, height);
            var hdRelPath = SavePngResized(image, photoId, "hd", width, height, MaxHdSize);
            var thumbRelPath = SaveThumbnail(image, photoId, width, height);

            return new ProcessingResult(fullRelPath, hdRelPath, thumbRelPath, width, height);
        }
    }
}
