using System.Buffers.Binary;
using System.Collections;
using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services;

/// <summary>
/// Sets the black point of a FITS image. The level that a thousandth of the picture lies below,
/// scaled by an amount, becomes black. The range above it is stretched back up to full white.
///
/// By default every channel gets its own level. With colours kept, a three-channel image is
/// measured by the brightest channel of each pixel instead. All three channels of a pixel are then
/// dimmed by the same factor, so the proportion between them stays. Nothing is added back
/// afterwards: what gets clipped is gone.
///
/// Channels are indexed 0, 1, 2 for the red, green and blue plane of an RGB image. A one-channel
/// image has index 0 only.
/// </summary>
internal static class BlackPoint
{
    /// <summary>The amount used when none can be read: the full measured level.</summary>
    public const double DefaultAmount = 1.0;

    /// <summary>
    /// The share of a picture's pixels that lie below the measured level: the dimmest thousandth.
    /// </summary>
    internal const double DarkestShare = 0.001;

    /// <summary>
    /// How many pixels are measured to decide where that level is. A picture no larger than this is
    /// measured in full. A larger one is measured at even steps through it.
    /// </summary>
    internal const int SampleSize = 500_000;

    /// <summary>The clamped fraction of the measured level set to black, or <c>null</c> when not applied.</summary>
    public static double? AmountOf(ProcessingOptions? options) => options?.BlackPoint is { } b ? ClampAmount(b.Amount) : null;

    /// <summary>True when the colour of a picture is carried through this step rather than levelled per channel.</summary>
    public static bool KeepsColours(ProcessingOptions? options) => options?.BlackPoint is { KeepColours: true };

    /// <summary>
    /// The step's entry in the record of which options were used, or <c>null</c> when it was off.
    /// The amount is shown only when it is below 100%.
    /// </summary>
    public static string? Tag(ProcessingOptions? options)
    {
        // Off when the options carry no black point block. An amount of exactly 0 still yields a
        // tag, "BlackPt 0%".
        if (AmountOf(options) is not { } amount) return null;
        var tag = amount < 1 ? $"BlackPt {Percent(amount)}" : "BlackPt";
        return KeepsColours(options) ? $"{tag} (colours kept)" : tag;
    }

    /// <summary>The clamped amount as a whole percentage.</summary>
    public static string Percent(double amount) => $"{Math.Round(ClampAmount(amount) * 100).ToString(System.Globalization.CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// The brightness a <see cref="DarkestShare"/> of a picture falls below, measured from the
    /// samples <paramref name="sampleAt"/> returns for <paramref name="count"/> pixels.
    /// It returns 0 for a picture with no pixels.
    /// </summary>
    internal static double DarkestOf(long count, Func<long, double> sampleAt)
    {
        var sorted = Sample(count, sampleAt);
        // The index rounds down. With 500,000 samples, 0.001 × 499,999 = 499.999 gives index 499.
        // With fewer than 1,001 samples it is index 0, the minimum.
        return sorted.Length == 0 ? 0 : sorted[(int)(DarkestShare * (sorted.Length - 1))];
    }

    /// <summary>
    /// Reads the samples at the positions <see cref="SamplePlan"/> gives, in even steps through
    /// the picture, and returns them sorted.
    /// </summary>
    internal static double[] Sample(long count, Func<long, double> sampleAt)
    {
        // Positions run from 0 in steps of the plan's step. For 1,200,000 pixels the step is 2, so
        // pixels 0..999,998 are read and the tail is never sampled.
        var (size, step) = SamplePlan(count);
        if (size <= 0) return Array.Empty<double>();
        var sample = new double[size];
        for (var i = 0; i < size; i++) sample[i] = sampleAt(i * step);
        Array.Sort(sample);
        return sample;
    }

    /// <summary>
    /// The number of samples taken for a picture of <paramref name="count"/> pixels, at most
    /// <see cref="SampleSize"/>, and the step between them.
    /// </summary>
    internal static (int Size, long Step) SamplePlan(long count)
    {
        // The cast is done only after the Min, so a count above int range cannot overflow. A zero
        // or negative count gives size 0.
        var size = (int)Math.Min(count, SampleSize);
        // Integer division keeps the last position i × step below count, because size × step ≤
        // count.
        return size > 0 ? (size, Math.Max(1, count / size)) : (0, 1);
    }

