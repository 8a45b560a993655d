/*
 * Sky target with a name, an optional common name and description, and its sessions; it is
 * soft-deleted through IsDeleted and DeletedAt rather than removed.
 */
namespace IxvoRia.Api.Models;

public class SpaceObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? CommonName { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    // Navigation
    public ICollection<Session> Sessions { get; set; } = new List<Session>();
}
