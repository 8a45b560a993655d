using System.Globalization;
using System.Text;

namespace IxvoRia.Api.Services;

/// <summary>
/// Turns the one construct the API sends that is not plain Siril into the plain Siril behind it.
/// </summary>
/// <remarks>
/// <para><c>autoghs [-linked] shadowsclip amount</c> is replaced by <c>ght</c> commands whose symmetry point is
/// <c>median + shadowsclip * sigma</c>, measured on the linear image. The script up to the placeholder runs first
/// and saves that image, so its statistics can be read before the rest of the script is completed.</para>
/// <para>A mono image, or a colour image with <c>-linked</c>, gets one command for all channels, placed from the
/// mean of the channels' medians and sigmas. Unlinked, each colour channel gets its own point and its own command.</para>
/// </remarks>
internal static class AutoGhsStretch
{
    /// <summary>
    /// The name the linear image is saved under before it is measured.
    /// </summary>
    internal const string InputName = "linear_prestretch";

    /// <summary>
    /// <c>ght</c>'s local intensity, <c>-B</c>.
    /// </summary>
    private const double LocalIntensity = 13;

    /// <summary>
    /// <c>ght</c>'s highlight protection point, <c>-HP</c>. The symmetry point is kept at or below it.
    /// </summary>
    private const double HighlightProtection = 0.7;

    /// <summary>
    /// <c>ght</c>'s shadow protection point, <c>-LP</c>.
    /// </summary>
    private const double ShadowProtection = 0;

    /// <summary>
    /// The largest stretch strength passed to <c>ght</c>'s <c>-D</c>.
    /// </summary>
    private const double MaxLogAmount = 10;

    /// <summary>
    /// Before is the script to run first; Resume takes the resolved commands and returns the
    /// finished script that replaces the whole original.
    /// </summary>
    internal record Stage(string Before, Request Request, Func<IReadOnlyList<string>, string> Resume);

    /// <summary>
    /// Splits the script at the first GHS stretch the API generated.
    /// </summary>
    /// <returns>
    /// <c>null</c> when the script has no point-centred stretch. Otherwise: the script up to the stretch followed by
    /// a <c>save</c> of the linear image into the work directory, the parameters of the stretch, and a function that
    /// completes the script once the point is known. Completing it returns the whole finished script, <c>cd</c>,
    /// <c>load</c> and the rest of the original included.
    /// </returns>
    /// <remarks>
    /// The completed script repeats the lines up to the first blank line, then changes to the work directory, loads
    /// the saved linear image, and goes on with the resolved commands and the lines after the stretch.
    /// </remarks>
    public static Stage? Split(string script, string workDir)
    {
        var lines = script
            .ReplaceLineEndings("\n")
            .Split('\n');
        Request? request = null;
        // Parse is assigned inside the predicate, so once the search stops request holds the parse
        // of the first matching line and no line is parsed twice.
        var startAt = Array.FindIndex(lines, line => (request = Request.Parse(line)) is not null);
        if (startAt < 0 || request is null) return null;

        var input = Path.Combine(workDir, InputName);
        var before = new StringBuilder();
        foreach (var line in lines.Take(startAt)) before.AppendLine(line);
        before.AppendLine($"save {SirilScript.Quote(input)}");

        // The preamble ends at the first empty line or at the stretch, whichever comes first, so
        // the placeholder is never repeated.
        var preamble = lines.Take(startAt).TakeWhile(line => line.Length > 0).ToList();
        // Only the first placeholder is replaced here; any later one stays in rest and is handled
        // on the next pass.
        var rest = lines.Skip(startAt + 1).ToList();

        return new Stage(
            before.ToString(),
            request,
            commands =>
            {
                var completed = new StringBuilder();
                foreach (var line in preamble) completed.AppendLine(line);
                // The blank line keeps the repeated preamble ending at a blank line, so a later
                // split of this completed script takes the same preamble again.
                completed.AppendLine();
                completed.AppendLine($"cd {SirilScript.Quote(workDir)}");
                completed.AppendLine($"load {SirilScript.Quote(input)}");
                foreach (var line in commands) completed.AppendLine(line);
                foreach (var line in rest) completed.AppendLine(line);

                // Trailing line breaks collapse to exactly one, however many the original or the
                // resolved commands left.
                return completed.ToString().TrimEnd('\r', '\n') + Environment.NewLine;
            });
    }

