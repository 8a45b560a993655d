/*
 * Join record linking a session to a collaboration project and to the collaborator who contributed
 * it, with the link time and link type.
 */
namespace IxvoRia.Api.Models;

public class CollaborationSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CollaborationProjectId { get; set; }
    public CollaborationProject? CollaborationProject { get; set; }
    public Guid CollaboratorId { get; set; }
    public Collaborator? Collaborator { get; set; }
    public Guid SessionId { get; set; }
    public Session? Session { get; set; }
    public DateTimeOffset LinkedAt { get; set; } = DateTimeOffset.UtcNow;
    public CollaborationSessionType Type { get; set; }
}
