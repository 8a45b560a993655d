namespace IxvoRia.Api.Services;

/// <summary>
/// Pure-function image processing helpers used by the per-telescope
/// guide-star cropped-stream endpoint (<c>/camera.png</c> and
/// <c>/camera.jpg</c>). All functions take raw 8-bit grayscale pixels and
/// return new buffers, so the caller is free to encode to PNG or hand the
/// frame off elsewhere.
///
/// Frame format invariants (see <see cref="ZwoServicesFrameReceiver"/>
/// INVARIANT block): the 8-bit path delivers 1 byte per pixel, top-down,
/// no per-row padding. A pixel at column <c>c</c>, row <c>r</c> lives at
/// byte offset <c>r * frameWidth + c</c>.
/// </summary>
public static class GuideStarProcessor
{
    /// <summary>
    /// Crops a square <paramref name="size"/>×<paramref name="size"/> region
    /// from a full-frame buffer, centered on (<paramref name="lockX"/>,
    /// <paramref name="lockY"/>) and clamped to the frame bounds. Returns
    /// the cropped pixels plus the crop's top-left corner the caller will
    /// need to remap the lock-cross overlay.
    ///
    /// If <paramref name="size"/> &gt; <paramref name="frameWidth"/> or
    /// <paramref name="frameHeight"/>, the crop is clamped to those bounds
    /// (no black padding), so the returned buffer may be smaller than
    /// requested. Callers that need a fixed size should check
    /// <see cref="CropAroundLock"/>'s return length against their
    /// expectation.
    /// </summary>
    public static byte[] CropAroundLock(
        ReadOnlySpan<byte> frame,
        int frameWidth,
        int frameHeight,
        double lockX,
        double lockY,
        int size,
        out int cropOriginX,
        out int cropOriginY)
    {
        // Clamping size to the smaller frame side keeps frameWidth - size and frameHeight - size
        // non-negative, so the Clamp bounds below stay ordered; a zero or negative frame dimension
        // yields size 0 and an empty crop.
        size = Math.Min(size, Math.Max(0, Math.Min(frameWidth, frameHeight)));

        int cx = (int)Math.Round(lockX);
        int cy = (int)Math.Round(lockY);
        int half = size / 2;

        // Clamping the origin shifts the window inward at the edges instead of padding, so a lock
        // near a border is no longer centered. Example: size 64, lockX 10 gives cx - half = -22,
        // clamped to 0.
        int originX = Math.Clamp(cx - half, 0, frameWidth - size);
        int originY = Math.Clamp(cy - half, 0, frameHeight - size);

        cropOriginX = originX;
        cropOriginY = originY;

        var crop = new byte[size * size];
        for (int row = 0; row < size; row++)
        {
            // One-byte-per-pixel rows with no padding let each crop row be copied as a single
            // contiguous slice.
            int srcOffset = (originY + row) * frameWidth + originX;
            frame.Slice(srcOffset, size).CopyTo(crop.AsSpan(row * size, size));
        }
        return crop;
    }

    /// <summary>
    /// Returns the brightest pixel value in the buffer. Used to drive the
    /// optional linear/21%/stretch render-mode stretch.
    /// </summary>
    public static byte ComputePeak(ReadOnlySpan<byte> crop)
    {
        byte peak = 0;
        foreach (var p in crop)
            if (p > peak) peak = p;
        return peak;
    }

    /// <summary>
    /// Estimates the sky background using the median of the border ring of
    /// the crop. The guide-star render path uses this so the auto-stretch
    /// can map a chosen percentile of (peak - background) onto the full
    /// byte range, regardless of how dim or bright the surrounding sky is.
    ///
    /// Sampling only the border keeps this robust when the star is large
    /// or off-center: a full-frame median is dominated by the star's own
    /// pixels and gives the wrong background estimate.
    /// </summary>
    public static byte EstimateBackground(ReadOnlySpan<byte> crop, int width, int height, int borderPx = 8)
    {
        // Capture the ring into a list we can sort. Avoid allocating a
        // value-tuple pair list: border pixels are a small fraction of
        // total pixels and we already have the buffer.
        if (borderPx * 2 >= Math.Min(width, height))
            borderPx = Math.Max(1, Math.Min(width, height) / 4);

        // The capacity is an upper bound on the ring size; the list never needs to grow.
        var samples = new List<byte>(4 * borderPx * Math.Max(width, height));

        // Top and bottom bands
        for (int r = 0; r < borderPx; r++)
        {
            int topRow = r * width;
            int botRow = (height - 1 - r) * width;
            for (int c = 0; c < width; c++)
            {
                samples.Add(crop[topRow + c]);
                samples.Add(crop[botRow + c]);
            }
        }
        // Left and right bands (excluding the corners already counted)
        for (int r = borderPx; r < height - borderPx; r++)
        {
            int rowOffset = r * width;
            for (int c = 0; c < borderPx; c++)
            {
                samples.Add(crop[rowOffset + c]);
                samples.Add(crop[rowOffset + width - 1 - c]);
            }
        }

        samples.Sort();
        // Upper median: with an even count this takes the higher of the two middle values rather
        // than averaging them.
        return samples[samples.Count / 2];
    }

