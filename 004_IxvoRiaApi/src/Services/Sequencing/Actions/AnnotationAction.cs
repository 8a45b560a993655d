using System.Text.Json;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// A sticky note on the canvas. It is still a registry action so future tooling can read it
/// without a separate node kind, but execution is a deliberate no-op.
/// </summary>
public sealed class AnnotationAction : ISequenceAction
{
    /// <summary>
    /// The type id is the stable key a saved canvas uses to find this action, so renaming it
    /// orphans every note already saved.
    /// </summary>
    public const string ActionTypeId = "Annotation";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Utility",
        DisplayName: "Note",
        IconHint: "sticky-note",
        Description: "A note on the canvas. Does nothing when the sequence runs.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        ConfigSchemaJson: new SequenceConfigSchema(
            [
                new SequenceFieldSchema(
                    "text",
                    "String",
                    false,
                    null,
                    null,
                    null,
                    "What you want to remember about this part of the sequence.")
            ]).ToJson());

    /// <summary>
    /// Always completes with the single output port and no outputs, so a note placed mid-chain
    /// never changes where the run goes.
    /// </summary>
    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
        => Task.FromResult(SequenceActionResult.Done);

    /// <summary>Serializable configuration plus the stable registry contract.</summary>
    public sealed record Config(string Text);
}
