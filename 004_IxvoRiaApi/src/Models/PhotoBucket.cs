namespace IxvoRia.Api.Models;

/// <summary>
/// Groups a session's frames of one type, channel, exposure, temperature and gain.
/// </summary>
public class PhotoBucket
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public PhotoType PhotoType { get; set; }
    public Guid? ChannelId { get; set; }
    public Channel? Channel { get; set; }
    /// <summary>
    /// True when the bucket's filter was set by adoption from FITS headers (rather than
    /// inferred from file paths or set by manual correction). Once true, the indexer
    /// stops re-deriving the filter from later photos that land in the bucket.
    /// </summary>
    public bool IsFilterFromFits { get; set; }
    /// <summary>
    /// Bucket-level exposure in seconds, shared by all photos filed here.
    /// </summary>
    public double ExposureSeconds { get; set; }
    public int? Temperature { get; set; }
    public int? Gain { get; set; }
    public int? TargetPhotos { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    /// <summary>
    /// Defaults to the string "None" instead of null, so code reading it never sees a missing
    /// filter.
    /// </summary>
    public string Filter { get; set; } = "None";
    public bool IsOsc { get; set; }
    /// <summary>
    /// Default calibration buckets for this light bucket; both are nullable, so having no default
    /// is allowed.
    /// </summary>
    public Guid? DefaultDarkBucketId { get; set; }
    public Guid? DefaultFlatBucketId { get; set; }
    /// <summary>
    /// Path to a cross-source master calibration frame (XISF) emitted by the
    /// indexing master aggregator. NULL until the master is built. The host
    /// flow checks this first: if set, the file is downloaded once instead of
    /// enumerating every per-photo flat. Independent of TargetPhotos — a
    /// bucket can be partially "done" (towards target) AND have a master.
    /// </summary>
    public string? MasterPath { get; set; }
    /// <summary>
    /// How many frames the master was built from. Stored separately from
    /// PhotoCount (which would auto-count previously-attached master photo
    /// rows once the backfill lands). Used for "Built from N photos" UI text
    /// and as a sanity bound on N+1 selection.
    /// </summary>
    public int? MasterPhotoCount { get; set; }

    /// <summary>
    /// True for FLAT-type buckets whose <see cref="MasterPath"/> has been
    /// pre-subtracted with the assigned bias master. When the astrophotographer
    /// assigns a bias bucket to a flat, the bias is subtracted from the flat
    /// master at build time and this flag flips true. Downstream (Siril + masterflat)
    /// reads the flag and skips its own bias subtract inside the flat-building
    /// step — otherwise the bias would be subtracted twice. Heal mirrors the
    /// per-Photo column on read so the flag stays correct on already-built
    /// masters whose source <c>Session.DefaultBiasBucketId</c> changed between
    /// IxvoRia updates.
    /// </summary>
    public bool IsMasterBiasCalibrated { get; set; }

    /// <summary>
    /// FK to the PhotoBucket whose <see cref="MasterPath"/> was subtracted
    /// from this flat master. Populated whenever
    /// <see cref="IsMasterBiasCalibrated"/> is true; tracked separately so the
    /// heal job can re-derive the flag from the assigned bias state without
    /// parsing provenance strings. NULL for non-calibrated flat masters.
    /// </summary>
    public Guid? MasterBiasBucketId { get; set; }

    /// <summary>
    /// Flagged for sessions/buckets reconstituted from a manifest.
    /// </summary>
    public bool IsExternallyManaged { get; set; }
    /// <summary>
    /// Paired with IsExternallyManaged to match this bucket against the manifest entry it came
    /// from.
    /// </summary>
    public string? ExternalId { get; set; }


    // Soft-delete state for the native Recycle Bin. Soft delete sits above
    // the existing "hard" delete path (DeleteBucketAsync) and is the singular
    // mechanism for hiding a bucket. Restoring clears these.
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    // Navigation
    public Session? Session { get; set; }
    public ICollection<Photo> Photos { get; set; } = new List<Photo>();

    /// <summary>
    /// Computed in memory from Photos, so it reads 0 unless Photos is loaded; only Downloaded
    /// photos count.
    /// </summary>
    public int PhotoCount => Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded);
}
