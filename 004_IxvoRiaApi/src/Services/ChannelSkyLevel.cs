using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services;

internal static class ChannelSkyLevel
{
    /// <summary>Fully on, the state every channel has before the slider is touched.</summary>
    public const double DefaultAmount = 1.0;

    /// <summary>
    /// Scales of the level left behind under the luminance and under the colour channels.
    /// </summary>
    internal const double LuminanceRemainder = 6.7;
    internal const double ColourRemainder = 1.7;

    internal static readonly string[] LuminanceChannels = { "L", "R", "G", "B" };
    private static readonly string[] ColourChannels = { "R", "G", "B" };

    /// <summary>A channel's sky background level and its median.</summary>
    internal readonly record struct Sky(double Level, double Median)
    {
        /// <summary>How far the median lies above the level, never below zero.</summary>
        public double Above => Math.Max(0, Median - Level);
    }

    public static double ClampAmount(double amount)
    {
        // A NaN amount falls back to fully on rather than to zero; anything else is held to 0 to
        // 1.
        return double.IsNaN(amount) ? DefaultAmount : Math.Clamp(amount, 0, 1);
    }

    /// <summary>How much of the sky background level is removed, by strength.</summary>
    public static double AmountOf(ProcessingOptions? options)
    {
        // With no setting given the amount is fully on.
        return ClampAmount(options?.SkyBackgroundNormalization?.Amount ?? DefaultAmount);
    }

    /// <summary>
    /// The palettes the measurement is defined for.
    /// </summary>
    public static bool AppliesTo(string palette)
    {
        // Upper-cased first, so the palette name matches whatever its case.
        var key = palette.ToUpperInvariant();
        return key is "LRGB" or "SHO_LRGB" or "HOO_LRGB";
    }

    public static bool Requested(string palette, ProcessingOptions? options)
    {
        // Needs both a sky setting on the options and a palette the measurement is defined for.
        return options?.SkyBackgroundNormalization is not null
            && AppliesTo(palette);
    }

    public static IReadOnlyDictionary<string, double> Measure(
        IReadOnlyDictionary<string, string> masters, string workDir)
    {
        // Keeps only the level of each reading, dropping the median.
        return MeasureSky(masters, workDir)
            .ToDictionary(
                channel => channel.Key,
                channel => channel.Value.Level,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two readings of each channel: its low level, taken as the sky background,
    /// and its median. A stretched copy in the work directory is read in place
    /// of the master when there is one.
    /// </summary>
    public static IReadOnlyDictionary<string, Sky> MeasureSky(
        IReadOnlyDictionary<string, string> masters, string workDir)
    {
        var measurements = new Dictionary<string, Sky>(StringComparer.OrdinalIgnoreCase);

        foreach (var channel in LuminanceChannels)
        {
            if (!masters.TryGetValue(channel, out var tiff))
            {
                continue;
            }

            var stretched = Path.Combine(workDir, channel + ".fit");
            // The stretched copy in the work directory wins over the master whenever it exists.
            var source = File.Exists(stretched) ? stretched : tiff;
            var statistics = FitsChannelStatistics.Measure(source, 4000000);
            // A channel is skipped unless exactly one plane was measured, it had samples and its
            // low level is above zero; the negated test also drops a NaN low level.
            if (statistics.Count != 1
                || statistics[0].Samples <= 0
                || !(statistics[0].Low > 0))
            {
                continue;
            }

            measurements[channel] = new Sky(statistics[0].Low, statistics[0].Median);
        }

        return measurements;
    }

    public static double Kept(double amount)
    {
        // The share kept falls off with the square of what is left of the slider: at 0.5 it is
        // 0.25, at 0.9 it is 0.01, and at 1 nothing is kept.
        return Math.Pow(1.0 - ClampAmount(amount), 2);
    }

    /// <summary>
    /// What each channel's reading is left holding back before it is
    /// taken out, scaled by how much of the setting is kept.
    /// </summary>
    public static IReadOnlyDictionary<string, double> Remainders(
        IReadOnlyDictionary<string, Sky> sky, double amount)
    {
        var kept = Kept(amount);
        var colours = ColourChannels
            .Where(sky.ContainsKey)
            .Select(channel => sky[channel].Above)
            .ToList();

        // R, G and B are all left the same remainder, 1.7 times kept times their average height
        // above level, so taking it out does not tint the picture; with no colour channel measured
        // it is zero.
        var shared = colours.Count == 0
            ? 0.0
            : kept * ColourRemainder * colours.Average();

        var remainders = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in LuminanceChannels.Where(sky.ContainsKey))
        {
            // L keeps its own remainder from its own reading, 6.7 times kept times its height
            // above level; e.g. at amount 0.5 with Above 0.01 that is 0.25 × 6.7 × 0.01 = 0.01675.
            remainders[channel] = channel == "L"
                ? kept * LuminanceRemainder * sky[channel].Above
                : shared;
        }

        return remainders;
    }

    public static IReadOnlyDictionary<string, double> Shifts(
        IReadOnlyDictionary<string, Sky> sky, double amount)
    {
        var remainders = Remainders(sky, amount);
        // Every channel in sky has an entry in the remainders, since Remainders walks the same
        // four channels, so the lookup cannot miss.
        return sky.ToDictionary(
            channel => channel.Key,
            channel => channel.Value.Level - remainders[channel.Key],
            StringComparer.OrdinalIgnoreCase);
    }

    public static string? Format(double level)
    {
        // Zero, negative, NaN and infinite levels give no text.
        if (level <= 0 || !double.IsFinite(level))
        {
            return null;
        }

        // A level that rounds to zero at this precision counts as none.
        var formatted = level.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture);
        return formatted == "0" ? null : formatted;
    }

