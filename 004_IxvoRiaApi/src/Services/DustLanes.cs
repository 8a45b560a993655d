namespace IxvoRia.Api.Services;

/// <summary>
/// The "Dust Lanes" step: brings out dark nebulosity against its brighter
/// surroundings.
///
/// The brightest value across the planes is opened to remove stars, and the
/// lanes are found as what lies below a closing of that over LaneWidth
/// pixels. Where the surroundings are bright enough, the gain darkens the
/// lane further by a power of its ratio to the filled surface; the same gain
/// is applied to every plane.
///
/// The step writes back to the source FITS in its own BITPIX (32-bit float or
/// 16-bit), in place, leaving every header card as it was.
/// </summary>
internal static class DustLanes
{
    public const string Subtle = "Subtle";
    public const string Mild = "Mild";
    public const string Medium = "Medium";

    public const string DefaultLevel = Mild;
    public static readonly IReadOnlyList<string> Levels = [Subtle, Mild, Medium];

    /// <summary>
    /// Maps a level to its known spelling, falling back to the default for an
    /// unknown or empty value.
    /// </summary>
    public static string Normalize(string? level)
        => Levels.FirstOrDefault(known => string.Equals(known, level?.Trim(),
               StringComparison.OrdinalIgnoreCase)) ?? DefaultLevel;

    /// <summary>The level the caller asked for, or null when the step was off.</summary>
    public static string? LevelOf(Api.DTOs.ProcessingOptions options)
        => options?.DustLanes is { } dustLanes ? Normalize(dustLanes.Level) : null;

    internal const int StarSize = 7;
    internal const int LaneWidth = 51;

    /// <summary>Sigma, in pixels, of the blur that measures the surroundings' brightness.</summary>
    internal const double SurroundingsSigma = 30;

    /// <summary>
    /// How bright the surroundings must be before the gain acts at all, and
    /// where it acts in full.
    /// </summary>
    internal const double WeightStart = 0.35;
    internal const double WeightFull = 0.7;

    /// <returns>What the step did to the image: how many pixels it darkened
    /// and how deep the strongest cut went.</returns>
    public static DustLanes.Applied Apply(string path, string level)
    {
        var strength = StrengthOf(level);

        // The file is opened exclusively for the whole run, so no other reader sees a
        // half-rewritten image.
        using var raw = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 65536);
        var headers = FitsReader.ReadHeadersOnly(raw);
        var dataStart = raw.Position;
        var name = Path.GetFileName(path);

        // A missing keyword reads as 0, which the checks below reject for dimensions and BITPIX.
        int header(string keyword) => (int)(FitsReader.FindDoubleHeader(headers, keyword) ?? 0);
        var bitPix = header("BITPIX");
        var width = header("NAXIS1");
        var height = header("NAXIS2");
        // With a two-axis image, NAXIS3 is not read and the image is treated as one plane.
        var channels = header("NAXIS") >= 3 ? header("NAXIS3") : 1;
        if (width <= 0 || height <= 0)
            throw new InvalidOperationException($"'{name}' has no image dimensions.");
        if (channels != 1 && channels != 3)
            throw new InvalidOperationException($"'{name}' has {channels} channels; one or three were expected.");
        if (bitPix is not (16 or -32))
            throw new InvalidOperationException(
                $"'{name}' has BITPIX {bitPix}; dust lanes can be enhanced in a 32-bit float or 16-bit image.");

        var zero = FitsReader.FindDoubleHeader(headers, "BZERO") ?? 0.0;
        var scale = FitsReader.FindDoubleHeader(headers, "BSCALE") ?? 1.0;

        // Every sample is mapped to a value in 0..1: floats are used as stored, and 16-bit values
        // go through BZERO and BSCALE and then divide by 65535. For example, with BZERO 32768 and
        // BSCALE 1, a raw 32767 reads as 1.0.
        double Bitpix(ReadOnlySpan<byte> bytes)
            => bitPix == -32
                ? System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(bytes)
                : (zero + scale * System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(bytes)) / 65535.0;

