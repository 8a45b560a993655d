/*
 * One light bucket within a stack, with optional flat and dark buckets, an inclusion flag and
 * per-photo approval rows.
 */
namespace IxvoRia.Api.Models;

public class StackLightEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StackId { get; set; }
    public Guid LightBucketId { get; set; }
    public Guid? FlatBucketId { get; set; }
    public Guid? DarkBucketId { get; set; }
    /// <summary>
    /// Entries are included by default, while AutoAcceptNewPhotos defaults to false.
    /// </summary>
    public bool IsIncluded { get; set; } = true;
    public bool AutoAcceptNewPhotos { get; set; }

    // Navigation
    public Stack Stack { get; set; } = null!;
    public PhotoBucket LightBucket { get; set; } = null!;
    public PhotoBucket? FlatBucket { get; set; }
    public PhotoBucket? DarkBucket { get; set; }
    /// <summary>
    /// Per-photo approval rows for this entry's light frames.
    /// </summary>
    public ICollection<StackLightEntryPhoto> EntryPhotos { get; set; } = new List<StackLightEntryPhoto>();
}