    public static string Describe(IReadOnlyDictionary<string, double> levels)
    {
        if (levels.Count == 0)
        {
            return "The channels have no sky background level to take out before they are combined.";
        }

        // Channels are listed in L, R, G, B order whatever order the dictionary holds them in.
        var parts = LuminanceChannels
            .Where(levels.ContainsKey)
            .Select(channel => $"{channel} {levels[channel].ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)}");

        return "Taking each channel's sky background level out before the channels are combined, "
             + "so the colour does not depend on which frame the stack was normalised to: "
             + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// The same description with the setting's own working spelled out, so the log
    /// shows what the slider did rather than the measurement on its own.
    /// </summary>
    public static string Describe(IReadOnlyDictionary<string, Sky> sky, double amount)
    {
        var levels = sky.ToDictionary(
            channel => channel.Key,
            channel => channel.Value.Level,
            StringComparer.OrdinalIgnoreCase);

        string Figure(double value) => value.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);

        amount = ClampAmount(amount);
        // At full strength nothing is kept, so the plain description is all there is to say; with
        // no channels there is nothing to spread.
        if (amount >= 1.0 || sky.Count == 0)
        {
            return Describe(levels);
        }

        var remainders = Remainders(sky, amount);
        var spread = new List<string>();
        if (remainders.TryGetValue("L", out var luminance))
        {
            spread.Add($"{Figure(luminance)} under L");
        }
        var colours = ColourChannels.Where(remainders.ContainsKey).ToList();
        if (colours.Count > 0)
        {
            // All colour channels share one remainder, so the first one's figure stands for them
            // all.
            spread.Add($"{Figure(remainders[colours[0]])} under {string.Join(", ", colours)}");
        }

        return Describe(levels)
             + $" At {Percent(amount)} strength a small neutral level is left under the picture instead of taking the sky to zero: "
             + string.Join(" and ", spread) + ".";
    }

    public static string Percent(double amount)
    {
        // The amount is clamped first, so the text never reads below 0% or above 100%, and NaN
        // reads 100%.
        return Math.Round(ClampAmount(amount) * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }
}