    /// <summary>
    /// Sets the black point of the FITS file at <paramref name="path"/> in place. It returns what it
    /// measured and what it changed.
    /// </summary>
    /// <param name="path">The FITS file: 16-bit integer or 32-bit float, with one or three channels.</param>
    /// <param name="amount">The fraction of the measured level that becomes black.</param>
    /// <param name="keepColours">
    /// On a three-channel image, measure one level over each pixel's brightest channel. All three
    /// channels of a pixel are then dimmed together. Otherwise every channel is levelled on its own.
    /// </param>
    public static Applied Apply(string path, double amount, bool keepColours = false)
    {
        // A NaN amount becomes 1. Anything outside 0..1 is pulled to the nearest end.
        amount = ClampAmount(amount);

        // FileShare.None holds the file exclusively while it is read and rewritten in place.
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, bufferSize: 64 * 1024);
        var headers = FitsReader.ReadHeadersOnly(file);
        var dataStart = file.Position;

        // A missing keyword reads as 0. That makes absent NAXIS1/NAXIS2 fail the dimension check,
        // and absent NAXIS means one plane.
        int Header(string keyword) => (int)(FitsReader.FindDoubleHeader(headers, keyword) ?? 0);

        var bitPix = Header("BITPIX");
        var width = Header("NAXIS1");
        var height = Header("NAXIS2");
        var planes = Header("NAXIS") >= 3 ? Header("NAXIS3") : 1;
        if (width <= 0 || height <= 0) throw new InvalidOperationException($"'{Path.GetFileName(path)}' has no image dimensions.");
        if (planes != 1 && planes != 3) throw new InvalidOperationException($"'{Path.GetFileName(path)}' has {planes} channels; one or three were expected.");
        if (bitPix != 16 && bitPix != -32)
            throw new InvalidOperationException(
                $"'{Path.GetFileName(path)}' has BITPIX {bitPix}; a black point can be set in a 32-bit float or 16-bit image.");
        // The defaults 0 and 1 leave raw integers unchanged when BZERO/BSCALE are absent.
        var zero = FitsReader.FindDoubleHeader(headers, "BZERO") is { } bzero ? bzero : 0.0;
        var gain = FitsReader.FindDoubleHeader(headers, "BSCALE") is { } bscale ? bscale : 1.0;
        var bytesPerSample = Math.Abs(bitPix) / 8;
        var planeSamples = (long)width * height;
        var planeBytes = planeSamples * bytesPerSample;
        // Checked before any reads, so the per-sample ReadExactly calls cannot run past the end of
        // the file.
        if (file.Length < dataStart + planes * planeBytes)
            throw new InvalidOperationException($"'{Path.GetFileName(path)}' ends before its image data does.");

        // 16-bit data is brought to the 0..1 scale of float data. With BZERO 32768 and BSCALE 1, a
        // stored −32768 reads as 0 and 32767 reads as 1.
        double Read(ReadOnlySpan<byte> raw) => bitPix == -32
            ? BinaryPrimitives.ReadSingleBigEndian(raw)
            : (zero + gain * BinaryPrimitives.ReadInt16BigEndian(raw)) / 65535.0;

        void Write(Span<byte> raw, double value)
        {
            if (bitPix == -32)
            {
                BinaryPrimitives.WriteSingleBigEndian(raw, (float)value);
                return;
            }

            // This is the inverse of Read. Rounding and clamping keep the result within the short
            // range.
            var stored = Math.Clamp(Math.Round((value * 65535 - zero) / gain), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16BigEndian(raw, (short)stored);
        }

        // With colours kept, one level is measured over each pixel's brightest channel and all
        // three channels of a pixel are dimmed together.
        if (keepColours && planes == 3)
            return ApplyToBrightness(file, dataStart, planeSamples, bytesPerSample, amount, Read, Write);

        // Otherwise one level per plane, measured from a sample of that plane.
        var darkest = new double[planes];
        var points = new double[planes];
        for (var p = 0; p < planes; p++)
        {
            var origin = dataStart + p * planeBytes;
            var buffer = new byte[bytesPerSample];
            double At(long index)
            {
                file.Position = origin + index * bytesPerSample;
                file.ReadExactly(buffer);
                var value = Read(buffer);
                // NaN and infinite samples are turned into +∞, so they sort to the top and cannot
                // become the dark level.
                return double.IsFinite(value) ? value : double.PositiveInfinity;
            }

            darkest[p] = DarkestOf(planeSamples, At);
            var level = amount * darkest[p];
            // A level of 0 or less, or 1 or more, is treated as none, which also keeps 1/(1 −
            // level) finite. A NaN level fails both tests and becomes 0.
            points[p] = level > 0 && level < 1 ? level : 0;
        }

        const int chunk = 64 * 1024;
        var plane = new byte[chunk * bytesPerSample];
        // A pixel counts as black only when none of its channels is above zero.
        var black = new BitArray(checked((int)planeSamples), defaultValue: true);
        for (var p = 0; p < planes; p++)
        {
            var level = points[p];
            var inverse = 1 / (1 - level);
            var origin = dataStart + p * planeBytes;

            for (long position = 0; position < planeSamples; position += chunk)
            {
                var count = (int)Math.Min(chunk, planeSamples - position);
                var bytes = count * bytesPerSample;

                file.Position = origin + position * bytesPerSample;
                file.ReadExactly(plane.AsSpan(0, bytes));

                for (var i = 0; i < count; i++)
                {
                    var raw = plane.AsSpan(i * bytesPerSample, bytesPerSample);
                    var value = Read(raw);
                    if (double.IsFinite(value) && level > 0)
                    {
                        // This maps level..1 onto 0..1. With level 0.02, a value of 0.51 becomes
                        // 0.49 / 0.98 = 0.5, and anything at or below 0.02 becomes 0.
                        value = Math.Clamp((value - level) * inverse, 0, 1);
                        Write(raw, value);
                    }
                    // This runs even when the plane is unchanged, so the black count reflects the
                    // original values there. Non-finite values are never > 0, so they do not clear
                    // the bit.
                    if (value > 0) black[(int)(position + i)] = false;
                }

                // A plane with no level is only read, never rewritten.
                if (level > 0)
                {
                    file.Position = origin + position * bytesPerSample;
                    file.Write(plane.AsSpan(0, bytes));
                }
            }
        }

        long dark = 0;
        // Access goes through an int index because BitArray is int-indexed. The length was already
        // proven to fit.
        for (var i = 0; i < (long)black.Length; i++) if (black[(int)i]) dark++;
        return new Applied(darkest, points, planeSamples, dark);
    }

