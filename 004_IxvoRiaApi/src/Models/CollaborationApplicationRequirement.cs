/*
 * One frame that a collaboration project asks applicants to supply, with its frame type, an
 * optional channel and a display position.
 */
namespace IxvoRia.Api.Models;

public class CollaborationApplicationRequirement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CollaborationProjectId { get; set; }
    public CollaborationProject? CollaborationProject { get; set; }
    public ApplicationFrameType FrameType { get; set; }
    /// <summary>
    /// Null when the requirement is not tied to a specific channel.
    /// </summary>
    public Guid? ChannelId { get; set; }
    public Channel? Channel { get; set; }
    public int DisplayOrder { get; set; }
}