    /// <summary>A stretch that depends on the data it is stretching: on its centre, and possibly on all three channels.</summary>
    /// <remarks>
    /// <para>
    /// <c>Amount</c> sets <c>ght</c>'s <c>-D</c> as <c>ln(1 + Amount)</c>, at most <c>MaxLogAmount</c>. It must be
    /// greater than 0.
    /// </para>
    /// <para>
    /// <c>ShadowsClip</c> places the point relative to each channel's background: the point is
    /// <c>median + ShadowsClip * sigma</c>, kept between 0 and <c>HighlightProtection</c>.
    /// </para>
    /// <para>
    /// <c>Linked</c> takes one point for all three channels, from the mean of their medians and sigmas. Unlinked,
    /// each channel gets its own point.
    /// </para>
    /// <para>
    /// <c>Highlights</c>, from a trailing <c>-hp=amount</c> (0 to 1), draws <c>ght</c>'s highlight protection point
    /// <c>-HP</c> from 1 (none) down to the symmetry point (all); without it the point is <c>HighlightProtection</c>.
    /// </para>
    /// </remarks>
    internal sealed record Request(bool Linked, double ShadowsClip, double Amount, double? Highlights = null)
    {
        /// <returns><c>null</c> when <paramref name="line"/> is not an <c>autoghs</c> command.</returns>
        public static Request? Parse(string line)
        {
            // Runs of spaces count as one separator, but a tab is not split on, so a tab-separated
            // command is not recognised.
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0 || tokens[0] != "autoghs") return null;

            var linked = tokens.Length > 1 && tokens[1] == "-linked";
            var at = linked ? 2 : 1;
            double? highlights = null;
            if (tokens.Length == at + 3 && tokens[^1].StartsWith("-hp=", StringComparison.Ordinal)
                && double.TryParse(tokens[^1][4..], NumberStyles.Float, CultureInfo.InvariantCulture, out var hp))
                highlights = hp;
            // Exactly two numbers must follow the name and optional flag (and -hp=); any extra or missing
            // token makes the line ordinary Siril.
            if (tokens.Length != at + 2 + (highlights is null ? 0 : 1)) return null;

