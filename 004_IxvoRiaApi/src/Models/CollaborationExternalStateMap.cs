/*
 * Maps a local entity, identified by a kind string and an id, to its id on the collaboration host,
 * per joined collaboration.
 */
namespace IxvoRia.Api.Models;

public class CollaborationExternalStateMap
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JoinedCollaborationId { get; set; }
    public JoinedCollaboration? JoinedCollaboration { get; set; }
    public string LocalKind { get; set; } = string.Empty;
    public Guid LocalId { get; set; }
    public Guid HostId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