        var pixelBytes = Math.Abs(bitPix) / 8;
        // Checked, so a width times height beyond int range throws instead of wrapping around into
        // a short buffer.
        var channelPixels = checked(width * height);
        var channelBytes = (long)channelPixels * pixelBytes;
        // Checked before any write, so a truncated file is rejected without being changed.
        if (raw.Length < dataStart + channels * channelBytes)
            throw new InvalidOperationException($"'{name}' ends before its image data does.");

        // The whole image has to be read before the first byte changes: the gain
        // at any pixel depends on the brightness around it.
        var chunk = new byte[65536 * pixelBytes];
        // Starts at zero, so a pixel whose planes are all NaN or negative stays 0 and the gain
        // leaves it alone.
        var brightness = new float[channelPixels];
        for (var plane = 0; plane < channels; plane++)
        {
            raw.Position = dataStart + plane * channelBytes;
            for (var offset = 0; offset < channelPixels; offset += 65536)
            {
                var pixels = Math.Min(65536, channelPixels - offset);
                raw.ReadExactly(chunk.AsSpan(0, pixels * pixelBytes));
                for (var i = 0; i < pixels; i++)
                {
                    var value = (float)Bitpix(chunk.AsSpan(i * pixelBytes, pixelBytes));
                    // The brightest of the planes, so a star whose colours peak
                    // at different pixels still counts as one.
                    if (float.IsFinite(value) && value > brightness[offset + i])
                        brightness[offset + i] = value;
                }
            }
        }

        var gain = DustLanes.Gain(brightness, width, height, checked(strength));

        // Counts the pixels the gain darkens by more than one 8-bit step, and
        // the deepest cut.
        var darkened = 0L;
        // Starts at 1, meaning no cut; it stays 1 when the gain darkens nothing.
        var deepest = 1.0;
        for (var i = 0; i < gain.Length; i++)
        {
            // A darkening counts only below 1 - 1/255, about 0.996, which is less than one 8-bit
            // step.
            if (gain[i] < 1.0 - 1.0 / 255) darkened++;
            if (gain[i] < deepest) deepest = gain[i];
        }

