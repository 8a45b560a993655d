namespace IxvoRia.Api.Models;

/// <summary>
/// One captured frame; it may belong to a bucket, a stack result, or neither, since both foreign
/// keys are nullable.
/// </summary>
public class Photo
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? PhotoBucketId { get; set; }
    public Guid? StackId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? LocalPath { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Only photos with DownloadStatus Downloaded count toward PhotoBucket.PhotoCount.
    /// </summary>
    public DownloadStatus DownloadStatus { get; set; }
    public DateTimeOffset? CapturedAt { get; set; }
    public DateTimeOffset DiscoveredAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? DownloadedAt { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Cross-source identity key computed by FitsMetadataReader.BuildDedupKey.
    /// Used to detect when the same image was already downloaded via another
    /// source (e.g. SMB and QHYCCD_ALPACA both pulling the same stream file).
    /// String form keeps the wire contract flexible across source-specific
    /// shapes (SMB still produces a UUID, other sources may use a different
    /// string format). NULL on rows downloaded before this column existed.
    /// </summary>
    public string? DedupKey { get; set; }

    // SEP image properties
    public int? StarCount { get; set; }
    /// <summary>
    /// Null until the image has been measured.
    /// </summary>
    public double? Fwhm { get; set; }
    public double? Eccentricity { get; set; }

    // Device/optical metadata (header or manual)
    public int? Temperature { get; set; }
    /// <summary>
    /// The Manual and FromFits flags record where Temperature came from.
    /// </summary>
    public bool IsTemperatureManual { get; set; }
    public bool IsTemperatureFromFits { get; set; }
    public int? Gain { get; set; }
    /// <summary>
    /// The same source flags apply to Gain as to Temperature.
    /// </summary>
    public bool IsGainManual { get; set; }
    public bool IsGainFromFits { get; set; }

    // Thumbnail
    public string? ThumbnailPath { get; set; }
    public ThumbnailStatus ThumbnailStatus { get; set; }

    // Imaging metadata (header or manual override)
    public string? Filter { get; set; }
    /// <summary>
    /// Holds the filter value before any normalisation or manual override is applied to Filter.
    /// </summary>
    public string? RawFilter { get; set; }
    public MetadataStatus MetadataStatus { get; set; }
    /// <summary>
    /// When true, indexer-derived values must not overwrite this photo's metadata.
    /// </summary>
    public bool SuppressIndexerOverrides { get; set; }

    // Set when the user explicitly re-tagged this photo onto another channel
    // via /FitsMetadata. Pins the photo to that channel — important when the
    // session is still capturing, since the user wants the photo filed under
    // their chosen channel and not later resettled by the indexer.
    public Guid? ManualChannelId { get; set; }
    public Channel? ManualChannel { get; set; }

    // Approved = good shot, eligible for processing; Unapproved = skip it.
    // Rejected frames live on the DiscardedPhoto table instead of here.
    public bool IsApproved { get; set; } = true;

    // Brain linkage: lets external systems (Brain assistant, sequence runner,
    // astrobin sync) identify the IxvoRia row corresponding to their items
    // without depending on our internal Guid.
    //
    // For sequence-runner captures both are populated (same value) — Brain
    // already knows its frames via executionId + stepId + frameIndex, and the
    // external_id lets it switch to a flat photo lookup. For QHY/SMB direct
    // captures SequenceStepRunId stays null; Brain only sends external_id.
    public string? ExternalId { get; set; }

    /// <summary>
    /// Null for captures that did not come through a sequence step.
    /// </summary>
    public Guid? SequenceStepRunId { get; set; }

    /// <summary>
    /// Camera rotation calibration tie-back. When set, this Photo is a
    /// single frame from a calibration sub-exposure owned by the
    /// referenced task's owner. The reused
    /// <see cref="PhotoMetadata.CameraRotationDegrees"/> already
    /// holds the per-frame reading; the aggregate over all steps is
    /// what the owner reads back. Cleanup follows the task's lifecycle
    /// (transient tasks may delete on promote/discard), so FK with no
    /// cascade.
    /// </summary>
    public Guid? CameraRotationValidationTaskId { get; set; }


    // Soft-delete state for the native Recycle Bin. A deleted photo stays in
    // place (no physical move); the bin lists it and restoring just clears
    // these. Set/cleared via the single soft-delete helper.
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Set together with IsDeleted and cleared together on restore.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }

    // Navigation
    public PhotoBucket? PhotoBucket { get; set; }
    public Stack? Stack { get; set; }
    public PhotoMetadata? Metadata { get; set; }
    public ICollection<PhotoShare> Shares { get; set; } = new List<PhotoShare>();
}
