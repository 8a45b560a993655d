/*
 * Per-photo row within a stack light entry; IsApproved defaults to false here, unlike
 * Photo.IsApproved, which defaults to true.
 */
namespace IxvoRia.Api.Models;

public class StackLightEntryPhoto
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StackLightEntryId { get; set; }
    public Guid PhotoId { get; set; }
    public bool IsApproved { get; set; }

    // Navigation
    public StackLightEntry StackLightEntry { get; set; } = null!;
    public Photo Photo { get; set; } = null!;
}
