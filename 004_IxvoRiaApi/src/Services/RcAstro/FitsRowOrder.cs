/*
 * Reads the primary header of each FITS file card by card to get its geometry and row order. When
 * the two orders differ, it mirrors the output's pixel rows on disk and overwrites its ROWORDER
 * card. Read runs on both files before the output is opened for writing, because the mirroring
 * depends on the data start, row size and card offset that Read returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// Match an output FITS file's row order to its input. When the ROWORDER of the two files differs,
/// the output's rows are mirrored in place, plane by plane: row i swaps with row height-1-i. The
/// output's ROWORDER card is then replaced by the input's, or by a comment card when the input has
/// none. Returns true when it rewrote the file.
/// </summary>
internal static class FitsRowOrder
{
    /// <summary>
    /// FITS headers come in 2880-byte blocks of thirty-six 80-character cards, and data begins at
    /// the block after END.
    /// </summary>
    private const int Block = 2880;
    private const int Card = 80;

    public static bool MatchInput(string input, string output)
    {
        var source = Read(input);
        var result = Read(output);
        // A file with no ROWORDER card counts as not top-down, so it matches a bottom-up input and
        // is left unchanged.
        if (source.TopDown == result.TopDown) return false;

        using var file = new FileStream(output, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // For example, a 4000-wide image with BITPIX -32 gives 4000 * 4 = 16000 bytes per row.
        var row = result.Width * result.BytesPerSample;
        var upper = new byte[row];
        var lower = new byte[row];
        for (var plane = 0; plane < result.Planes; plane++)
        {
            var start = result.DataStart + (long)plane * result.Height * row;
            // Height / 2 rounds down, so with an odd height the middle row stays put; height 5
            // swaps rows 0 and 4, then 1 and 3.
            for (var y = 0; y < result.Height / 2; y++)
            {
                var top = start + (long)y * row;
                var bottom = start + (long)(result.Height - 1 - y) * row;
                file.Position = top;
                file.ReadExactly(upper);
                file.Position = bottom;
                file.ReadExactly(lower);
                file.Position = top;
                file.Write(lower);
                file.Position = bottom;
                file.Write(upper);
            }
        }

        // The card is overwritten in place, and both candidate texts are exactly 80 characters, so
        // no other card moves.
        if (result.RowOrderCardOffset is { } offset)
        {
            var restored = source.RowOrderCard ?? "COMMENT   Row order restored to the input's by IxvoRia".PadRight(Card);
            file.Position = offset;
            file.Write(Encoding.ASCII.GetBytes(restored));
        }

        return true;
    }

    private static Layout Read(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var card = new byte[Block];
        var span = 0L;
        int? bitpix = null, width = null, height = null, planes = null;
        long? rowOrderCardOffset = null;
        string? rowOrderCard = null;
        var topDown = false;
        while (true)
        {
            // A short read means the header ended before an END card, so the file is refused.
            if (file.Read(card, 0, Block) != Block)
                throw new InvalidOperationException($"'{Path.GetFileName(path)}' is not a complete FITS header.");

            for (var i = 0; i < Block; i += Card)
            {
                var line = Encoding.ASCII.GetString(card, i, Card);
                var keyword = line[..8].TrimEnd();
                if (keyword == "END")
                {
                    // An absent NAXIS3, or one below 1, means a single plane, and the sample size
                    // is |BITPIX|/8, so -32 gives 4 bytes.
                    if (bitpix is null || width is not > 0 || height is not > 0)
                        throw new InvalidOperationException($"'{Path.GetFileName(path)}' has no image dimensions.");
                    return new Layout(span + Block, width.Value, height.Value, Math.Max(planes ?? 1, 1), Math.Abs(bitpix.Value) / 8, topDown, rowOrderCardOffset, rowOrderCard);
                }
                // Only value cards, which have '=' in column 9, are parsed; cards such as COMMENT
                // are skipped.
                if (line.Length < 10 || line[8] != '=') continue;

                var value = line[10..].Split('/')[0].Trim();
                switch (keyword)
                {
                    case "BITPIX": bitpix = Integer(value); break;
                    case "NAXIS1": width = Integer(value); break;
                    case "NAXIS2": height = Integer(value); break;
                    case "NAXIS3": planes = Integer(value); break;
                    case "ROWORDER":
                        // The card's absolute byte offset is kept so that MatchInput can overwrite
                        // it later.
                        rowOrderCardOffset = span + i;
                        rowOrderCard = line;
                        topDown = value.Trim('\'', ' ').Equals("TOP-DOWN", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }
            span += Block;
        }
    }

    /// <summary>
    /// Non-integer text yields null, which Read treats as a missing keyword.
    /// </summary>
    private static int? Integer(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    private sealed record Layout(
        long DataStart,
        int Width,
        int Height,
        int Planes,
        int BytesPerSample,
        bool TopDown,
        long? RowOrderCardOffset,
        string? RowOrderCard);
}
