using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Switches the flat panel light off and waits until the panel reports it off — for the end of a
/// flat series, so the next target is not lit by a panel still running.
/// </summary>
public sealed class FlatPanelLightOffAction : ISequenceAction
{
    public const string ActionTypeId = "FlatPanelLightOff";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Flat Panel",
        DisplayName: "Flat Panel: Turn Light Off",
        IconHint: "lightbulb-off",
        Description: "Switches the flat panel's light off and waits until the panel reports it off.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "FlatPanel.LightOff");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        await ctx.ReportProgressAsync("Switching the flat panel light off…", ct);

        IFlatPanelOps panel = await ctx.Devices.GetAsync<IFlatPanelOps>();
        // Completes only once the panel reports the light off, so a following exposure sees a dark
        // panel.
        await panel.TurnLightOffAsync(ct);
        return SequenceActionResult.Done;
    }
}
