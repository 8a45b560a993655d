/*
 * Ties a role key to a sequence, stamped with the time the object was created.
 */
namespace IxvoRia.Api.Models.Sequencing;

// Per-sequence binding of a role.
public class SequenceRoleBinding
{
    public Guid SequenceId { get; set; }
    public Sequence? Sequence { get; set; }

    public string RoleKey { get; set; } = string.Empty;
    public DateTimeOffset BoundAt { get; set; } = DateTimeOffset.UtcNow;
}
