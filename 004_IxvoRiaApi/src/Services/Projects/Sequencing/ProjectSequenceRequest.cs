/*
 * Holds the fully read project inputs and derives two views from them. CapturePlan delegates to
 * the channels, and AcquisitionSettings folds the flags into one settings object. Both properties
 * build a new object on every access.
 */
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing;

public sealed record ProjectSequenceRequest(
    string ProjectName,
    string TargetName,
    ObjectCoordinates Target,
    ProjectChannels Channels,
    bool CoolingEnabled,
    double CameraTemperatureC,
    CenteringSettings Centering,
    ProjectSubsystemPolicy GuidingPolicy,
    bool GuidingEnabled,
    DitherSettings Dither,
    bool DitherEnabled,
    ProjectSubsystemPolicy AutofocusPolicy,
    bool AutofocusEnabled,
    int? AutofocusEveryMinutes,
    bool UsesFilterWheel,
    bool MeridianFlipEnabled,
    double MinutesBeforeMeridian,
    double MinutesAfterMeridian)
{
    public ProjectCapturePlan CapturePlan => Channels.ToCapturePlan();
    /// <summary>
    /// When cooling is disabled the set-point becomes null. The with-expression yields a dither
    /// copy whose Enabled comes from DitherEnabled, not from the incoming settings.
    /// </summary>
    public ProjectAcquisitionSettings AcquisitionSettings => new(
        1,
        CoolingEnabled ? CameraTemperatureC : null,
        Centering,
        GuidingPolicy,
        Dither with { Enabled = DitherEnabled },
        AutofocusPolicy,
        AutofocusEveryMinutes,
        new ProjectMeridianFlipSettings(
            MeridianFlipEnabled,
            MinutesBeforeMeridian,
            MinutesAfterMeridian));
}
