/*
 * Switches mount tracking on or off according to the required Enabled input. ExecuteAsync reads
 * the bool, reports a matching progress message, looks up the mount operations and awaits
 * SetTrackingAsync with the same value. The item has no skip switch, so every run reaches the
 * mount.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Turns sidereal tracking on or off.
/// </summary>
public sealed class SetTrackingAction : ISequenceAction
{
    public const string ActionTypeId = "MountSetTracking";

    /// <summary>True to track at the sidereal rate, false to stop.</summary>
    public const string EnabledParameter = "Enabled";

    /// <summary>
    /// The single parameter is a required bool input named Enabled. It sets tracking on or off
    /// rather than skipping the item.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Mount",
        DisplayName: "Mount: Set Tracking",
        IconHint: "orbit",
        Description: "Starts or stops sidereal tracking.",
        Parameters:
        [
            new SequenceParameterDescriptor(
                Name: EnabledParameter,
                Direction: ParameterDirection.In,
                Type: SequenceValueTypes.Bool,
                Required: true,
                Description: "True to track at the sidereal rate, false to stop tracking.")
        ],
        RequiredOperation: "Mount.SetTracking");

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        // true starts tracking and false stops it.
        var enabled = ctx.RequireInput(EnabledParameter).AsBool();

        // The message is chosen from the same value that is later sent to the mount.
        await ctx.ReportProgressAsync(
            enabled ? "Starting tracking…" : "Stopping tracking…",
            ct);

        var mount = await ctx.Devices.GetAsync<IMountOps>();
        await mount.SetTrackingAsync(enabled, ct);

        return SequenceActionResult.Done;
    }
}
