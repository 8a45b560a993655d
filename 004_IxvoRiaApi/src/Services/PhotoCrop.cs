namespace IxvoRia.Api.Services;

using System.Globalization;
using System.Text;
using IxvoRia.Api.DTOs;
using static FitsReader;

/// <summary>
/// Cuts the same border off every channel master before anything else reads
/// their size.
///
/// Siril's crop command acts on the currently loaded frame alone, so this
/// command builds one Siril script that loads a scratch copy of each master,
/// crops it and saves it under the channel's name in the work folder. The
/// stack's own masters are never modified.
///
/// Afterwards every output is checked: it must exist, have the planned size
/// and keep the bit depth of its input.
/// </summary>
public static class PhotoCrop
{
    /// <summary>
    /// What the request meant by a number: a share of the master, or a whole
    /// number of pixels taken from every edge.
    /// </summary>
    public const string Percent = "percent";

    /// <summary>
    /// The unit names are compared without regard to case.
    /// </summary>
    public const string Pixels = "pixels";

    /// <summary>
    /// Explains why a requested border cannot be used, or null when it can.
    /// Percent is limited to under 50, because that much from each side leaves
    /// nothing of the image.
    /// </summary>
    public static string? RequestProblem(CropOptions crop)
    {
        // Units are matched without regard to case, so "Percent" and "PIXELS" are accepted too.
        bool percent = IsPercent(crop);
        if (!percent && !IsPixels(crop))
        {
            return "Choose whether the crop is in percent or in pixels.";
        }
        // NaN and infinity are refused along with zero and negatives.
        if (!double.IsFinite(crop.Value) || crop.Value <= 0)
        {
            return "Enter a crop larger than zero.";
        }
        if (percent && crop.Value >= 50)
        {
            return "A crop of 50% or more from each side leaves nothing of the image.";
        }
        // Fractional pixels are refused rather than rounded, so the border reported is exactly the
        // one cut.
        if (!percent && crop.Value != Math.Floor(crop.Value))
        {
            return "A crop in pixels must be a whole number.";
        }
        return null;
    }

    /// <summary>
    /// How the border is said back, in words: "35%" or "5252 px", never
    /// "0.35" / "5252.0".
    /// </summary>
    public static string Describe(CropOptions crop)
    {
        // Percent keeps up to three decimals without trailing zeros, so 12.5 shows as "12.5%";
        // pixels are already whole once the request has passed validation.
        return IsPercent(crop)
            ? crop.Value.ToString("0.###", CultureInfo.InvariantCulture) + "%"
            : crop.Value.ToString("0", CultureInfo.InvariantCulture) + " px";
    }

    /// <summary>
    /// One plan per channel: both paths, where its master lies, and the region
    /// the clamped border leaves. Everything later works from this — the
    /// announcement, what Siril is given, and the verification that says what
    /// happened. The three must never describe three different borders.
    /// </summary>
    internal static IReadOnlyList<Plan> PlanFor(
        CropOptions crop,
        IReadOnlyDictionary<string, string> masters,
        IReadOnlyList<string> channels,
        string workDir)
    {
        string? problem = RequestProblem(crop);
        if (problem != null)
        {
            throw new InvalidOperationException(problem);
        }
        var plans = new List<Plan>(channels.Count);
        foreach (string channel in channels)
        {
            // Every listed channel must have a master; a channel missing from the dictionary
            // throws here before any plan is returned.
            string source = masters[channel];
            double? width;
            double? height;
            double? bitPix;
            try
            {
                var headers = ReadHeadersOnly(source);
                width = FindDoubleHeader(headers, "NAXIS1");
                height = FindDoubleHeader(headers, "NAXIS2");
                bitPix = FindDoubleHeader(headers, "BITPIX");
            }
            catch (Exception)
            {
                bitPix = null;
                // A header that cannot be read is treated like a missing size, so the failure is
                // reported under the channel's name instead of as a raw read error.
                width = height = bitPix;
            }
            // BITPIX may be null and the plan still goes ahead; only the size is required, and a
            // null depth later skips the depth check.
            if (width is null || width <= 0 || height is null || height <= 0)
            {
                throw new InvalidOperationException(
                    "The size of the " + channel + " master could not be read, so it cannot be cropped.");
            }

            // Percent is taken of each axis separately and rounded to whole pixels, half away from
            // zero: 10% of a 4001 px width is 400.1, so 400 px, and 12.5% of 4004 is 500.5, so 501
            // px.
            double cropX = IsPercent(crop) ? Math.Round(width.Value * crop.Value / 100.0, MidpointRounding.AwayFromZero) : crop.Value;
            double cropY = IsPercent(crop) ? Math.Round(height.Value * crop.Value / 100.0, MidpointRounding.AwayFromZero) : crop.Value;
            // The validator only knows the request, not the master, so a pixel border wider than
            // half the image is caught here; 2000 px from each side of a 4000 px axis leaves 0 and
            // is refused, while 1999 leaves 2.
            if (width.Value - 2 * cropX < 1 || height.Value - 2 * cropY < 1)
            {
                throw new InvalidOperationException(
                    "A crop of " + Describe(crop) + " from each side leaves nothing of the "
                    + (int)width.Value + " × " + (int)height.Value
                    + " px " + channel + " master.");
            }

            plans.Add(new Plan(
                channel,
                source,
                Path.Combine(workDir, "uncropped_" + channel + ".fit"),
                Path.Combine(workDir, channel + ".fit"),
                (int)width.Value,
                (int)height.Value,
                (int)cropX,
                (int)cropY,
                (int)(width.Value - 2 * cropX),
                (int)(height.Value - 2 * cropY),
                bitPix));
        }
        return plans;
    }

