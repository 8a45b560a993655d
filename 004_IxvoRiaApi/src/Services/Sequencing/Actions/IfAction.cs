using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// <b>If</b> — a plain two-way branch on a <c>Bool</c> condition wired from elsewhere in the graph.
///
/// <para>
/// Routing goes through the node's outgoing edges: the <c>True</c> and <c>False</c> ports name the
/// output pin the engine follows.
/// </para>
/// </summary>
public sealed class IfAction : ISequenceAction
{
    public const string ActionTypeId = "If";

    public const string ConditionParameter = "Condition";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Control Flow",
        DisplayName: "If",
        IconHint: "git-branch",
        Description: "Takes the True branch when its condition holds, otherwise the False branch.",
        Parameters:
        [
            new SequenceParameterDescriptor(
                ConditionParameter, ParameterDirection.In, "Bool", Required: true,
                DefaultValueJson: null,
                Description: "The value to test.")
        ],
        OutPorts: ["True", "False"]);

    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Condition is required. It is converted with AsBool, and the result chooses between the
        // port names, which must match the OutputPorts declared above.
        bool condition = ctx.RequireInput(ConditionParameter).AsBool();
        return Task.FromResult(SequenceActionResult.Port(condition ? "True" : "False"));
    }
}
