/*
 * Links a collaborator to one application requirement and, optionally, to an uploaded photo,
 * keeping the file name the collaborator declared.
 */
namespace IxvoRia.Api.Models;

public class CollaborationApplicationFrame
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CollaboratorId { get; set; }
    public Collaborator? Collaborator { get; set; }
    public Guid RequirementId { get; set; }
    public CollaborationApplicationRequirement? Requirement { get; set; }
    /// <summary>
    /// Nullable, so a frame can be recorded without a linked photo.
    /// </summary>
    public Guid? PhotoId { get; set; }
    public Photo? Photo { get; set; }
    public string DeclaredFileName { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
