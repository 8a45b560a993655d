/*
 * Tracks the upload of one local photo from one session to a joined collaboration, with a status,
 * an attempt count and the last error.
 */
namespace IxvoRia.Api.Models;

public class CollaborationAutoUploadLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JoinedCollaborationId { get; set; }
    public JoinedCollaboration? JoinedCollaboration { get; set; }
    public Guid PhotoId { get; set; }
    public Guid SessionId { get; set; }
    public Guid? HostBucketId { get; set; }
    public AutoUploadStatus Status { get; set; }
    /// <summary>
    /// Counts upload attempts, while LastError is a single string and so keeps only the most recent
    /// failure text.
    /// </summary>
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? UploadedAt { get; set; }
}
