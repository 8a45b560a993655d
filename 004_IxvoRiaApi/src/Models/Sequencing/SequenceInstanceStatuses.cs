/*
 * Sorts sequence instance statuses into sets: Succeeded, Failed and Canceled are terminal;
 * Pending, Running and Paused are not. HoldsRig is that same non-terminal array.
 */
namespace IxvoRia.Api.Models.Sequencing;

public static class SequenceInstanceStatuses
{
    public static readonly SequenceInstanceStatus[] Terminal =
    {
        SequenceInstanceStatus.Succeeded,
        SequenceInstanceStatus.Failed,
        SequenceInstanceStatus.Canceled,
    };

    public static readonly SequenceInstanceStatus[] NonTerminal =
    {
        SequenceInstanceStatus.Pending,
        SequenceInstanceStatus.Running,
        SequenceInstanceStatus.Paused,
    };

    public static readonly SequenceInstanceStatus[] HoldsRig = NonTerminal;

    /// <summary>
    /// A membership test against Terminal, so every status not listed there returns false.
    /// </summary>
    public static bool IsTerminal(this SequenceInstanceStatus status) =>
        Terminal.Contains(status);
}
