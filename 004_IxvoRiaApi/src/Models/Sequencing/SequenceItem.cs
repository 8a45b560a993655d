/*
 * Models one node of a sequence: its action type, display name, canvas position, JSON config,
 * error policy and parameter bindings, plus a flag for a user breakpoint.
 */
namespace IxvoRia.Api.Models.Sequencing;

public class SequenceItem
{
    /// <summary>
    /// Reserved ActionTypeId values that mark a sequence's start and end nodes.
    /// </summary>
    public const string StartActionTypeId = "Start";
    public const string EndActionTypeId = "End";

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SequenceId { get; set; }
    public Sequence? Sequence { get; set; }

    public string ActionTypeId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    public double CanvasX { get; set; }
    public double CanvasY { get; set; }

    public string? ConfigJson { get; set; }

    public SequenceItemErrorPolicy OnError { get; set; }
    /// <summary>
    /// New items default to three retries, ten seconds apart.
    /// </summary>
    public int RetryCount { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 10;

    /// <summary>
    /// True when the user has marked this step as a breakpoint.
    /// </summary>
    public bool IsBreakpoint { get; set; }

    public ICollection<SequenceItemBinding> Bindings { get; set; } = new List<SequenceItemBinding>();
}
