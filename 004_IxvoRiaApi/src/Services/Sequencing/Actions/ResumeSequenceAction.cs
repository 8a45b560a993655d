/*
 * Ends a watcher handler. It takes no parameters, exposes a terminal port and does no work beyond
 * checking that it is running in a watcher lane with a watcher run id.
 */
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// The terminal action of a watcher handler: ends the handler and returns control to the
/// interrupted main sequence.
/// </summary>
public sealed class ResumeSequenceAction : ISequenceAction
{
    public const string ActionTypeId = "ResumeSequence";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        "Control Flow",
        "Resume sequence",
        "play",
        "Ends a watcher handler and returns control to the interrupted main sequence.",
        [],
        SequencePorts.Terminal,
        RestartPolicy.Rerun,
        RequiredOperation: null,
        Role: SequenceActionRole.WatcherTerminal,
        WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete);

    public Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx, CancellationToken ct)
    {
        // Both conditions must hold. Running on the main lane, or on a watcher lane without a run
        // id, throws instead of ending a handler that does not exist.
        if (ctx.ExecutionLane != SequenceExecutionLane.Watcher || ctx.WatcherRunId is null)
        {
            throw new System.InvalidOperationException(
                "Resume Sequence can run only inside a triggered watcher handler.");
        }

        return Task.FromResult(SequenceActionResult.Done);
    }
}
