namespace IxvoRia.Api.Models;

/// <summary>
/// One upload session; local uploads set TelescopeId, contributed ones fill the collaborator
/// fields.
/// </summary>
public class UploadBatch
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Upload origin identity.
    /// </summary>
    public Guid? TelescopeId { get; set; }
    public Guid? SpaceObjectId { get; set; }

    /// <summary>
    /// Collaboration project that receives contributed frames.
    /// </summary>
    public Guid? CollaborationProjectId { get; set; }
    public string? CollaboratorDisplayName { get; set; }

    /// <summary>
    /// Collaborator telescope name declared by the contributor.
    /// </summary>
    public string? CollaboratorTelescopeName { get; set; }

    public string? ContributorReturnToken { get; set; }

    /// <summary>
    /// Kind of client the collaborator uploaded from.
    /// </summary>
    public CollaboratorKind? CollaboratorKind { get; set; }

    /// <summary>
    /// Installation id of the collaborator's client.
    /// </summary>
    public string? RemoteInstallationId { get; set; }

    /// <summary>
    /// True when a native client declared itself.
    /// </summary>
    public bool IsApplication { get; set; }

    public Guid? TargetBucketId { get; set; }
    public string? FrameExternalId { get; set; }

    public UploadBatchStatus Status { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Deadline for finishing the batch; unlike the other timestamps it has no default and must be
    /// set by the creator.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Starts at creation and is meant to move with each upload event.
    /// </summary>
    public DateTimeOffset LastActivityAt { get; set; } = DateTimeOffset.UtcNow;

    public ICollection<UploadFile> Files { get; set; } = new List<UploadFile>();
}
