namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// The platform's dither policy, applied whenever a dither stage names no explicit one.
/// <para>
/// <see cref="Enabled"/> turns the behaviour off entirely without forgetting the
/// magnitude the user had chosen.
/// </para>
/// </summary>
public sealed record DitherSettings(
    bool Enabled = true,
    int EveryFrames = DitherSettings.DefaultEveryFrames,
    double Amount = DitherSettings.DefaultAmount,
    bool RaOnly = false,
    double SettlePixels = DitherSettings.DefaultSettlePixels,
    double SettleSeconds = DitherSettings.DefaultSettleSeconds,
    double SettleTimeoutSeconds = DitherSettings.DefaultSettleTimeoutSeconds)
{
    /// <summary>The platform default: dither every frame, 3 pixels.</summary>
    public const int DefaultEveryFrames = 1;
    public const double DefaultAmount = 3.0;

    /// <summary>Settled: the guide error within 1.5 pixels, for ten seconds straight.</summary>
    public const double DefaultSettlePixels = 1.5;
    public const double DefaultSettleSeconds = 10.0;

    /// <summary>
    /// How long the settle wait may run before giving up.
    /// </summary>
    public const double DefaultSettleTimeoutSeconds = 60.0;

    /// <summary>The default dither: a step every frame, both axes, 3 px, settling required.</summary>
    public static DitherSettings Default { get; } = new(
        Enabled: true,
        EveryFrames: DefaultEveryFrames,
        Amount: DefaultAmount,
        RaOnly: false,
        SettlePixels: DefaultSettlePixels,
        SettleSeconds: DefaultSettleSeconds,
        SettleTimeoutSeconds: DefaultSettleTimeoutSeconds);

    /// <summary>No dither between frames at all.</summary>
    public static DitherSettings Off { get; } = Default with { Enabled = false };

    /// <summary>
    /// Returns the settings with every field clamped or defaulted to a value the
    /// driver will accept: a non-positive magnitude or a frame counter below one is
    /// what a blank settings file holds.
    /// </summary>
    public DitherSettings Normalized() => this with
    {
        EveryFrames = Math.Max(1, EveryFrames),
        Amount = Floor(Amount, DefaultAmount, 0.1),
        SettlePixels = Floor(SettlePixels, DefaultSettlePixels, 0.1),
        SettleSeconds = Floor(SettleSeconds, DefaultSettleSeconds, 1),
        SettleTimeoutSeconds = Floor(SettleTimeoutSeconds, DefaultSettleTimeoutSeconds, 5),
    };

    /// <summary>
    /// Non-positive or NaN counts as unset and takes the fallback; a small positive value is raised
    /// to the minimum, e.g. SettleTimeoutSeconds 2 gives 5.
    /// </summary>
    private static double Floor(double value, double fallback, double minimum) =>
        double.IsNaN(value) || value <= 0 ? fallback : Math.Max(minimum, value);
}
