/*
 * Assigns an optional bias bucket to one session within one stack.
 */
namespace IxvoRia.Api.Models;

public class StackBiasAssignment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StackId { get; set; }
    public Guid SessionId { get; set; }
    /// <summary>
    /// Null means no bias bucket is assigned for this session.
    /// </summary>
    public Guid? BiasBucketId { get; set; }

    // Navigation
    public Stack Stack { get; set; } = null!;
    public Session Session { get; set; } = null!;
    public PhotoBucket? BiasBucket { get; set; }
}
