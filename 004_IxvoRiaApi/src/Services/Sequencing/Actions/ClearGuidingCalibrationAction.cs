using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// <b>Guiding: Clear Calibration</b> — makes the next guiding session calibrate from scratch by
/// throwing away what the guider has learned about its mount mapping.
///
/// <para>
/// Use it after the rig has been rotated or the scope knocked, when a stored calibration no
/// longer matches the optics.
/// </para>
/// </summary>
public sealed class ClearGuidingCalibrationAction : ISequenceAction
{
    public const string ActionTypeId = "GuidingClearCalibration";

    /// <summary>
    /// The descriptor says guiding is not restarted; a later item has to start guiding again if the
    /// run needs it.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Guiding",
        DisplayName: "Guiding: Clear Calibration",
        IconHint: "eraser",
        Description:
            "Discards the guider's stored calibration, so that guiding calibrates from scratch " +
            "the next time it starts. A guider that is still guiding is stopped first; guiding is " +
            "not started again.",
        Parameters:
        [
            ConditionalEquipmentAction.Enabled("Skip clearing the calibration when false.")
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Guiding.ClearCalibration",
        WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete,
        CapabilityEnabledParameter: ConditionalEquipmentAction.EnabledParameter);

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        // Disabled finishes as Done, so the run still takes the single output port and does not
        // take a failure path.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
        {
            return SequenceActionResult.Done;
        }

        await ctx.ReportProgressAsync("Clearing the guiding calibration…", ct);

        // The guider is resolved only after the enabled check, so a skipped item never needs a
        // guider to be present.
        IGuidingOps guiding = await ctx.Devices.GetAsync<IGuidingOps>();
        await guiding.ClearCalibrationAsync(ct);

        return SequenceActionResult.Done;
    }
}
