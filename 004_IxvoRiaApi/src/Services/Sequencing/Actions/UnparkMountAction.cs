using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Releases the mount from its park position so the sequence can move it.
/// </summary>
/// <remarks>
/// <para>
/// A mount that cannot be unparked fails the step rather than reporting
/// success and leaving the session to find out its telescope is still
/// parked.
/// </para>
/// </remarks>
public sealed class UnparkMountAction : ISequenceAction
{
    public const string ActionTypeId = "MountUnpark";

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        // Progress is reported before the device lookup, so a slow or failing unpark is visible on
        // the step.
        await ctx.ReportProgressAsync("Unparking the mount…", ct);

        var mount = await ctx.Devices.GetAsync<IMountOps>();

        await mount.UnparkAsync(ct);

        return SequenceActionResult.Done;
    }

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Mount",
        DisplayName: "Mount: Unpark",
        IconHint: "circle-parking-off",
        Description: "Releases the mount from its park position so the sequence can move it.",
        Parameters: Array.Empty<SequenceParameterDescriptor>(),
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        ConfigSchemaJson: null);
}