    /// <summary>
    /// Lists the border and each channel's size before and after, taken from the same plans that
    /// the script and the verification use.
    /// </summary>
    internal static IEnumerable<string> Announce(CropOptions crop, IReadOnlyList<Plan> plans)
    {
        yield return plans.Count == 1
            ? "Cropping " + Describe(crop) + " from each side before anything else. The stack's own master is not modified."
            : "Cropping " + Describe(crop) + " from each side of " + plans.Count + " channels before anything else. "
              + "The stack's own masters are not modified.";
        foreach (Plan plan in plans)
        {
            yield return "  " + plan.Channel + ": " + plan.Width + " × " + plan.Height
                         + " px → " + plan.CroppedWidth + " × " + plan.CroppedHeight + " px";
        }
    }

    /// <summary>
    /// The outputs are this session's, so anything already sitting there is a
    /// stale file and the check below must not be able to be pleased by one;
    /// the inputs are copies so a master is never the file being written.
    /// </summary>
    internal static void StageInputs(IReadOnlyList<Plan> plans)
    {
        foreach (Plan plan in plans)
        {
            // The output is deleted first so that a file from an earlier session cannot pass the
            // existence and size checks in Verify.
            File.Delete(plan.Output);
            File.Delete(plan.Input);
            // The scratch input is linked or copied from the master, so Siril loads and crops the
            // copy and the master itself is never the file being written.
            FileLinker.LinkOrCopy(plan.Input, plan.Source);
        }
    }

    /// <summary>
    /// Builds one script for all channels, because crop acts only on the frame that is currently
    /// loaded.
    /// </summary>
    internal static string Script(string workDir, IReadOnlyList<Plan> plans)
    {
        var sb = new StringBuilder();
        sb.AppendLine("requires 0.99.8");
        sb.AppendLine("setext fit");
        sb.AppendLine();
        sb.AppendLine("cd " + SirilScript.Quote(workDir));
        foreach (Plan plan in plans)
        {
            // Siril loads by name relative to the work folder set by cd, with the extension taken
            // from setext, so only the bare file name is given.
            sb.AppendLine("load " + Path.GetFileNameWithoutExtension(plan.Input));
            // Invariant culture keeps the numbers free of local separators; X and Y are the border
            // size, which is the top-left corner of the region kept.
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"crop {plan.X} {plan.Y} {plan.CroppedWidth} {plan.CroppedHeight}"));
            // Saving under the channel name writes the Output path planned earlier, which Verify
            // then looks for.
            sb.AppendLine("save " + plan.Channel);
        }
        sb.AppendLine("close");
        return sb.ToString();
    }

    /// <summary>
    /// One channel missing is as fatal as all of them: a freshly cut border
    /// cannot be stacked as if it had not happened. The inputs are deleted
    /// afterwards whether or not the check passed.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Verify(
        IReadOnlyList<Plan> plans,
        string? sirilLog)
    {
        try
        {
            var missing = plans
                .Where(plan => !File.Exists(plan.Output))
                .Select(plan => plan.Channel)
                .ToList();
            if (missing.Count > 0)
            {
                string? problem = SirilProcessingService.LastSirilProblem(sirilLog);
                throw new InvalidOperationException(
                    "The crop did not produce " + string.Join(", ", missing)
                    + (problem == null ? "" : ": " + problem) + ". Nothing was combined; see the processing log.");
            }
            // Exists is not enough: the output must also have the planned size.
            foreach (Plan plan in plans)
            {
                var headers = ReadHeadersOnly(plan.Output);
                double? naxis1 = FindDoubleHeader(headers, "NAXIS1");
                double? naxis2 = FindDoubleHeader(headers, "NAXIS2");
                // The comparison is against the plan, so a wrong size fails even when the file
                // exists.
                if (naxis1 != plan.CroppedWidth || naxis2 != plan.CroppedHeight)
                {
                    throw new InvalidOperationException(
                        "The crop left " + plan.Channel + " at " + naxis1 + " × " + naxis2
                        + " px where " + plan.CroppedWidth + " × " + plan.CroppedHeight
                        + " px was asked for. Nothing was combined.");
                }
                double? bitPix = FindDoubleHeader(headers, "BITPIX");
                // A master whose depth could not be read at planning time is not checked for depth
                // here.
                if (plan.BitPix != null && bitPix != plan.BitPix)
                {
                    // A change of depth is a change nobody asked for.
                    throw new InvalidOperationException(
                        "The crop changed the bit depth of " + plan.Channel + " (BITPIX " + bitPix
                        + " instead of " + plan.BitPix + "). Nothing was combined; check Siril's 16-bit output preference.");
                }
            }
            // Only when every channel passed is the channel-to-output map returned; the comparer
            // is ordinal, so channel names are case-sensitive.
            return plans.ToDictionary(plan => plan.Channel, plan => plan.Output, StringComparer.Ordinal);
        }
        finally
        {
            // The scratch inputs are removed whatever the outcome, and a failed delete is ignored
            // so that it cannot hide the real result.
            foreach (Plan plan in plans)
            {
                try
                {
                    File.Delete(plan.Input);
                }
                catch
                {
                    // A finished scratch file never fails a crop.
                }
            }
        }
    }

    private static bool IsPercent(CropOptions crop)
    {
        return string.Equals(crop.Unit, Percent, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPixels(CropOptions crop)
    {
        return string.Equals(crop.Unit, Pixels, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record Plan(
        string Channel,
        string Source,
        string Input,
        string Output,
        int Width,
        int Height,
        int X,
        int Y,
        int CroppedWidth,
        int CroppedHeight,
        double? BitPix);
}
