namespace IxvoRia.Api.Models;

/// <summary>
/// Contributor-side mirror of a project joined on another installation; target and radius are
/// copied locally so data can be matched without contacting the host.
/// </summary>
public class JoinedCollaboration
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string AstroKey { get; set; } = string.Empty;
    /// <summary>
    /// Base address of the host installation this contribution talks to.
    /// </summary>
    public string HostPublicBaseUrl { get; set; } = string.Empty;
    public string HostDisplayName { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string MyDisplayName { get; set; } = string.Empty;
    public double TargetRaDegrees { get; set; }
    public double TargetDecDegrees { get; set; }
    public double InterestRadiusDegrees { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset JoinedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to true, so newly captured data matching the radius is offered for upload unless
    /// the user turns it off.
    /// </summary>
    public bool AutoUploadNewData { get; set; } = true;
    public string? MyTelescopePrefillName { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public CollaborationAccessMode AccessMode { get; set; }
    public ApplicationStatus ApplicationStatus { get; set; }
    public string? ApplicationDeclineReason { get; set; }
    /// <summary>
    /// Token issued by the host, kept null until one is received.
    /// </summary>
    public string? HostReturnToken { get; set; }
    public ContributionMode Mode { get; set; }
    public DateTimeOffset? LastExternalSyncAt { get; set; }
    public bool HasSubmitted { get; set; }
    public ContributionDataScope DataScope { get; set; }

    /// <summary>
    /// IDs of the sessions and photo buckets selected by the user during
    /// the toast "Select". Persisted as <see cref="JoinedCollaborationScopeItem"/>
    /// rows. Empty means "everything I have for the radius" (default).
    /// </summary>
    public ICollection<JoinedCollaborationScopeItem> ScopeItems { get; set; } = new List<JoinedCollaborationScopeItem>();
}
