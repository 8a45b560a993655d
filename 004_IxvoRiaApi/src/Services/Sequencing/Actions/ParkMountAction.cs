/*
 * Parks the mount as one sequence step: it reports progress, gets the mount operations from the
 * run's devices, awaits the park and returns the shared done result, with no parameters and a
 * single out port.
 */
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Sends the configured mount to its park position and waits until the controller reports it
/// has arrived.
/// </summary>
public sealed class ParkMountAction : ISequenceAction
{
    public const string ActionTypeId = "MountPark";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        Category: "Mount",
        DisplayName: "Mount: Park",
        IconHint: "circle-parking",
        Description: "Sends the mount to its park position and waits until it is parked.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Mount.Park");

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx, CancellationToken ct)
    {
        await ctx.ReportProgressAsync("Parking the mount…", ct);
        var mount = await ctx.Devices.GetAsync<IMountOps>();
        // The action finishes only once this call completes, so later steps see a parked mount;
        // any failure or cancellation from it leaves the action.
        await mount.ParkAsync(ct);
        return SequenceActionResult.Done;
    }
}
