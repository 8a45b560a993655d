/*
 * Starts autoguiding and holds the sequence until StartAsync on the guiding operations completes.
 * A false Enabled switch ends the item at once without touching the guider. Otherwise it reports
 * progress, then looks up and calls the guider.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Starts autoguiding and holds the sequence until guiding has settled.
/// </summary>
public sealed class StartGuidingAction : ISequenceAction
{
    public const string ActionTypeId = "GuidingStart";

    /// <summary>
    /// The only parameter is the Enabled switch that ExecuteAsync checks.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Guiding",
        DisplayName: "Guiding: Start",
        IconHint: "crosshair",
        Description: "Starts autoguiding and waits until it has settled, so the next " +
            "step can expose.",
        Parameters: [ConditionalEquipmentAction.Enabled("Skip starting guiding when false.")],
        RequiredOperation: "Guiding.Start",
        CapabilityEnabledParameter: ConditionalEquipmentAction.EnabledParameter);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        // When disabled, the item returns Done before any progress is reported.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
            return SequenceActionResult.Done;

        await ctx.ReportProgressAsync("Starting guiding…", ct);

        var guiding = await ctx.Devices.GetAsync<IGuidingOps>();
        // The item stays on this step until StartAsync returns.
        await guiding.StartAsync(ct);

        return SequenceActionResult.Done;
    }
}