    /// <summary>
    /// Levels a three-channel picture by its brightness rather than channel by channel. Every pixel
    /// is measured by the brightest of its R, G and B, and one level is measured over that
    /// brightness for the whole picture. For every pixel, all three channels are then dimmed by the
    /// same factor, so their proportion is unchanged.
    /// </summary>
    private static Applied ApplyToBrightness(
        FileStream file, long dataStart, long planeSamples, int bytesPerSample, double amount,
        ReadSample read, WriteSample write)
    {
        var planeBytes = planeSamples * bytesPerSample;

        // One sample per planned position, holding the brightest finite value of its three planes.
        var (field, fieldStep) = SamplePlan(planeSamples);
        var sample = new double[field];
        // Starting at −∞ lets the first finite value of any plane win. Any position that is still
        // −∞ afterwards had no finite value in any plane.
        Array.Fill(sample, double.NegativeInfinity);

        // This is a one-sample read buffer.
        var histogram = new byte[bytesPerSample];
        for (var plane = 0; plane < 3; plane++)
        {
            var origin = dataStart + plane * planeBytes;
            for (var i = 0; i < field; i++)
            {
                file.Position = origin + i * fieldStep * bytesPerSample;
                file.ReadExactly(histogram);
                var v = read(histogram);
                if (double.IsFinite(v) && v > sample[i]) sample[i] = v;
            }
        }
        // A pixel unreadable in every plane has no brightness, and is treated as the brightest
        // thing there is.
        for (var i = 0; i < field; i++) if (!double.IsFinite(sample[i])) sample[i] = double.PositiveInfinity;

        Array.Sort(sample);
        // This uses the same index rule as DarkestOf, applied to per-pixel maxima.
        var darkest = field == 0 ? 0.0 : sample[(int)(DarkestShare * (field - 1))];
        var level = amount * darkest;
        // Written with negations so that NaN also gives 0.
        if (!(level > 0) || !(level < 1)) level = 0;
        var rescale = 1 / (1 - level);

        const int chunk = 64 * 1024;
        var plane0 = new byte[chunk * bytesPerSample];
        var plane1 = new byte[chunk * bytesPerSample];
        var plane2 = new byte[chunk * bytesPerSample];
        var planes = new[] { plane0, plane1, plane2 };
        var value = new double[3];

        long black = 0;
        for (long position = 0; position < planeSamples; position += chunk)
        {
            var count = (int)Math.Min(chunk, planeSamples - position);
            var bytes = count * bytesPerSample;

            for (var plane = 0; plane < 3; plane++)
            {
                file.Position = dataStart + plane * planeBytes + position * bytesPerSample;
                file.ReadExactly(planes[plane].AsSpan(0, bytes));
            }

            for (var i = 0; i < count; i++)
            {
                var pixelBrightness = double.NegativeInfinity;
                for (var plane = 0; plane < 3; plane++)
                {
                    value[plane] = read(planes[plane].AsSpan(i * bytesPerSample, bytesPerSample));
                    if (double.IsFinite(value[plane]) && value[plane] > pixelBrightness) pixelBrightness = value[plane];
                }

                if (level > 0 && double.IsFinite(pixelBrightness))
                {
                    // The factor is new brightness ÷ old brightness. With level 0.1 and a maximum
                    // of 0.55, (0.45 / 0.9) / 0.55 ≈ 0.909 is applied to R, G and B alike.
                    var keep = pixelBrightness > 0
                        // The same factor on all three planes keeps their proportion.
                        ? Math.Clamp((pixelBrightness - level) * rescale, 0, 1) / pixelBrightness
                        : 0.0;
                    for (var plane = 0; plane < 3; plane++)
                    {
                        // Non-finite channels are left as stored.
                        if (!double.IsFinite(value[plane])) continue;
                        value[plane] = Math.Clamp(value[plane] * keep, 0, 1);
                        write(planes[plane].AsSpan(i * bytesPerSample, bytesPerSample), value[plane]);
                    }
                }

                // Counted from the values as they now stand; a plane without a finite value does
                // not count as black.
                if (value[0] <= 0 && value[1] <= 0 && value[2] <= 0) black++;
            }

            // Rewrites happen only when a level applies. Otherwise the file is read but left
            // untouched.
            if (level > 0)
            {
                for (var plane = 0; plane < 3; plane++)
                {
                    file.Position = dataStart + plane * planeBytes + position * bytesPerSample;
                    file.Write(planes[plane].AsSpan(0, bytes));
                }
            }
        }

        // There is a single entry for the whole picture. Describe reads Points[0] when KeptColours
        // is set.
        return new Applied([darkest], [level], planeSamples, black, KeptColours: true);
    }

