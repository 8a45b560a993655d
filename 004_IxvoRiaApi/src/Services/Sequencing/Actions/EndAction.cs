using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Where the sequence stops. There can be more than one, for the same reason a flow chart can
/// branch into several endings. Reaching it completes the run and publishes its outputs.
/// </summary>
public sealed class EndAction : ISequenceAction
{
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: "End",
        Category: "Control Flow",
        DisplayName: "End",
        IconHint: "flag",
        Description: "Where the sequence finishes. Reaching it completes the run and publishes its outputs.",
        Parameters: [],
        OutPorts: SequencePorts.Terminal);

    /// <summary>
    /// The engine completes the run when it reaches End, so this method is not meant to run; if it
    /// is ever called, it throws.
    /// </summary>
    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
        => throw new InvalidOperationException(
            "The End item is never executed — the engine completes the run when the pointer reaches it.");
}