        for (var plane = 0; plane < channels; plane++)
        {
            var offset = dataStart + plane * channelBytes;
            for (var start = 0; start < channelPixels; start += 65536)
            {
                var pixels = Math.Min(65536, channelPixels - start);
                var bytes = pixels * pixelBytes;

                raw.Position = offset + (long)start * pixelBytes;
                raw.ReadExactly(chunk.AsSpan(0, bytes));
                var changed = false;
                for (var i = 0; i < pixels; i++)
                {
                    var g = gain[start + i];
                    // Pixels with a gain of 1 are skipped, and a chunk in which nothing changed is
                    // never written back.
                    if (g >= 1f) continue; // the gain is the identity there, so not a byte to rewrite

                    var raw16 = chunk.AsSpan(i * pixelBytes, pixelBytes);
                    var value = Bitpix(raw16);
                    if (!double.IsFinite(value)) continue;

                    // Clamped to 0..1 because the 16-bit path writes values in that range back as
                    // ADU.
                    value = Math.Clamp(value * g, 0.0, 1.0);
                    if (bitPix == -32)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(raw16, (float)value);
                    }
                    else
                    {
                        // Back through the card's own zero and scale, so the
                        // value reads back the same way it was read.
                        var adu = Math.Clamp(Math.Round((value * 65535.0 - zero) / scale),
                            short.MinValue, short.MaxValue);
                        // The clamp before this keeps the cast inside short range, so a value near
                        // a limit saturates instead of wrapping.
                        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(raw16, (short)adu);
                    }

                    changed = true;
                }

                if (changed)
                {
                    raw.Position = offset + (long)start * pixelBytes;
                    raw.Write(chunk.AsSpan(0, bytes));
                }
            }
        }

        return new Applied(channelPixels, darkened, deepest);
    }

    /// <summary>
    /// What the step did: how many pixels a plane has, how many it darkened,
    /// and the smallest gain it applied.
    /// </summary>
    public sealed record Applied(long Pixels, long Darkened, double Deepest);

    public static string Describe(Applied applied, string level)
    {
        var strength = Normalize(level).ToLowerInvariant();
        if (applied.Darkened == 0)
            return $"Dust lanes ({strength}): nothing in the picture is both darker than its surroundings and bright enough for the step to act on; nothing was changed.";

        // Math.Max guards against a division by zero; Apply always passes a positive pixel count.
        var percent = (100.0 * applied.Darkened / Math.Max(1, applied.Pixels)).ToString("0.0",
            System.Globalization.CultureInfo.InvariantCulture);
        // For example, a deepest gain of 0.62 reads as "the deepest lane by 38%".
        var deepest = (100.0 * (1 - applied.Deepest)).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        return $"Dust lanes ({strength}): {percent}% of the picture was darkened, the deepest lane by {deepest}%. "
             + "Only what is darker than its surroundings is touched, more so the brighter those are; the sky is not.";
    }

    /// <summary>
    /// Computes the per-pixel gain. The brightness is opened over StarSize
    /// pixels (in place) to remove stars, closed over LaneWidth pixels and
    /// blurred to fill the lanes; the ratio of the two, raised to a power that
    /// grows with the strength and the surroundings' brightness, is the gain.
    /// </summary>
    internal static float[] Gain(float[] brightness, int width, int height, double strength)
    {
        var scratch = new float[brightness.Length];

        // Opening is erosion and then dilation; it runs in place, so the caller's brightness array
        // ends up holding the opened image.
        Extreme(brightness, brightness, scratch, width, height, StarSize, max: false);
        Extreme(brightness, brightness, scratch, width, height, StarSize, max: true);
        var opened = brightness;

        var surroundings = new float[brightness.Length];
        Blur(opened, surroundings, scratch, width, height, SurroundingsSigma);

        var filled = new float[brightness.Length];
        // Closing is dilation and then erosion, over a window wide enough to fill in lanes up to
        // about LaneWidth pixels across.
        Extreme(opened, filled, scratch, width, height, LaneWidth, max: true);
        Extreme(filled, filled, scratch, width, height, LaneWidth, max: false);
        Blur(filled, filled, scratch, width, height, LaneWidth / 8.0);

        // `gain` reuses `scratch` rather than allocating another array.
        var gain = scratch;
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var i = row + x;

                // Surroundings too dark: the gain stays out of it.
                var w = Math.Clamp((surroundings[i] - WeightStart) / WeightStart, 0.0, 1.0);
                var weight = w * w * (3 - 2 * w); // smooth-step: no seam where the weight meets 0

                // Opening stays at or below closing, so the ratio is at most 1; the 1e-4 floor
                // keeps a black area from dividing by zero.
                var structure = Math.Min(opened[i] / Math.Max(filled[i], 1e-4f), 1f);
                // For example, at Mild strength (2) with full weight, a structure of 0.8 gives a
                // gain of 0.8² = 0.64.
                gain[i] = w <= 0 || structure >= 1f ? 1f : (float)Math.Pow(structure, strength * weight);
            }
        });
        return gain;
    }

    /// <summary>
    /// A rectangular extreme filter, as two one-dimensional passes: the max or
    /// min over a size×size window is the max (min) over the rows followed by
    /// the max (min) down the columns of that, each as a monotonic-queue pass.
    /// </summary>
    internal static void Extreme(float[] source, float[] target, float[] scratch,
        int width, int height, int size, bool max)
    {
        // With an odd size the window is exactly size wide, for example 51 becomes ±25.
        var half = size / 2;

        // Horizontal pass: each row writes only its own slice of scratch, so
        // rows are independent. One queue per task, not per row.
        System.Threading.Tasks.Parallel.For(
            0, height,
            () => new int[width],
            (y, _, queue) =>
            {
                Slide(source.AsSpan(y * width, width), scratch.AsSpan(y * width, width),
                    half, max, queue);
                return queue;
            },
            _ => { });

        // The vertical pass gathers a column, filters it and scatters it back,
        // with the buffers kept per task rather than allocated per column.
        System.Threading.Tasks.Parallel.For(
            0, width,
            () => (column: new float[height], result: new float[height], queue: new int[height]),
            (x, _, local) =>
            {
                for (var y = 0; y < height; y++)
                    local.column[y] = scratch[y * width + x];

                // Reads only from scratch, so target may be the same array as source.
                Slide(local.column, local.result, half, max, local.queue);

                for (var y = 0; y < height; y++)
                    target[y * width + x] = local.result[y];
                return local;
            },
            _ => { });
    }

    /// <summary>
    /// The classic monotonic-queue sliding window: a deque over indices whose
    /// values decrease front to back (increase, for the min), so the front is
    /// always the window's max (min). The window is clipped at both edges.
    /// </summary>
    private static void Slide(ReadOnlySpan<float> line, Span<float> result,
        int half, bool max, int[] queue)
    {
        var head = 0;
        var tail = 0;
        for (int center = 0, filled = 0; center < line.Length; center++)
        {
            // The window reaches forward to center+half, clipped at the end, and every new sample
            // is pushed exactly once.
            var last = Math.Min(line.Length - 1, center + half);
            for (; filled <= last; filled++)
            {
                var value = line[filled];
                // Equal values are dropped too: the newer one stays in the
                // window longer.
                while (tail > head && (max ? line[queue[tail - 1]] <= value : line[queue[tail - 1]] >= value))
                    tail--;
                queue[tail++] = filled;
            }

            while (queue[head] < center - half) head++;
            // The queue is never empty at this point, since the sample at center itself was pushed
            // and has not left the window.
            result[center] = line[queue[head]];
        }
    }

    /// <summary>
    /// A separable Gaussian, reflected at the edges: the columns are blurred
    /// from `source` into `scratch`, then the rows from `scratch` into
    /// `target`, so `source` and `target` may be the same array.
    /// </summary>
    internal static void Blur(float[] source, float[] target, float[] scratch,
        int width, int height, double sigma)
    {
        // A radius of 4 sigma covers the kernel's tails; for example a sigma of 30 gives a radius
        // of 120 and 241 taps.
        var radius = (int)(4 * sigma + 0.5);
        var kernel = new double[2 * radius + 1];
        var total = 0.0;
        for (var k = -radius; k <= radius; k++)
            total += kernel[k + radius] = Math.Exp(-0.5 * k * k / (sigma * sigma));
        // Normalised so the weights add up to 1, which keeps a flat area at its level.
        for (var i = 0; i < kernel.Length; i++)
            kernel[i] /= total;

        // Each line is filtered independently; each task keeps its own padded
        // line and buffer rather than allocating both per line.
        System.Threading.Tasks.Parallel.For(
            0, width,
            () => (padded: new float[height + 2 * radius], column: new float[height]),
            (x, _, local) =>
            {
                for (var y = 0; y < height; y++)
                    local.column[y] = source[y * width + x];
                Convolve(local.column, local.padded, kernel, radius);
                for (var y = 0; y < height; y++)
                    scratch[y * width + x] = local.column[y];
                return local;
            },
            _ => { });

        System.Threading.Tasks.Parallel.For(
            0, height,
            () => (padded: new float[width + 2 * radius], row: new float[width]),
            (y, _, local) =>
            {
                scratch.AsSpan(y * width, width).CopyTo(local.row);
                Convolve(local.row, local.padded, kernel, radius);
                local.row.CopyTo(target.AsSpan(y * width, width));
                return local;
            },
            _ => { });
    }

    private static void Convolve(float[] line, float[] padded, double[] kernel, int radius)
    {
        var n = line.Length;
        for (var i = 0; i < padded.Length; i++)
            padded[i] = line[Mirror(i - radius, n)];
        for (var center = 0; center < n; center++)
        {
            var sum = 0.0;
            for (var k = 0; k < kernel.Length; k++)
                sum += kernel[k] * padded[center + k];
            line[center] = (float)sum;
        }
    }

    /// <summary>Reflects an index into a line of the given length, folding through the edge.</summary>
    internal static int Mirror(int index, int length)
    {
        // A line of length 1 would otherwise give a period of 2 and a reflection of 1, which is
        // outside the line.
        if (length == 1)
            return 0;
        var period = 2 * length;
        index %= period;
        if (index < 0) index += period;
        // For example, with length 4: -1 maps to 0, 4 to 3 and 5 to 2, so the edge sample is
        // repeated.
        return index < length ? index : period - 1 - index;
    }

    /// <summary>The filter strength for each level.</summary>
    internal static double StrengthOf(string level) => Normalize(level) switch
    {
        Subtle => 1,
        Medium => 3,
        _ => 2,
    };
}
