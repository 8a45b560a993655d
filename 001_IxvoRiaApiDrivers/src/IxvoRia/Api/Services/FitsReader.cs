/*
 * Parses FITS primary headers and image data from a file or stream, and works out how many bytes
 * the primary HDU should occupy so truncated files can be detected. ReadHeaders consumes whole
 * 2880-byte header blocks through the END card and leaves the stream at the first data byte, so
 * Read calls it before pulling the data array and handing it to ConvertPixels.
 * ExpectedPrimaryHduBytes runs its own lighter card scan that returns null instead of throwing,
 * and IsComplete treats that null as "complete". Header lookups come in two kinds: the public
 * FindHeader and FindDoubleHeader match case-insensitively and return null, while the private
 * GetIntHeader and GetDoubleHeader match exactly and throw on bad values.
 */
using System.Globalization;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace IxvoRia.Api.Services;
public static class FitsReader
{
    /// <summary>
    /// FITS headers and data are laid out in 2880-byte blocks, each holding 36 cards of 80 ASCII
    /// characters.
    /// </summary>
    private const int HeaderBlockSize = 2880;
    private const int CardSize = 80;

    /// <summary>
    /// Value has any surrounding quotes and any trailing "/ comment" removed; Comment is null when
    /// the card carries none.
    /// </summary>
    public record FitsHeader(string Keyword, string Value, string Comment);
    /// <summary>
    /// Pixels holds the whole array for a single-channel image, or only the first plane when
    /// PixelsG and PixelsB come from a three-plane cube; all values already have BZERO and BSCALE
    /// applied.
    /// </summary>
    public record FitsImage(int Width, int Height, int Bitpix, double Bzero, double Bscale,
        List<FitsHeader> Headers, double[] Pixels, double[]? PixelsG = null, double[]? PixelsB = null)
    {
        public bool IsRgb => PixelsG != null && PixelsB != null;
    }