    private delegate double ReadSample(ReadOnlySpan<byte> raw);
    private delegate void WriteSample(Span<byte> raw, double value);

    /// <summary>
    /// What <see cref="Apply"/> measured in the picture it read and what it changed: the darkest
    /// level and the black point per channel, the pixel count, and how many pixels are now black.
    /// </summary>
    public sealed record Applied(
        IReadOnlyList<double> Darkest,
        IReadOnlyList<double> Points,
        long Pixels,
        long Black,
        bool KeptColours = false);

    /// <summary>
    /// A description of what was done: the amount used, the level that became black in each
    /// channel (or in the picture's brightness when colours were kept), and how much of the picture
    /// is now black. Levels are given to four places.
    /// </summary>
    public static string Describe(Applied applied, double amount)
    {
        if (applied.KeptColours)
        {
            if (applied.Points.All(point => point <= 0))
                return $"Black point ({Percent(amount)}, colours kept): the picture's darkest part is already at black; nothing was changed.";

            var blackPercent = applied.Pixels == 0 ? "0%" : (100.0 * applied.Black / applied.Pixels).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
            var portion = ClampAmount(amount) >= 1
                ? "the level a thousandth of the picture lies below, by each pixel's brightest channel"
                : $"{Percent(amount)} of the level a thousandth of the picture lies below, by each pixel's brightest channel";
            return $"Black point ({Percent(amount)}, colours kept): brightness {FormatLevel(applied.Points[0])} " +
                   $"became black ({portion}). Red, green and blue of a pixel were dimmed by the same " +
                   $"factor, so no colour was added; {blackPercent} of the picture is black. Full white " +
                   "was left where it was.";
        }

        // Channel labels are given only for three planes. A single plane gets none.
        var names = applied.Points.Count == 3 ? new[] { "R ", "G ", "B " } : new[] { "" };
        var levels = string.Join(", ", applied.Points.Select((point, i) => names[i] + FormatLevel(point)));
        // Checked after levels are formatted but before they are used, so an unchanged picture is
        // reported without levels.
        if (applied.Points.All(point => point <= 0))
            return $"Black point ({Percent(amount)}): the picture's darkest part is already at black; nothing was changed.";

        var black = applied.Pixels == 0 ? "0%" : (100.0 * applied.Black / applied.Pixels).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
        var portion2 = ClampAmount(amount) >= 1
            ? "the level a thousandth of each channel lies below"
            : $"{Percent(amount)} of the level a thousandth of each channel lies below";
        return $"Black point ({Percent(amount)}): {levels} became black ({portion2}); {black} of the picture is black. Full white was left where it was.";
    }

    internal static string FormatLevel(double value) => value.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The amount limited to 0..1; <see cref="DefaultAmount"/> when it is not a number.</summary>
    public static double ClampAmount(double amount) => double.IsNaN(amount) ? DefaultAmount : Math.Clamp(amount, 0, 1);
}
