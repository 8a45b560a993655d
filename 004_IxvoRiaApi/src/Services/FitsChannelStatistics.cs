/*
 * Measures per-channel statistics of a FITS image straight from disk. For each of one or three
 * planes it streams the pixel data in 65,536-pixel chunks and skips zero and non-finite values.
 * Every remaining pixel feeds the mean and standard deviation, and a strided sample of them is
 * kept; after sorting, that sample gives the median and a low percentile. SampleStride sizes the
 * sample, and Median and Low read the sorted sample, falling back to the mean when it is empty.
 */
using System.Buffers.Binary;

namespace IxvoRia.Api.Services;

internal static class FitsChannelStatistics
{
    internal const int MedianSampleLimit = 4_000_000;

    public static IReadOnlyList<Channel> Measure(string path, int medianSampleLimit = MedianSampleLimit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan);
        var headers = FitsReader.ReadHeadersOnly(stream);
        // A missing keyword reads as 0 and the cast truncates fractions, so an absent NAXIS1 or
        // NAXIS2 fails the dimension check below.
        int Dimension(string keyword) => (int)FitsReader.FindDoubleHeader(headers, keyword).GetValueOrDefault();

        var name = Path.GetFileName(path);
        var bitpix = Dimension("BITPIX");
        var width = Dimension("NAXIS1");
        var height = Dimension("NAXIS2");
        // A two-axis image counts as one plane; any third-axis length other than 1 or 3 is
        // rejected below.
        var channels = Dimension("NAXIS") >= 3 ? Dimension("NAXIS3") : 1;
        if (width <= 0 || height <= 0)
            throw new InvalidOperationException($"'{name}' has no image dimensions.");
        if (channels is not (1 or 3))
            throw new InvalidOperationException($"'{name}' has {channels} channels; one or three were expected.");

        // Integer data is scaled toward [0,1] (16-bit by 1/65535, 8-bit by 1/255) so its
        // statistics compare with float files, which are used as stored.
        var divide = bitpix switch
        {
            8 or 16 or -32 or -64 => bitpix switch { 16 => 1.0 / ushort.MaxValue, 8 => 1.0 / byte.MaxValue, _ => 1.0 },
            _ => throw new InvalidOperationException($"'{name}' has BITPIX {bitpix}, which Siril does not save."),
        };
        var bzero = FitsReader.FindDoubleHeader(headers, "BZERO").GetValueOrDefault();
        var bscale = FitsReader.FindDoubleHeader(headers, "BSCALE").GetValueOrDefault(1);
        var bytesPerPixel = Math.Abs(bitpix) / 8;
        var count = (long)width * height;
        // For a 6000×4000 plane (24,000,000 pixels) the stride starts at 6, shares a factor with
        // 6000 and settles at 7, giving a sample array of 3,428,572 slots.
        var stride = SampleStride(count, width, medianSampleLimit);
        var sample = new float[(int)((count + stride - 1) / stride)];
        var buffer = new byte[bytesPerPixel * 65_536];
        var measured = new Channel[channels];

        for (var plane = 0; plane < channels; plane++)
        {
            double sum = 0, sumOfSquares = 0;
            long total = 0, seen = 0;
            var kept = 0;
            // Planes are read back to back with no seeking, so the stream must already sit at the
            // start of the data when the header read returns.
            for (var wanted = count; wanted > 0;)
            {
                var pixels = (int)Math.Min(wanted, buffer.Length / bytesPerPixel);
                var bytes = buffer.AsSpan(0, pixels * bytesPerPixel);
                try { stream.ReadExactly(bytes); }
                catch (EndOfStreamException) { throw new InvalidOperationException($"'{name}' ends before its image data does."); }

                for (var i = 0; i < pixels; i++, seen++)
                {
                    var pixel = bytes.Slice(i * bytesPerPixel, bytesPerPixel);
                    double value = bitpix switch
                    {
                        -64 => BinaryPrimitives.ReadDoubleBigEndian(pixel),
                        -32 => BinaryPrimitives.ReadSingleBigEndian(pixel),
                        16 => bzero + bscale * BinaryPrimitives.ReadInt16BigEndian(pixel),
                        _ => bzero + bscale * pixel[0],
                    };
                    // Zero and non-finite pixels are left out of every statistic, including the
                    // sample.
                    if (value == 0 || !double.IsFinite(value))
                        continue;
                    value *= divide;
                    total++;
                    sum += value;
                    sumOfSquares += value * value;
                    // seen counts every pixel, skipped or not, so sampling follows a fixed grid
                    // and never overruns the array; skipped grid points just leave fewer kept
                    // values.
                    if (seen % stride == 0)
                        sample[kept++] = (float)value;
                }
                wanted -= pixels;
            }
            if (total == 0) { measured[plane] = new(0, 0, 0); continue; }
            var mean = sum / total;
            // Population variance as E[x²] minus mean²; rounding can push it slightly below zero,
            // hence the clamp.
            var sigma = Math.Sqrt(Math.Max(0, sumOfSquares / total - mean * mean));
            Array.Sort(sample, 0, kept);
            measured[plane] = new(Median(sample, kept, mean), sigma, total, Low(sample, kept, mean));
        }
        return measured;
    }

    internal const double LowFraction = 1e-4;

    /// <summary>
    /// Takes the value at the 0.01% position of the sorted sample, e.g. index 300 of 3,000,000 kept
    /// values.
    /// </summary>
    private static double Low(float[] sorted, int count, double fallback) =>
        count == 0 ? fallback : sorted[(int)Math.Min(count - 1, Math.Floor(count * LowFraction))];

    // A stride coprime with the width keeps the sample from landing on one column.
    internal static int SampleStride(long planeSamples, int width, int limit = MedianSampleLimit)
    {
        // Ceiling of samples over limit, at least 1, then stepped up until coprime with the width:
        // 12,000,000 samples, a 4,000,000 limit and width 3000 go from 3 to 7.
        var stride = (int)Math.Max(1, (planeSamples + limit - 1) / limit);
        while (GreatestCommonDivisor(stride, width) != 1) stride++;
        return stride;
    }

    /// <summary>
    /// An even count averages the two middle values in double precision.
    /// </summary>
    private static double Median(float[] values, int count, double fallback) => count == 0 ? fallback
        : count % 2 == 1 ? values[count / 2] : ((double)values[count / 2 - 1] + values[count / 2]) / 2;

    private static int GreatestCommonDivisor(int a, int b) { while (b != 0) { (a, b) = (b, a % b); } return a; }

    public readonly record struct Channel(double Median, double Sigma, long Samples, double Low = 0);
}
