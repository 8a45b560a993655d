/*
 * Hosted collaboration project holding target coordinates, an interest radius, access rules, its
 * collaborators and its application requirements. CollaborationRadii turns a radius preset into
 * degrees and returns null for any preset without a fixed value.
 */
namespace IxvoRia.Api.Models;

public class CollaborationProject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to a new GUID in 32-digit hex form without hyphens ("N" format), so each new
    /// project gets a distinct key.
    /// </summary>
    public string AstroKey { get; set; } = Guid.NewGuid().ToString("N");
    public string ProjectName { get; set; } = string.Empty;
    public string HostDisplayName { get; set; } = string.Empty;
    public Guid? TargetSpaceObjectId { get; set; }
    public SpaceObject? TargetSpaceObject { get; set; }
    public double TargetRaDegrees { get; set; }
    public double TargetDecDegrees { get; set; }
    /// <summary>
    /// Radius in degrees around the target; the fixed preset values live in CollaborationRadii.
    /// </summary>
    public double InterestRadiusDegrees { get; set; }
    /// <summary>
    /// Defaults to Medium, which ForPreset maps to 1.5 degrees.
    /// </summary>
    public CollaborationRadiusPreset RadiusPreset { get; set; } = CollaborationRadiusPreset.Medium;
    public Guid? HostTelescopeId { get; set; }
    public Telescope? HostTelescope { get; set; }
    public CollaborationProjectStatus Status { get; set; }
    public CollaborationAccessMode AccessMode { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// Both web and integrated contributors are allowed by default.
    /// </summary>
    public bool AllowWebContributors { get; set; } = true;
    public bool AllowIntegratedContributors { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public ICollection<Collaborator> Collaborators { get; set; } = new List<Collaborator>();
    public ICollection<CollaborationApplicationRequirement> ApplicationRequirements { get; set; } = new List<CollaborationApplicationRequirement>();
}

public static class CollaborationRadii
{
    public const double CloseDegrees = 0.5;
    public const double MediumDegrees = 1.5;
    public const double FarDegrees = 3.0;
    public const double MaxCustomDegrees = 30.0;

    /// <summary>
    /// Maps Close, Medium and Far to 0.5, 1.5 and 3.0 degrees; any other enum value yields null, so
    /// the caller must supply its own radius in that case.
    /// </summary>
    public static double? ForPreset(CollaborationRadiusPreset preset) => preset switch
    {
        CollaborationRadiusPreset.Close => CloseDegrees,
        CollaborationRadiusPreset.Medium => MediumDegrees,
        CollaborationRadiusPreset.Far => FarDegrees,
        _ => null,
    };
}
