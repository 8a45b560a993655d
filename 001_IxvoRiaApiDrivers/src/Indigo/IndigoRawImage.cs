using System;
using System.Buffers.Binary;
using System.IO;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// An INDIGO raw image: the BLOB carries a 12-byte header and then the pixels, each an unsigned
/// integer as wide as the bit depth rounded up to a byte. 8-bit frames travel as RAW1 and 16-bit
/// frames as RAW2. The header holds the format tag, the width and the height, each four bytes,
/// so the pixels start at byte 12.
/// </summary>
public sealed record IndigoRawImage(int Width, int Height, ushort[] Pixels)
{
    private const int HeaderBytes = 12;

    /// <summary>
    /// Decodes an INDIGO raw image. <paramref name="bytes"/> must be the whole BLOB, header included.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// Thrown for a frame that is not a mono raw image, or for a buffer too small for the size its
    /// header claims.
    /// </exception>
    public static IndigoRawImage Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < HeaderBytes)
        {
            throw new InvalidDataException(
                $"An INDIGO raw image needs at least {HeaderBytes} bytes; this one has {bytes.Length}.");
        }

        var format = System.Text.Encoding.ASCII.GetString(bytes[..4]);
        // The header sizes are unsigned; the cast turns any value above int.MaxValue negative,
        // which the size check then rejects.
        var width = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(4, 4));
        var height = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(8, 4));
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"An INDIGO raw image reported an impossible size {width}×{height}.");
        }

        // Width times height is computed in int, so a header claiming a huge frame can overflow
        // this product; the per-format length checks below rely on it.
        var count = width * height;
        var pixels = bytes[HeaderBytes..];
        switch (format)
        {
            case "RAW2":
                if (pixels.Length < count * 2)
                {
                    throw new InvalidDataException(
                        $"A {width}×{height} RAW2 image needs {count * 2} bytes of pixels; this one has {pixels.Length}.");
                }

                var sixteen = new ushort[count];
                for (var i = 0; i < count; i++)
                {
                    // Each RAW2 pixel is two little-endian bytes, so pixel i starts at byte 2i of
                    // the pixel area, e.g. pixel 3 at bytes 6 and 7.
                    sixteen[i] = BinaryPrimitives.ReadUInt16LittleEndian(pixels.Slice(i * 2, 2));
                }

                return new IndigoRawImage(width, height, sixteen);

            case "RAW1":
                if (pixels.Length < count)
                {
                    throw new InvalidDataException(
                        $"A {width}×{height} RAW1 image needs {count} bytes of pixels; this one has {pixels.Length}.");
                }

                var eight = new ushort[count];
                for (var i = 0; i < count; i++)
                {
                    // RAW1 bytes widen into the same ushort array as RAW2, so callers see one
                    // pixel type whatever the depth.
                    eight[i] = pixels[i];
                }

                return new IndigoRawImage(width, height, eight);

            default:
                throw new InvalidDataException(
                    $"'{format}' is not a mono INDIGO raw image. " +
                    "IxvoRia decodes RAW1 (8-bit) and RAW2 (16-bit); a colour guide camera is not supported here.");
        }
    }

    /// <summary>
    /// The largest square that fits in the frame, centred on <paramref name="starX"/>,
    /// <paramref name="starY"/>, clamped back inside the frame if the star is near an edge.
    /// Returns the crop and the position it was cut from.
    /// </summary>
    public (ushort[] Pixels, int Side, int OriginX, int OriginY) Crop(int starX, int starY, int size)
    {
        // The side never exceeds the shorter frame edge, so the clamps below always have a range
        // of at least zero.
        var side = Math.Min(size, Math.Min(Width, Height));
        // For a 100-wide frame, side 32 and a star at x=5, the origin clamps from -11 to 0; at
        // x=95 it clamps from 79 to 68.
        var originX = Math.Clamp(starX - (side / 2), 0, Width - side);
        var originY = Math.Clamp(starY - (side / 2), 0, Height - side);

        var crop = new ushort[side * side];
        for (var row = 0; row < side; row++)
        {
            // Rows are laid out width after width, so each crop row is one contiguous copy of side
            // pixels.
            Array.Copy(Pixels, ((originY + row) * Width) + originX, crop, row * side, side);
        }

        return (crop, side, originX, originY);
    }

    /// <summary>The brightest pixel's position — where to look for a star the caller did not aim at.</summary>
    public (int X, int Y) BrightestPixel()
    {
        var best = 0;
        var bestValue = (ushort)0;
        for (var i = 0; i < Pixels.Length; i++)
        {
            // Strict greater-than keeps the first of equal maxima; a frame of all zeros reports
            // pixel 0, the top-left corner.
            if (Pixels[i] > bestValue)
            {
                bestValue = Pixels[i];
                best = i;
            }
        }

        // The flat index splits into column and row, e.g. index 205 in a 100-wide frame is (5, 2).
        return (best % Width, best / Width);
    }
}
