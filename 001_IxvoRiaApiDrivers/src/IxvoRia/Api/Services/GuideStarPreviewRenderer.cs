/*
 * Prepares grayscale guide-star previews by scaling 16-bit frames to 8 bits with min-max scaling
 * and brightening them with a 0.7 power curve. EncodeL8Png then enlarges a crop by pixel
 * repetition and writes it as an 8-bit grayscale PNG. Because Stretch re-normalises its own input,
 * To8BitStretched applies two min-max passes.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace IxvoRia.Api.Services;

public static class GuideStarPreviewRenderer
{
    /// <summary>
    /// Non-linear stretch mapping raw pixels to display values. The exponent
    /// (0.7, brighter than linear) lifts dim star points against a dark
    /// background.
    /// </summary>
    public static byte[] Stretch(ReadOnlySpan<byte> crop)
    {
        byte min = 255, max = 0;
        foreach (byte b in crop)
        {
            if (b < min) min = b;
            if (b > max) max = b;
        }
        // Max(1) keeps a flat crop from dividing by zero, and every output is then 0. Example: min
        // 10, max 210, value 60 gives norm 0.25, and 0.25^0.7 ≈ 0.379 gives 97, against 64 for a
        // linear map.
        int range = Math.Max(1, max - min);
        var result = new byte[crop.Length];
        for (int i = 0; i < crop.Length; i++)
        {
            double norm = Math.Clamp((crop[i] - min) / (double)range, 0.0, 1.0);
            double stretched = Math.Pow(norm, 0.7);
            result[i] = (byte)Math.Round(stretched * 255);
        }
        return result;
    }

    /// <summary>
    /// Full 16-bit → 8-bit conversion plus the non-linear stretch, in one call.
    /// </summary>
    public static byte[] To8BitStretched(ReadOnlySpan<ushort> pixels)
    {
        ushort min = 65535, max = 0;
        foreach (ushort v in pixels)
        {
            if (v < min) min = v;
            if (v > max) max = v;
        }
        int range = Math.Max(1, max - min);
        var img = new byte[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
            img[i] = (byte)Math.Clamp((pixels[i] - min) * 255 / range, 0, 255);
        return Stretch(img);
    }

    public static byte[] EncodeL8Png(byte[] crop, int srcW, int srcH, int scale)
    {
        // Nearest-neighbour enlargement takes each output pixel from source (x/scale, y/scale), so
        // with scale 4 output (9,5) comes from (2,1). The crop must be row-major with at least
        // srcW × srcH bytes.
        int dstW = srcW * scale;
        int dstH = srcH * scale;

        using var image = new Image<L8>(dstW, dstH);
        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < dstH; y++)
            {
                int srcY = y / scale;
                Span<L8> row = accessor.GetRowSpan(y);
                for (int x = 0; x < dstW; x++)
                {
                    int srcX = x / scale;
                    row[x] = new L8(crop[srcY * srcW + srcX]);
                }
            }
        });

        using var ms = new MemoryStream();
        image.SaveAsPng(ms, new PngEncoder
        {
            ColorType = PngColorType.Grayscale,
            BitDepth = PngBitDepth.Bit8
        });
        return ms.ToArray();
    }
}
