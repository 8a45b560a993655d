namespace IxvoRia.Api.Services;

/// <summary>
/// Bilinear demosaicing for a Bayer mosaic.
/// </summary>
public static class BayerDebayer
{
    public enum Pattern { RGGB, BGGR, GRBG, GBRG }

    /// <summary>
    /// The pattern named by the <c>BAYERPAT</c> header, or <c>null</c> when the header is missing or names no known
    /// pattern.
    /// </summary>
    public static Pattern? Detect(List<FitsReader.FitsHeader> headers)
    {
        FitsReader.FitsHeader? header = FitsReader.FindHeader(headers, "BAYERPAT");
        // Surrounding spaces and letter case are ignored, so " rggb " matches RGGB.
        return header == null ? null : header.Value.Trim().ToUpperInvariant() switch
        {
            "RGGB" => Pattern.RGGB,
            "BGGR" => Pattern.BGGR,
            "GRBG" => Pattern.GRBG,
            "GBRG" => Pattern.GBRG,
            _ => null,
        };
    }

    /// <summary>
    /// Interpolates the three colour planes of a mosaic sampled with <paramref name="pattern"/>. The three planes
    /// span the whole frame.
    /// </summary>
    /// <remarks>
    /// Each site keeps its own sample. At a red or blue site green is the mean of the four orthogonal neighbours and
    /// the opposite colour the mean of the four diagonal ones; at a green site each missing colour is the mean of its
    /// two neighbours in the row or in the column. Neighbours beyond the frame repeat the edge pixel.
    /// </remarks>
    public static (double[] R, double[] G, double[] B) Bilinear(double[] pixels, int width, int height, Pattern pattern)
    {
        double At(int x, int y)
        {
            // Indices beyond the frame are pinned to the nearest edge, so border pixels average
            // copies of themselves rather than reading outside the array.
            var clampedX = x < 0 ? 0 : x >= width ? width - 1 : x;
            var clampedY = y < 0 ? 0 : y >= height ? height - 1 : y;
            return pixels[clampedY * width + clampedX];
        }

        // Each plane is full size and every pixel gets all three values, so nothing is left at
        // zero.
        var r = new double[pixels.Length];
        var g = new double[pixels.Length];
        var b = new double[pixels.Length];
        var matrix = MatrixFor(pattern);

        for (var y = 0; y < height; y++)
        {
            // The pattern repeats every two rows and columns; for row and column 0 it starts at
            // the block's top-left corner, whatever the image origin.
            var row = matrix[y % 2];
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                var sampled = row[x % 2];
                var value = pixels[index];

                if (sampled == 'R')
                {
                    // At a red site the four orthogonal neighbours are green and the four diagonal
                    // ones blue in every supported pattern.
                    r[index] = value; g[index] = (At(x - 1, y) + At(x + 1, y) + At(x, y - 1) + At(x, y + 1)) / 4;
                    b[index] = (At(x - 1, y - 1) + At(x + 1, y - 1) + At(x - 1, y + 1) + At(x + 1, y + 1)) / 4;
                    continue;
                }

                if (sampled == 'B')
                {
                    b[index] = value; g[index] = (At(x - 1, y) + At(x + 1, y) + At(x, y - 1) + At(x, y + 1)) / 4;
                    r[index] = (At(x - 1, y - 1) + At(x + 1, y - 1) + At(x - 1, y + 1) + At(x + 1, y + 1)) / 4;
                    continue;
                }

                // A green site: the row's other colour lies beside it, the remaining one above and below.
                g[index] = value;
                // The colour beside a green site is whatever the row holds in the other column, R
                // in an RGGB top row and B in its bottom row.
                var otherBeside = row[(x + 1) % 2];
                var horizontal = (At(x - 1, y) + At(x + 1, y)) / 2;
                var vertical = (At(x, y - 1) + At(x, y + 1)) / 2;

                if (otherBeside == 'R') { r[index] = horizontal; b[index] = vertical; }
                else { b[index] = horizontal; r[index] = vertical; }
            }
        }

        return (r, g, b);
    }

    /// <summary>
    /// The switch is exhaustive over the enum; only a value cast from an undefined number reaches
    /// the throw.
    /// </summary>
    private static char[][] MatrixFor(Pattern p) => p switch
    {
        // p[y % 2][x % 2] is the colour sampled at (x, y): each 2x2 block read row by row.
        Pattern.RGGB => [
            ['R', 'G'],
            ['G', 'B'],
        ],
        Pattern.BGGR => [
            ['B', 'G'],
            ['G', 'R'],
        ],
        Pattern.GRBG => [
            ['G', 'R'],
            ['B', 'G'],
        ],
        Pattern.GBRG => [
            ['G', 'B'],
            ['R', 'G'],
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(p)),
    };
}