    /// <summary>
    /// Returns a horizontal 1D cross-section through the peak row of a
    /// grayscale crop, for the diagnostic profile overlay.
    /// The peak row is found from the per-row max, so the profile always
    /// cuts through the brightest part of the image.
    /// Returns empty when the dimensions or buffer length aren't usable so
    /// the caller can skip rendering.
    /// </summary>
    public static int[] ComputeProfile(ReadOnlySpan<byte> crop, int width, int height)
    {
        // A buffer shorter than width × height would make the row loops read past its end.
        if (width <= 0 || height <= 0 || crop.Length < width * height)
            return Array.Empty<int>();

        int peakRow = 0;
        byte peakValue = 0;
        for (int r = 0; r < height; r++)
        {
            byte rowMax = 0;
            int rowOffset = r * width;
            for (int c = 0; c < width; c++)
                if (crop[rowOffset + c] > rowMax) rowMax = crop[rowOffset + c];
            // Strict greater-than keeps the first (topmost) row when several rows share the peak
            // value; an all-zero crop profiles row 0.
            if (rowMax > peakValue)
            {
                peakValue = rowMax;
                peakRow = r;
            }
        }

        var profile = new int[width];
        int peakRowOffset = peakRow * width;
        for (int c = 0; c < width; c++)
            profile[c] = crop[peakRowOffset + c];
        return profile;
    }

    // --- Half-Flux Diameter (HFD) ---------------------------------------
    //
    // Algorithm:
    //   1. Background from the border-ring median, threshold 5% above it
    //   2. Flux-weighted centroid over pixels above the threshold
    //   3. Sort those pixels by distance from the centroid
    //   4. Cumulative flux walk outward → half-flux radius → HFD

    /// <summary>
    /// Computes the half-flux diameter (HFD) of the star inside a grayscale
    /// crop. Returns 0 when the crop has no pixels above the background
    /// threshold. Caller is responsible for converting to arcseconds if a
    /// pixel scale is available.
    /// </summary>
    public static double ComputeHfd(ReadOnlySpan<byte> crop, int width, int height)
    {
        // Background: median of the crop's border ring.
        byte background = EstimateBackground(crop, width, height, borderPx: 8);

        // Star threshold: background plus 5% of (peak - background), but
        // at least 2 counts so flat noise doesn't pass.
        byte peak = 0;
        foreach (var p in crop) if (p > peak) peak = p;
        int range = Math.Max(0, peak - background);
        // The floor of 2 counts applies even when peak equals background, so a flat crop has
        // nothing above threshold and returns 0. Example: background 20, peak 220 gives 20 + 10 =
        // 30.
        int threshold = background + Math.Max(2, (int)Math.Round(range * 0.05));

        // Flux-weighted centroid on threshold-subtracted pixels above
        // threshold.
        double totalFlux = 0, sumX = 0, sumY = 0;
        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * width;
            for (int col = 0; col < width; col++)
            {
                // Subtracting the threshold rather than the background weights pixels by their
                // excess over the cut, so faint halo pixels contribute little to both centroid and
                // flux.
                int v = crop[rowOffset + col] - threshold;
                if (v <= 0) continue;
                totalFlux += v;
                sumX += col * v;
                sumY += row * v;
            }
        }
        // A zero total means no pixel cleared the threshold; returning early avoids dividing by
        // zero for the centroid.
        if (totalFlux <= 0) return 0;

        double cx = sumX / totalFlux;
        double cy = sumY / totalFlux;

        // Distance from the centroid and flux of every pixel above threshold.
        var samples = new List<(double Distance, double Flux)>(width * height / 4);
        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * width;
            for (int col = 0; col < width; col++)
            {
                int v = crop[rowOffset + col] - threshold;
                if (v <= 0) continue;
                double dx = col - cx;
                double dy = row - cy;
                samples.Add((Math.Sqrt(dx * dx + dy * dy), v));
            }
        }
        // The second pass uses the same threshold test as the first, so this only triggers if the
        // passes disagree.
        if (samples.Count == 0) return 0;

        // Sorting by distance from the centroid turns the cumulative flux walk into an
        // enclosed-flux curve.
        samples.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // Walk outward accumulating flux until half the total is enclosed.
        // HFD = 2 × distance at the crossing.
        double halfTotal = totalFlux / 2.0;
        double runningTotal = 0;
        foreach (var (distance, flux) in samples)
        {
            runningTotal += flux;
            // The crossing is taken at the first pixel whose cumulative flux reaches half, with no
            // interpolation, so the result is quantised to pixel distances.
            if (runningTotal >= halfTotal)
                return 2.0 * distance;
        }

        // Floating-point rounding could leave the running sum just short of half the total; the
        // outermost distance is then the fallback.
        return 2.0 * samples[^1].Distance;
    }
}
