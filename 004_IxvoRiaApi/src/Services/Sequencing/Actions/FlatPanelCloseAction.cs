using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Closes the flat panel cover and waits until the panel reports it closed, so the next step does
/// not expose while the cover is still travelling.
/// </summary>
public sealed class FlatPanelCloseAction : ISequenceAction
{
    public const string ActionTypeId = "FlatPanelClose";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Flat Panel",
        DisplayName: "Flat Panel: Close",
        IconHint: "panel-top-close",
        Description: "Closes the flat panel's cover and waits until the panel reports it closed.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "FlatPanel.CloseCover");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        await ctx.ReportProgressAsync("Closing the flat panel cover…", ct);

        IFlatPanelOps panel = await ctx.Devices.GetAsync<IFlatPanelOps>();
        // Completes only once the panel reports the cover closed; cancellation through ct is the
        // only early exit.
        await panel.CloseAsync(ct);
        return SequenceActionResult.Done;
    }
}
