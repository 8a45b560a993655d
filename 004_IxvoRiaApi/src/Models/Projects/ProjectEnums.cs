namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// Lifecycle of an imaging project; stored by name.
/// </summary>
public enum ImagingProjectStatus
{
    Draft,
    Active,
    Paused,
    Completed,
    Archived
}

/// <summary>
/// Single field or mosaic; stored by name.
/// </summary>
public enum ProjectTargetMode
{
    Single,
    Mosaic
}

/// <summary>
/// Order in which a mosaic's panels are captured.
/// </summary>
public enum ProjectMosaicPlanMode
{
    PanelFirst,
    WholePanelsByHour
}

/// <summary>
/// How dark the sky must be for a target to be captured.
/// </summary>
public enum ProjectDarknessRequirement
{
    AstronomicalTwilight,
    NauticalTwilight,
    CivilTwilight,
    Sunset
}

/// <summary>
/// How a goal's filter is chosen at dispatch. Unset is the CLR default, so the column default
/// (Auto) applies when nothing is set.
/// </summary>
public enum ProjectChannelSelectionMode
{
    Unset,
    Auto,
    SelectNamedFilter,
    KeepCurrentFilter
}

/// <summary>
/// Lifecycle of a project execution; stored by name.
/// </summary>
public enum ProjectExecutionStatus
{
    Reserved,
    Launching,
    Starting,
    Running,
    StopRequested,
    Succeeded,
    Failed,
    Canceled,
    Preempted
}

/// <summary>
/// Progress of one expected frame from arming to its photo match; stored by name.
/// </summary>
public enum ProjectCaptureIntentState
{
    Armed,
    WaitingForSafety,
    ExposureInProgress,
    ExposureCompleted,
    Matched,
    Cancelling,
    Expired
}

public enum ProjectAutomaticDecision
{
    Pending,
    Accepted,
    Rejected
}

/// <summary>
/// A user's override of the automatic decision; None leaves it in force.
/// </summary>
public enum ProjectManualOverride
{
    None,
    ForceAccept,
    ForceReject
}

public enum ProjectEffectiveDecision
{
    Pending,
    Accepted,
    Rejected
}

/// <summary>
/// Sun altitude limits and names of the darkness requirements.
/// </summary>
public static class ProjectDarknessRequirementExtensions
{
    /// <summary>
    /// Highest Sun altitude, in degrees, at which the requirement is met.
    /// </summary>
    public static double MaximumSunAltitudeDegrees(this ProjectDarknessRequirement requirement) => requirement switch
    {
        ProjectDarknessRequirement.AstronomicalTwilight => -18.0,
        ProjectDarknessRequirement.NauticalTwilight => -12.0,
        ProjectDarknessRequirement.CivilTwilight => -6.0,
        ProjectDarknessRequirement.Sunset => -0.833,
        _ => throw new ArgumentOutOfRangeException(nameof(requirement), requirement, null),
    };

    public static string DisplayName(this ProjectDarknessRequirement requirement) => requirement switch
    {
        ProjectDarknessRequirement.AstronomicalTwilight => "astronomical dusk and dawn",
        ProjectDarknessRequirement.NauticalTwilight => "nautical dusk and dawn",
        ProjectDarknessRequirement.CivilTwilight => "civil dusk and dawn",
        ProjectDarknessRequirement.Sunset => "sunset and sunrise",
        _ => requirement.ToString(),
    };
}
