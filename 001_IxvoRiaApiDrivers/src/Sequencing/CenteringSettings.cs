namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// Keeping the target on the sensor after a slew.
/// <para>
/// When on, centring converges until the centre is within tolerance. When off, the
/// platform only slews: "slew has succeeded" then means "the mount is near the
/// commanded spot", not "the target is on the chip".
/// </para>
/// </summary>
public sealed record CenteringSettings(
    bool Enabled = false,
    double ToleranceArcmin = CenteringSettings.DefaultToleranceArcmin,
    int MaxAttempts = CenteringSettings.DefaultMaxAttempts,
    double ExposureSeconds = 0)
{
    /// <summary>The platform default: centre the target, within 3 arcminutes.</summary>
    public const double DefaultToleranceArcmin = 3.0;
    public const int DefaultMaxAttempts = 3;

    /// <summary>Centring on - the platform's default.</summary>
    public static CenteringSettings Default { get; } = new(Enabled: true);

    /// <summary>Centring off - the slew only has to land near the target.</summary>
    public static CenteringSettings Off { get; } = new(Enabled: false);

    /// <summary>The settings keeping every field at a value the driver will accept.</summary>
    public CenteringSettings Normalized() => new(
        Enabled,
        double.IsNaN(ToleranceArcmin) || ToleranceArcmin <= 0 ? DefaultToleranceArcmin : Math.Max(0.1, ToleranceArcmin),
        Math.Clamp(MaxAttempts, 1, 10),
        double.IsNaN(ExposureSeconds) || ExposureSeconds < 0 ? 0 : Math.Min(ExposureSeconds, 600));
}
