using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Sends the mount home and waits until it has arrived, so that the next point in the sequence
/// starts from a position the mount actually knows.
/// </summary>
public sealed class GoHomeAction : ISequenceAction
{
    public const string ActionTypeId = "MountGoHome";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Mount",
        DisplayName: "Mount: Go Home",
        IconHint: "house",
        Description: "Sends the mount to its home position and waits until it arrives.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Mount.GoHome");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        await ctx.ReportProgressAsync("Sending the mount home…", ct);

        IMountOps mount = await ctx.Devices.GetAsync<IMountOps>();
        // Waits for arrival, so a Rerun after a restart sends the mount home again from wherever
        // it stopped.
        await mount.GoHomeAsync(ct);
        return SequenceActionResult.Done;
    }
}
