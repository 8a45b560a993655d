namespace IxvoRia.Api.Models;

/// <summary>
/// Frame kind of a bucket; stored as its number, so members keep their order.
/// </summary>
public enum PhotoType
{
    Light,
    Dark,
    Flat,
    Bias
}

/// <summary>
/// Capture state of a session; stored as its number.
/// </summary>
public enum SessionStatus
{
    Shooting,
    Completed,
    NotCompleted
}

/// <summary>
/// Transfer state of a photo file; stored as its number.
/// </summary>
public enum DownloadStatus
{
    Pending,
    Queued,
    Downloading,
    Downloaded,
    Failed
}

/// <summary>
/// State of a photo's preview image; stored as its number.
/// </summary>
public enum ThumbnailStatus
{
    None,
    Generating,
    Generated,
    Failed
}

/// <summary>
/// State of a photo's header indexing; stored as its number.
/// </summary>
public enum MetadataStatus
{
    None,
    Indexed,
    Failed
}

/// <summary>
/// Lifecycle of a background work task; stored by name.
/// </summary>
public enum WorkTaskStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Canceled
}

/// <summary>
/// State of a tus upload batch; stored by name.
/// </summary>
public enum UploadBatchStatus
{
    Uploading,
    ReadyToIngest,
    Ingesting,
    IngestFailed,
    Expired
}

/// <summary>
/// State of one file of an upload batch; stored by name.
/// </summary>
public enum UploadFileStatus
{
    Pending,
    Uploading,
    Moved,
    Failed
}

/// <summary>
/// Frame kind a collaboration application asks for.
/// </summary>
public enum ApplicationFrameType
{
    Light,
    Dark,
    Flat,
    Bias
}

/// <summary>
/// Review state of a collaborator's application; None when the project needs none.
/// </summary>
public enum ApplicationStatus
{
    None,
    Pending,
    Approved,
    Declined
}

/// <summary>
/// Progress of one photo through a joined collaboration's automatic upload.
/// </summary>
public enum AutoUploadStatus
{
    Detected,
    Uploading,
    Uploaded,
    Skipped,
    Failed
}

/// <summary>
/// Whether contributors may join a collaboration freely or must apply first.
/// </summary>
public enum CollaborationAccessMode
{
    Public,
    ApplicationRequired
}

public enum CollaborationProjectStatus
{
    Active,
    Archived
}

/// <summary>
/// Named interest radii (see CollaborationRadii); Custom uses the stored degrees.
/// </summary>
public enum CollaborationRadiusPreset
{
    Close,
    Medium,
    Far,
    Custom
}

/// <summary>
/// Whether a collaboration session holds application frames or regular contributions.
/// </summary>
public enum CollaborationSessionType
{
    Audition,
    Contribution
}

/// <summary>
/// Kind of client a collaborator uses.
/// </summary>
public enum CollaboratorKind
{
    Host,
    Anonymous,
    IxvoRiaInstance
}

/// <summary>
/// Which of a joined collaboration's local data is shared with the host.
/// </summary>
public enum ContributionDataScope
{
    None,
    Manual,
    All
}

/// <summary>
/// How this instance contributes to a joined collaboration.
/// </summary>
public enum ContributionMode
{
    Integrated,
    Web
}

/// <summary>
/// How a collaborator contributes: through an integrated instance or the web page.
/// </summary>
public enum ContributorType
{
    Integrated,
    Web
}

public enum SubmissionStatus
{
    NotSubmitted,
    Submitted
}
