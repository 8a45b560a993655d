/*
 * Stops the mount through StopAsync on the mount operations. It has no parameters and no skip
 * check, so every run reports progress and reaches the mount.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Aborts any mount motion in progress and leaves the mount where it is.
/// </summary>
public sealed class StopSlewAction : ISequenceAction
{
    public const string ActionTypeId = "MountStop";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Mount",
        DisplayName: "Mount: Stop",
        IconHint: "circle-stop",
        Description: "Aborts any slew or motion in progress and leaves the mount " +
            "where it is.",
        Parameters: [],
        RequiredOperation: "Mount.Stop");

    /// <summary>
    /// A stop cannot be switched off per item.
    /// </summary>
    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        await ctx.ReportProgressAsync("Stopping the mount…", ct);

        var mount = await ctx.Devices.GetAsync<IMountOps>();
        // The item completes when StopAsync returns.
        await mount.StopAsync(ct);

        return SequenceActionResult.Done;
    }
}
