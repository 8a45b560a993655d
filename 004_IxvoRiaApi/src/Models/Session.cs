namespace IxvoRia.Api.Models;

/// <summary>
/// One imaging night on a target; StartedAt defaults to creation time and CompletedAt stays null
/// while capture runs.
/// </summary>
public class Session
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? SpaceObjectId { get; set; }
    public Guid? TelescopeId { get; set; }
    public Guid? TelescopeControllerId { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public SessionStatus Status { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Single session-wide bias default; BiasAssignments holds the per-gain choice when gains
    /// differ.
    /// </summary>
    public Guid? DefaultBiasBucketId { get; set; }
    /// <summary>
    /// Timestamp of a pending reindex request; null when none is waiting.
    /// </summary>
    public DateTimeOffset? ReindexRequestedAt { get; set; }

    /// <summary>
    /// Set when the session belongs to a collaboration project.
    /// </summary>
    public Guid? CollaborationProjectId { get; set; }

    /// <summary>
    /// Flagged for sessions/buckets reconstituted from a manifest.
    /// </summary>
    public bool IsExternallyManaged { get; set; }
    /// <summary>
    /// Paired with IsExternallyManaged to match this session against its manifest entry.
    /// </summary>
    public string? ExternalId { get; set; }


    // Soft-delete state for the native Recycle Bin. Soft delete sits above
    // the existing "hard" delete path (DeleteSessionAsync) and is the singular
    // mechanism for hiding a session. Restoring clears these.
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    // Navigation
    public SpaceObject? SpaceObject { get; set; }
    public Telescope? Telescope { get; set; }
    public TelescopeController? TelescopeController { get; set; }
    public ICollection<PhotoBucket> PhotoBuckets { get; set; } = new List<PhotoBucket>();

    // Per-session bias master assignments, one per distinct camera gain. Empty
    // (or all-null masters) keeps the stacking pipeline on the pre-assignment
    // path; populated rows are handed to the processing host because a single
    // session can span gains with different masters, which the flat
    // Default*BucketId columns above cannot express.
    public ICollection<SessionBiasAssignment> BiasAssignments { get; set; } = new List<SessionBiasAssignment>();
}
