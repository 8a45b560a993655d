/*
 * Reads one frame as 16-bit unsigned pixels, choosing between a FITS parse and a headerless dump
 * by peeking at the first six bytes. The stream must be seekable, since it is rewound after the
 * peek and its Length drives the raw size check. For FITS input only BITPIX, NAXIS1, NAXIS2 and
 * BZERO are taken from the header before the big-endian data is converted. Every read goes through
 * ReadExactly, which throws on truncation.
 */
using System.Text;

namespace IxvoRia.Api.Services;

/// <summary>
/// Loads a 16-bit FITS (or a 52,183,296-byte "raw16" — 6248x4176 of u16 with
/// no header, detected by size) into a ushort[] of pixel values.
/// </summary>
public static class FitsUShortReader
{
    public static (ushort[] pixels, int width, int height) Read(string path)
    {
        using var fs = File.OpenRead(path);
        return Read(fs, Path.GetFileName(path));
    }

    public static (ushort[] pixels, int width, int height) Read(Stream fs, string name = "frame")
    {
        // FITS if it opens with SIMPLE; otherwise treat the bytes as headerless raw16.
        var head = new byte[6];
        // A stream shorter than six bytes throws here.
        ReadExactly(fs, head);
        fs.Position = 0;
        if (Encoding.ASCII.GetString(head) != "SIMPLE")
        {
            if (fs.Length != 6248L * 4176L * 2L)
                throw new InvalidOperationException(
                    $"'{name}' is neither FITS nor a 6248x4176 raw16 frame ({fs.Length} bytes).");
            var raw = new byte[fs.Length];
            ReadExactly(fs, raw);
            var px = new ushort[6248 * 4176];
            // BlockCopy moves the bytes into the ushort array in the host's byte order, with no
            // scaling.
            Buffer.BlockCopy(raw, 0, px, 0, raw.Length);
            return (px, 6248, 4176);
        }

        int bitpix = 0, width = 0, height = 0;
        double bzero = 0;
        bool end = false;
        var block = new byte[2880];
        while (!end)
        {
            ReadExactly(fs, block);
            for (int i = 0; i < 36 && !end; i++)
            {
                var card = Encoding.ASCII.GetString(block, i * 80, 80);
                var key = card[..8].TrimEnd();
                if (key == "END") { end = true; break; }
                // Any "=" in the card counts, and the value ends at the first slash; keywords
                // other than the four below are ignored.
                int eq = card.IndexOf('=');
                if (eq < 0) continue;
                var val = card[(eq + 1)..].Split('/')[0].Trim();
                switch (key)
                {
                    case "BITPIX":
                        bitpix = int.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "NAXIS1":
                        width = int.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "NAXIS2":
                        height = int.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "BZERO":
                        bzero = double.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }
        }
        // Only width × height values are read, so for an input with more axes this is the first
        // plane.
        if (bitpix != 16 || width <= 0 || height <= 0)
            throw new InvalidOperationException(
                $"Unsupported FITS ({bitpix} bpp, {width}x{height}) — expected a 2D 16-bit image.");

        var raw2 = new byte[(long)width * height * 2];
        ReadExactly(fs, raw2);
        var pixels = new ushort[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            long p = (long)i * 2;
            short s = (short)((raw2[p] << 8) | raw2[p + 1]);
            // The signed sample plus BZERO is clamped to the ushort range: with BZERO=32768,
            // -32768 maps to 0 and 32767 to 65535; with BZERO=0, negative samples clamp to 0.
            pixels[i] = (ushort)Math.Clamp(s + bzero, 0, 65535);
        }
        return (pixels, width, height);
    }

    private static void ReadExactly(Stream s, byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = s.Read(buf, off, buf.Length - off);
            if (n <= 0) throw new EndOfStreamException("Truncated FITS file.");
            off += n;
        }
    }
}
