namespace IxvoRia.Api.Models;

/// <summary>
/// One row per selected session (Kind = "session") or photo bucket
/// (Kind = "target") that the integrated contributor chose to share in
/// the toast Select.
/// </summary>
public class JoinedCollaborationScopeItem
{
    /// <summary>
    /// Kind holds "session" or "target" and decides which table LocalId points into.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid JoinedCollaborationId { get; set; }
    public JoinedCollaboration? JoinedCollaboration { get; set; }

    public string Kind { get; set; } = string.Empty;

    public Guid LocalId { get; set; }
}