    public static List<FitsHeader> ReadHeadersOnly(string filePath)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadHeaders(fs);
    }

    public static List<FitsHeader> ReadHeadersOnly(Stream stream) => ReadHeaders(stream);

    /// <summary>
    /// Byte count of the primary HDU — every 2880-byte header block up to and
    /// including the one containing END, plus the primary data array padded to a
    /// 2880 boundary (FITS standard §4.3). Null if the stream ends before END or
    /// the headers are too broken to size the data from.
    /// </summary>
    public static long? ExpectedPrimaryHduBytes(Stream stream)
    {
        // Reads from the stream's current position and leaves it past the END block, so the stream
        // should be at the start of the file.
        var block = new byte[HeaderBlockSize];
        long headerBytes = 0;
        int? bitpix = null, naxis = null;
        var axes = new List<long>();
        bool foundEnd = false;

        while (!foundEnd)
        {
            int filled = 0;
            while (filled < HeaderBlockSize)
            {
                int n = stream.Read(block, filled, HeaderBlockSize - filled);
                // A stream that ends mid-block or before END gives null here, where ReadHeaders
                // would throw.
                if (n == 0) return null;
                filled += n;
            }
            headerBytes += HeaderBlockSize;

            for (int i = 0; i < HeaderBlockSize / CardSize; i++)
            {
                string card = Encoding.ASCII.GetString(block, i * CardSize, CardSize);
                string kw = card[..8].Trim();
                if (kw == "END") { foundEnd = true; break; }
                // Only cards with the "=" value indicator in column 9 can carry a size; the others
                // are skipped.
                if (card.Length <= 10 || card[8] != '=') continue;

                string value = card[10..];
                int slash = value.IndexOf('/');
                if (slash >= 0) value = value[..slash];
                // Quoted strings and floating-point values fail this parse and are ignored, so
                // only integer BITPIX and NAXISn values feed the size.
                if (!long.TryParse(value.Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                    continue;

                // Exact "NAXIS" is tested first; any other keyword that starts with NAXIS and ends
                // in a number of 1 or more sets that axis length.
                if (kw == "BITPIX") bitpix = (int)number;
                else if (kw == "NAXIS") naxis = (int)number;
                else if (kw.StartsWith("NAXIS", StringComparison.Ordinal)
                         && int.TryParse(kw[5..], out int axis) && axis >= 1)
                {
                    while (axes.Count < axis) axes.Add(0);
                    // Axes may appear in any order; the list is padded with zeros so NAXIS3 seen
                    // before NAXIS1 still lands in slot 2, and an axis never seen stays 0 and
                    // fails the check below.
                    axes[axis - 1] = number;
                }
            }
        }

        // NAXIS=0 (no data array) and a NAXIS larger than the number of axes seen both give null.
        if (bitpix is null || naxis is null || naxis.Value <= 0
            || axes.Count < naxis.Value)
            return null;

        long elements = 1;
        for (int i = 0; i < naxis.Value; i++)
        {
            if (axes[i] <= 0) return null;
            elements *= axes[i];
        }
        // Math.Abs handles negative floating-point BITPIX. Example: BITPIX=16 with
        // NAXIS1=NAXIS2=100 gives 10000 elements × 2 = 20000 bytes, rounded up to 7 blocks =
        // 20160; with one header block the HDU is 23040 bytes.
        long dataBytes = (elements * Math.Abs(bitpix.Value) / 8 + HeaderBlockSize - 1)
                         / HeaderBlockSize * HeaderBlockSize;
        return headerBytes + dataBytes;
    }

    /// <summary>
    /// Whether the FITS at <paramref name="filePath"/> holds all the bytes its
    /// header promises. A file whose header can't be sized counts as complete.
    /// </summary>
    public static bool IsComplete(string filePath, out long expectedBytes, out long actualBytes)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        actualBytes = fs.Length;
        // Length is taken before the scan moves the position; a null size becomes 0, which the
        // return treats as complete. The >= test lets bytes after the primary HDU still count as
        // complete.
        expectedBytes = ExpectedPrimaryHduBytes(fs) ?? 0;
        return expectedBytes == 0 || actualBytes >= expectedBytes;
    }

    /// <summary>
    /// Returns the first match ignoring case, so any later duplicate keyword is never returned.
    /// </summary>
    public static FitsHeader? FindHeader(List<FitsHeader> headers, string keyword)
        => headers.FirstOrDefault(h => h.Keyword.Equals(keyword, StringComparison.OrdinalIgnoreCase));

    public static double? FindDoubleHeader(List<FitsHeader> headers, string keyword)
    {
        var h = FindHeader(headers, keyword);
        // ReadHeaders has already removed quotes, so a quoted number also parses; a missing card
        // or a non-numeric value gives null.
        if (h != null && double.TryParse(h.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return d;
        return null;
    }

    public static FitsImage Read(string filePath)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Read(fs);
    }

    public static FitsImage Read(Stream stream)
    {
        // The stream must be at the file's start; the data array is read straight after the last
        // header block.
        var headers = ReadHeaders(stream);

        int bitpix = GetIntHeader(headers, "BITPIX");
        int naxis = GetIntHeader(headers, "NAXIS");
        if (naxis < 2) throw new InvalidDataException($"FITS NAXIS={naxis}, expected >= 2");

        int width = GetIntHeader(headers, "NAXIS1");
        int height = GetIntHeader(headers, "NAXIS2");
        // NAXIS1 is the width and NAXIS2 the height; axes beyond the third are not read, and a
        // two-axis image counts as one channel.
        int nchannels = naxis >= 3 ? GetIntHeader(headers, "NAXIS3") : 1;

        if (nchannels != 1 && nchannels != 3)
            throw new NotSupportedException($"FITS NAXIS3={nchannels} is not supported (expected 1 or 3)");

        // An absent BZERO or BSCALE leaves raw values unchanged, but a present value that does not
        // parse throws.
        double bzero = GetDoubleHeader(headers, "BZERO", 0.0);
        double bscale = GetDoubleHeader(headers, "BSCALE", 1.0);

        // Example: a 100×50 RGB image at BITPIX=-32 needs 15000 values × 4 bytes = 60000 bytes.
        // Only these bytes are read; the block padding after them stays in the stream.
        int npixels = width * height * nchannels;
        int bytesPerPixel = Math.Abs(bitpix) / 8;
        int totalBytes = npixels * bytesPerPixel;

        var data = new byte[totalBytes];
        int offset = 0;
        while (offset < data.Length)
        {
            int n = stream.Read(data, offset, data.Length - offset);
            // Truncated data throws rather than returning a partial image.
            if (n == 0) throw new EndOfStreamException("Unexpected end of FITS data");
            offset += n;
        }

        var pixels = new double[npixels];
        ConvertPixels(data, pixels, bitpix, bzero, bscale);

        if (nchannels == 3)
        {
            // The three planes are stored one after another: with width 4 and height 3 a plane is
            // 12 values, so red is 0–11, green 12–23 and blue 24–35. Each range slice copies into
            // a new array.
            int plane = width * height;
            var r = pixels[..plane];
            var g = pixels[plane..(plane * 2)];
            var b = pixels[(plane * 2)..];
            return new FitsImage(width, height, bitpix, bzero, bscale, headers, r, g, b);
        }

        return new FitsImage(width, height, bitpix, bzero, bscale, headers, pixels);
    }

    internal static List<FitsHeader> ReadHeaders(Stream stream)
    {
        // Returns cards in file order with duplicates kept; blank, COMMENT and HISTORY cards are
        // dropped and END itself is not added.
        var headers = new List<FitsHeader>();
        var block = new byte[HeaderBlockSize];
        bool foundEnd = false;

        while (!foundEnd)
        {
            int bytesRead = 0;
            while (bytesRead < HeaderBlockSize)
            {
                int n = stream.Read(block, bytesRead, HeaderBlockSize - bytesRead);
                if (n == 0) throw new EndOfStreamException("Unexpected end of FITS header");
                bytesRead += n;
            }

            for (int i = 0; i < (HeaderBlockSize / CardSize); i++)
            {
                string card = Encoding.ASCII.GetString(block, i * CardSize, CardSize);
                string keyword = card[..8].Trim();

                if (keyword == "END") { foundEnd = true; break; }
                if (keyword.Length == 0 || keyword == "COMMENT" || keyword == "HISTORY") continue;

                string value = "";
                string? comment = null;

                // The value indicator is "= " in columns 9–10; cards without it are still added,
                // with an empty value and null comment.
                if (card.Length > 10 && card[8] == '=' && card[9] == ' ')
                {
                    string rest = card[10..].Trim();
                    if (rest.StartsWith('\''))
                    {
                        // Quoted string — skip the opening quote, read to closing quote
                        int end = rest.IndexOf('\'', 1);
                        // Without a closing quote the value stays empty.
                        if (end > 0)
                        {
                            value = rest[1..end].Trim();
                            var remainder = rest[(end + 1)..].Trim();
                            if (remainder.StartsWith('/'))
                                comment = remainder[1..].Trim();
                        }
                    }
                    else
                    {
                        // An unquoted value is everything before the first slash; the rest is the
                        // comment.
                        int slash = rest.IndexOf('/');
                        if (slash >= 0)
                        {
                            value = rest[..slash].Trim();
                            comment = rest[(slash + 1)..].Trim();
                        }
                        else
                        {
                            value = rest.Trim();
                        }
                    }
                }

                headers.Add(new FitsHeader(keyword, value, comment!));
            }
        }

        return headers;
    }

    internal static void ConvertPixels(byte[] data, double[] pixels, int bitpix, double bzero, double bscale)
    {
        // FITS data is big-endian; each case rebuilds the raw sample from its bytes and then
        // applies physical = BZERO + BSCALE × raw.
        switch (bitpix)
        {
            case -32:
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The four bytes are fed in reverse order so BitConverter, on a little-endian
                    // host, reads the big-endian float correctly.
                    float raw = BitConverter.ToSingle([data[i * 4 + 3], data[i * 4 + 2], data[i * 4 + 1], data[i * 4]], 0);
                    pixels[i] = bzero + bscale * raw;
                }
                break;
            case -64:
                for (int i = 0; i < pixels.Length; i++)
                {
                    var bytes = new byte[8];
                    for (int j = 0; j < 8; j++) bytes[j] = data[i * 8 + (7 - j)];
                    double raw = BitConverter.ToDouble(bytes, 0);
                    pixels[i] = bzero + bscale * raw;
                }
                break;
            case 16:
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The short cast keeps the sign: bytes 0xFF 0xFE give -2, which with
                    // BZERO=32768 becomes 32766.
                    short raw = (short)((data[i * 2] << 8) | data[i * 2 + 1]);
                    pixels[i] = bzero + bscale * raw;
                }
                break;
            case 8:
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = bzero + bscale * data[i];
                break;
            case 32:
                for (int i = 0; i < pixels.Length; i++)
                {
                    int raw = (data[i * 4] << 24) | (data[i * 4 + 1] << 16) | (data[i * 4 + 2] << 8) | data[i * 4 + 3];
                    pixels[i] = bzero + bscale * raw;
                }
                break;
            default:
                throw new NotSupportedException($"FITS BITPIX={bitpix} is not supported");
        }
    }

    private static int GetIntHeader(List<FitsHeader> headers, string keyword)
    {
        // Exact, case-sensitive match, unlike FindHeader; a missing card throws, and int.Parse
        // throws on a non-integer value.
        var h = headers.FirstOrDefault(x => x.Keyword == keyword)
            ?? throw new InvalidDataException($"Required FITS keyword '{keyword}' not found");
        return int.Parse(h.Value, CultureInfo.InvariantCulture);
    }

    private static double GetDoubleHeader(List<FitsHeader> headers, string keyword, double defaultValue)
    {
        var h = headers.FirstOrDefault(x => x.Keyword == keyword);
        if (h == null) return defaultValue;
        return double.Parse(h.Value, CultureInfo.InvariantCulture);
    }
}
