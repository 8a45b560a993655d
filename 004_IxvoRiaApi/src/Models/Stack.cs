namespace IxvoRia.Api.Models;

/// <summary>
/// One integration job; ProcessingStatus and ProcessingStage are free text, with ProcessingStatus
/// defaulting to "None".
/// </summary>
public class Stack
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string ProcessingStatus { get; set; } = "None";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// True when this stack was uploaded to a shared collaboration rather than
    /// created locally. Such stacks may carry a coarser target footprint than
    /// the host's own data; processing them is blocked (see
    /// CollaborationBoundary.RequireNotCollaborationCalibrationAsync).
    /// </summary>
    public Guid? CollaborationProjectId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    // Async queue diagnostics
    public DateTimeOffset? ProcessingStartedAt { get; set; }
    public DateTimeOffset? ProcessingCompletedAt { get; set; }
    public string? ProcessingLog { get; set; }
    public string? ProcessingError { get; set; }
    /// <summary>
    /// Output file of the last successful run; null before that.
    /// </summary>
    public string? ResultPath { get; set; }
    public string? ProcessingStage { get; set; }
    /// <summary>
    /// Non-fatal registration warning captured during processing. Null when every frame
    /// registered cleanly. Typical values: a "skipped N of M" message when some frames were
    /// excluded, the original behaviour the immediate-first fallback was hiding.
    /// </summary>
    public string? RegistrationWarning { get; set; }

    /// <summary>
    /// JSON-encoded <see cref="StackEdgeCrop"/> capturing how the processed
    /// image was trimmed for registration before late-integration re-alignment
    /// froze the crop. Enables non-destructive processing against the full
    /// frame followed by nice-to-have uniform trimming afterward. Null = no
    /// cropping was applied (either a short stack or legacy pre-cropping run).
    /// </summary>
    public string? EdgeCropping { get; set; }

    // Navigation
    public ICollection<StackLightEntry> LightEntries { get; set; } = new List<StackLightEntry>();
    public ICollection<StackBiasAssignment> BiasAssignments { get; set; } = new List<StackBiasAssignment>();
    public ICollection<Photo> ResultPhotos { get; set; } = new List<Photo>();
    // 1:1 by StackId for processed images (unpushed slicing: a processed
    // image is an attribute of its stack, not of the target).
    public ICollection<ProcessedPhoto> ProcessedPhotos { get; set; } = new List<ProcessedPhoto>();
    public ICollection<StackShare> Shares { get; set; } = new List<StackShare>();
}
