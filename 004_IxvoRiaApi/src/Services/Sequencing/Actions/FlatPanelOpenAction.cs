using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Opens the flat panel cover and waits until the panel reports it open, so the first flat
/// exposure is not taken while the cover is still travelling.
/// </summary>
public sealed class FlatPanelOpenAction : ISequenceAction
{
    public const string ActionTypeId = "FlatPanelOpen";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Flat Panel",
        DisplayName: "Flat Panel: Open",
        IconHint: "panel-top-open",
        Description: "Opens the flat panel's cover and waits until the panel reports it open.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "FlatPanel.OpenCover");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        await ctx.ReportProgressAsync("Opening the flat panel cover…", ct);

        IFlatPanelOps panel = await ctx.Devices.GetAsync<IFlatPanelOps>();
        // Completes only once the panel reports the cover open, so a flat taken next cannot catch
        // the cover still moving.
        await panel.OpenAsync(ct);
        return SequenceActionResult.Done;
    }
}
