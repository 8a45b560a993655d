/*
 * Holds one target's coordinates, mosaic layout, darkness window, acquisition settings and quality
 * limits, plus navigations to its panels, goals, constraints, executions, assessments and linked
 * sessions.
 */
namespace IxvoRia.Api.Models.Projects;

/// <summary>
/// One field (or mosaic) of a project on a space object, with its goals, constraints and quality
/// limits; RaHours is 0 inclusive to 24 exclusive.
/// </summary>
public class ProjectTarget
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid SpaceObjectId { get; set; }
    /// <summary>
    /// Null lets any assigned telescope take the target.
    /// </summary>
    public Guid? TelescopeId { get; set; }

    public string? Label { get; set; }
    public int SortOrder { get; set; }
    public ProjectTargetMode Mode { get; set; } = ProjectTargetMode.Single;

    /// <summary>
    /// RaHours is in hours while DecDegrees is in degrees, so 6 h of RA corresponds to 90°.
    /// </summary>
    public double RaHours { get; set; }
    public double DecDegrees { get; set; }
    public string Epoch { get; set; } = "J2000";
    public double? RequiredCameraRotationDegrees { get; set; }

    /// <summary>
    /// MosaicPlanMode picks PanelFirst or WholePanelsByHour for capturing the panels. The nullable
    /// reference width, height and rotation describe the mosaic frame.
    /// </summary>
    public ProjectMosaicPlanMode MosaicPlanMode { get; set; } = ProjectMosaicPlanMode.PanelFirst;
    public double? MosaicReferenceWidthDegrees { get; set; }
    public double? MosaicReferenceHeightDegrees { get; set; }
    public double? MosaicReferenceRotationDegrees { get; set; }

    /// <summary>
    /// MaximumSunAltitudeDegrees turns this into a Sun altitude limit. AstronomicalTwilight gives
    /// -18°, Sunset gives -0.833°.
    /// </summary>
    public ProjectDarknessRequirement DarknessRequirement { get; set; } = ProjectDarknessRequirement.AstronomicalTwilight;
    public int SunsetOffsetMinutes { get; set; }
    public int SunriseOffsetMinutes { get; set; }

    /// <summary>
    /// Defaults to an empty JSON object, so the stored value is never null.
    /// </summary>
    public string AcquisitionSettingsJson { get; set; } = "{}";

    /// <summary>
    /// These limits correspond to the Eccentricity, FwhmArcseconds and StarCount measured on
    /// ProjectFrameAssessment.
    /// </summary>
    public double? MaxEccentricity { get; set; }
    public double? MaxFwhmArcseconds { get; set; }
    public int? MinStarCount { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The null! initializers leave these required navigations for EF Core to fill when they are
    /// loaded.
    /// </summary>
    public ImagingProject Project { get; set; } = null!;
    public SpaceObject SpaceObject { get; set; } = null!;
    public Telescope? Telescope { get; set; }

    public ICollection<ProjectMosaicPanel> Panels { get; set; } = new List<ProjectMosaicPanel>();
    public ICollection<ProjectChannelGoal> Goals { get; set; } = new List<ProjectChannelGoal>();
    public ICollection<ProjectConstraint> Constraints { get; set; } = new List<ProjectConstraint>();
    public ICollection<ProjectExecution> Executions { get; set; } = new List<ProjectExecution>();
    public ICollection<ProjectFrameAssessment> FrameAssessments { get; set; } = new List<ProjectFrameAssessment>();
    public ICollection<ProjectSession> Sessions { get; set; } = new List<ProjectSession>();
}
