/*
 * Recovers a meridian-flip step from a stored sequence snapshot by switching mount tracking on and
 * slewing to a stored target, with optional plate-solve centring. ExecuteAsync checks its inputs
 * and the run's capabilities before touching the mount, so a refusal leaves the mount where it
 * was. Tracking is switched on before the slew starts.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Recovery-only registration for sequence snapshots created by the pre-unification compiler.
/// New canvases and new compiled sequences must use the core <c>Mount.Slew</c> action instead.
/// </summary>
internal sealed class LegacyPerformMeridianFlipAction : ISequenceAction
{
    public const string ActionTypeId = "PerformMeridianFlip";
    public const string TargetParameter = "Target";
    public const string CenteringParameter = "Centering";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Watchers",
        DisplayName: "Legacy Meridian Flip",
        IconHint: "refresh-cw",
        Description: "Compatibility action for an already-running sequence snapshot.",
        Parameters:
        [
            new SequenceParameterDescriptor(
                TargetParameter, ParameterDirection.In,
                "ObjectCoordinates", Required: true,
                DefaultValueJson: null, Description: null),
            new SequenceParameterDescriptor(
                CenteringParameter, ParameterDirection.In, "CenteringSettings",
                Required: false,
                DefaultValueJson:
                    "{\"enabled\":false,\"toleranceArcmin\":3,\"maxAttempts\":3,\"exposureSeconds\":0}",
                Description: null)
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Mount.Slew");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        // Both conditions must hold: a watcher-lane context whose WatcherRunId is null still
        // throws.
        if (ctx.ExecutionLane != SequenceExecutionLane.Watcher || !ctx.WatcherRunId.HasValue)
        {
            throw new InvalidOperationException(
                "The legacy Meridian Flip action can only recover a triggered watcher handler.");
        }

        var target = ctx.RequireInput(TargetParameter)
            .AsObject<ObjectCoordinates>(ctx.Types);

        // A missing Centering input becomes CenteringSettings.Off rather than the descriptor's
        // JSON default, which skips the Mount.Center check below; a supplied value is normalized
        // first.
        var centering = ctx.TryGetInput(CenteringParameter, out SequenceValue centeringValue)
            ? centeringValue.AsObject<CenteringSettings>(ctx.Types).Normalized()
            : CenteringSettings.Off;

        if (!ctx.Devices.RunSupports("Mount.SetTracking"))
        {
            throw new InvalidOperationException("This telescope cannot enable tracking.");
        }

        // Centring support is only demanded when the normalized settings have centring enabled.
        if (centering.Enabled && !ctx.Devices.RunSupports("Mount.Center"))
        {
            throw new InvalidOperationException(
                "This recovery requires plate-solve centring, but the controller cannot provide it.");
        }

        IMountOps mount = await ctx.Devices.GetAsync<IMountOps>();
        // If switching tracking on throws, the slew below is never attempted.
        await mount.SetTrackingAsync(enabled: true, ct);
        await mount.SlewAsync(target, centering, ct);
        return SequenceActionResult.Done;
    }
}
