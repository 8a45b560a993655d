/*
 * Stops autoguiding through the guiding operations' StopAsync, unless the Enabled switch is off. A
 * skipped item returns Done without reporting progress or reaching the guider. Otherwise it
 * reports progress, then awaits the stop.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Stops autoguiding.
/// </summary>
public sealed class StopGuidingAction : ISequenceAction
{
    public const string ActionTypeId = "GuidingStop";

    /// <summary>
    /// Enabled is the only parameter; the descriptor gives this item no other inputs or outputs.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Guiding",
        DisplayName: "Guiding: Stop",
        IconHint: "circle-stop",
        Description: "Stops autoguiding and leaves the mount tracking on its own.",
        Parameters: [ConditionalEquipmentAction.Enabled("Skip stopping guiding when false.")],
        RequiredOperation: "Guiding.Stop",
        CapabilityEnabledParameter: ConditionalEquipmentAction.EnabledParameter);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        // A disabled item returns before the guider is touched.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
            return SequenceActionResult.Done;

        await ctx.ReportProgressAsync("Stopping guiding…", ct);

        var guiding = await ctx.Devices.GetAsync<IGuidingOps>();
        await guiding.StopAsync(ct);

        return SequenceActionResult.Done;
    }
}
