using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing;

/// <summary>
/// Versioned Project acquisition settings. The Project owns the ordered plan;
/// these settings hold the session-wide execution policy consumed by Sequencing.
/// </summary>
public sealed record ProjectAcquisitionSettings(
    int Version,
    double? CameraTemperatureC,
    CenteringSettings Centering,
    ProjectSubsystemPolicy GuidingPolicy,
    DitherSettings Dither,
    ProjectSubsystemPolicy AutofocusPolicy,
    int? AutofocusEveryMinutes,
    ProjectMeridianFlipSettings MeridianFlip)
{
}

/// <summary>
/// Meridian flip window, in minutes on each side of the meridian.
/// </summary>
public sealed record ProjectMeridianFlipSettings(
    bool Enabled,
    double MinutesBeforeMeridian,
    double MinutesAfterMeridian)
{
    /// <summary>
    /// Enabled with 15 minutes before and after, so the flip window spans 30 minutes around the
    /// meridian.
    /// </summary>
    public static ProjectMeridianFlipSettings Default { get; } = new(
        Enabled: true,
        MinutesBeforeMeridian: 15,
        MinutesAfterMeridian: 15);
}
