namespace IxvoRia.Api.Models;

/// <summary>
/// One master bias assigned to a session for a specific camera gain. A session
/// holds one of these per distinct gain its light frames were captured at.
/// Gain-less gains cannot happen off live capture but do off upload: Brain sends
/// null gains, which MapBucket collapses to Gain=0 with ExternalId="0". We
/// persist Gain=0 in that case so the assignment lines up with the matching light
/// bucket at stack creation time.
/// </summary>
public class SessionBiasAssignment
{
    /// <summary>
    /// Gain is nullable, although the summary above says null gains are stored as 0.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public int? Gain { get; set; }
    /// <summary>
    /// Required: an assignment with no bias bucket is not valid.
    /// </summary>
    public Guid BiasBucketId { get; set; }

    public Session? Session { get; set; }
    public PhotoBucket? BiasBucket { get; set; }
}
