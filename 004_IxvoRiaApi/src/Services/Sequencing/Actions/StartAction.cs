using System.Text.Json;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// The implicit entry point of every sequence. It owns no user settings and
/// does no work.
/// </summary>
public sealed class StartAction : ISequenceAction
{
    /// <summary>
    /// No parameters, so nothing can be wired into the entry point. Rerun on restart repeats this
    /// no-op, which costs nothing.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: "Start",
        Category: "Control Flow",
        DisplayName: "Start",
        IconHint: "play",
        Description: "Where the sequence begins. Every sequence has exactly one, and " +
            "it cannot be removed.",
        Parameters: [],
        RestartPolicy: RestartPolicy.Rerun);

    /// <summary>
    /// Finishes at once; it only marks where execution starts.
    /// </summary>
    public Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct) => Task.FromResult(SequenceActionResult.Done);
}