            // Invariant culture keeps "0.5" meaning one half on a machine whose culture uses a
            // decimal comma.
            if (!double.TryParse(tokens[at], NumberStyles.Float, CultureInfo.InvariantCulture, out var shadowsClip)
                || !double.TryParse(tokens[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            {
                return null;
            }

            return new Request(linked, shadowsClip, amount, highlights);
        }
    }

    /// <summary>The measured stretch: the commands that replace the placeholder, and what was done and why.</summary>
    internal sealed record Resolved(IReadOnlyList<string> Commands, IReadOnlyList<string> Log);

    /// <summary>
    /// Decides the point for <paramref name="request"/> from the measured channel statistics.
    /// </summary>
    /// <remarks>
    /// One <c>ght</c> command per channel, or one for all channels when linked or mono. A symmetry point outside
    /// 0 to <c>HighlightProtection</c> is clamped, and each clamp is logged.
    /// </remarks>
    public static Resolved Resolve(Request request, IReadOnlyList<FitsChannelStatistics.Channel> channels)
    {
        // Parse accepts NaN, infinities and non-positive values, so the range is checked here,
        // where the failure can stop the run.
        if (!double.IsFinite(request.Amount) || request.Amount <= 0)
        {
            throw new InvalidOperationException("The Auto GHS stretch amount must be greater than 0.");
        }

        if (!double.IsFinite(request.ShadowsClip))
        {
            throw new InvalidOperationException("The Auto GHS shadows clip is not a number.");
        }

        // ln(1 + Amount) is 0 at 0 and grows slowly: Amount 100 gives about 4.615, and anything
        // above about 22025 is capped at 10.
        var logD = Math.Min(double.LogP1(request.Amount), MaxLogAmount);

        if (channels.Count is not (1 or 3))
        {
            throw new InvalidOperationException($"Auto GHS needs a mono or a three-channel image; this one has {channels.Count} channels.");
        }

        // A channel with no measured samples has no meaningful median or sigma, so the stretch is
        // refused rather than placed at an arbitrary point.
        if (channels.Any(channel => channel.Samples == 0))
        {
            throw new InvalidOperationException("The image to stretch is empty: at least one channel has no pixel above zero. Check the log of the steps before the stretch.");
        }

        // A mono image always takes the single-point branch, so it never gets a channel suffix it
        // has no channel for.
        var linked = request.Linked || channels.Count == 1;
        var points = linked
            ? new List<(string Suffix, double Median, double Sigma)>
            {
                ("", channels.Average(channel => channel.Median), channels.Average(channel => channel.Sigma)),
            }
            : channels
                .Select((channel, index) => (Suffix: "RGB"[index].ToString(), channel.Median, channel.Sigma))
                .ToList();

        var commands = new List<string>();
        var derived = new List<string>();
        var warnings = new List<string>();
        var shortOfZero = false;
        foreach (var (suffix, median, sigma) in points)
        {
            var symmetryPoint = median + request.ShadowsClip * sigma;
            // Example: median 0.05, sigma 0.01 and shadows clip -2.8 give 0.022; a clip of -6
            // would give -0.01, clamped to 0.
            var clippedPoint = Math.Clamp(symmetryPoint, 0, HighlightProtection);
            var highlightPoint = request.Highlights is { } protect ? 1 - Math.Clamp(protect, 0, 1) * (1 - clippedPoint) : HighlightProtection;

            // Both points print with at least one decimal and up to ten, in invariant culture, so
            // Siril reads a dot as the separator.
            commands.Add(
                $"ght -D={logD.ToString("0.0#########", CultureInfo.InvariantCulture)} -B={LocalIntensity.ToString(CultureInfo.InvariantCulture)} -LP={0.ToString(CultureInfo.InvariantCulture)} -SP={clippedPoint.ToString("0.0#########", CultureInfo.InvariantCulture)} -HP={highlightPoint.ToString("0.0#########", CultureInfo.InvariantCulture)} -independent{(suffix.Length > 0 ? $" {suffix}" : "")}");

            derived.Add(
                $"{(suffix.Length > 0 ? $"{suffix} " : "")}{clippedPoint.ToString("0.000000", CultureInfo.InvariantCulture)}");

            // The warning compares the unclamped point; NaN fails the range test and is warned
            // about as above the highlight point.
            if (symmetryPoint is not (>= 0 and <= HighlightProtection))
            {
                // Tracks only the low side, which decides whether the extra note about a flat
                // picture is logged.
                shortOfZero |= symmetryPoint < 0;
                warnings.Add(
                    $"Auto GHS: {(suffix.Length > 0 ? $"{suffix}: " : "")}median {median.ToString("0.000000", CultureInfo.InvariantCulture)} and sigma {sigma.ToString("0.000000", CultureInfo.InvariantCulture)} with a shadows clip of {request.ShadowsClip.ToString(CultureInfo.InvariantCulture)} put the symmetry point at {symmetryPoint.ToString("0.000000", CultureInfo.InvariantCulture)}, {(
                        symmetryPoint < 0
                            ? "below black, where the stretch is not defined. 0 is used instead."
                            : $"above the highlight protection point. {HighlightProtection.ToString(CultureInfo.InvariantCulture)} is used instead.")}");
            }
        }

        var log = new List<string>();
        log.Add(
            $"Auto GHS: symmetry point {string.Join(", ", derived)} {(linked && channels.Count > 1 ? "(one point for all channels: " : "(")}median + {request.ShadowsClip.ToString(CultureInfo.InvariantCulture)} x sigma).");
        log.AddRange(warnings);
        if (shortOfZero)
        {
            log.Add(
                "Auto GHS: with the point at 0 the stretch is centred below the sky background, so the picture comes out bright and flat. A shadows clip of 0 centres it on the background.");
        }

        return new Resolved(commands, log);
    }

    /// <summary>
    /// Replaces every Auto GHS placeholder in <paramref name="script"/>: runs Siril on the part before it, measures
    /// the saved linear image and continues the script with the resolved commands.
    /// </summary>
    public static async Task<string> ResolveAsync(
        string script,
        string workDir,
        Func<string, Task> runSiril,
        Func<string, Task> log,
        Func<string?>? sirilProblem = null)
    {
        // Each pass resolves one placeholder; the loop ends when Split finds none, returning the
        // script then finished.
        while (true)
        {
            var stage = Split(script, workDir);
            if (stage is null) return script;

            // An image left by an earlier pass must not be measured in the place of this one.
            var image = Path.Combine(workDir, InputName + ".fit");
            // Deleting first means the existence check below proves this run of Siril saved the
            // image.
            File.Delete(image);
            var scriptPath = Path.Combine(workDir, "prestretch.ssf");
            await File.WriteAllTextAsync(scriptPath, stage.Before);
            // The script run here repeats every earlier step, so each further placeholder reruns
            // the work before it.
            await runSiril(scriptPath);
            if (!File.Exists(image))
            {
                var problem = sirilProblem?.Invoke();
                throw new InvalidOperationException($"Siril did not produce the image to stretch{(problem is null ? "" : ": " + problem)}. Check the log for errors.");
            }

            // The number is passed to the measurement as a limit it applies; its effect is decided
            // there.
            var resolved = Resolve(stage.Request, FitsChannelStatistics.Measure(image, 4000000));
            foreach (var line in resolved.Log) await log(line);

            script = stage.Resume(resolved.Commands);
        }
    }
}
