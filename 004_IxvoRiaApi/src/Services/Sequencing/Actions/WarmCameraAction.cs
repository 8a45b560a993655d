/*
 * Warms the camera sensor as one sequence step. It reports progress, gets the camera operations
 * from the context's devices, and awaits the camera's own warm routine, returning Done once that
 * call completes. It takes no parameters and offers a single out port.
 */
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

public sealed class WarmCameraAction : ISequenceAction
{
    public const string ActionTypeId = "WarmCamera";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        SequenceActionCategories.Camera,
        "Camera: Warm Sensor",
        "sun",
        "Warms the sensor back to ambient at the camera's configured ramp.",
        Parameters: Array.Empty<SequenceParameterDescriptor>(),
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun);

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        await ctx.ReportProgressAsync("Warming the sensor…", ct);
        var camera = await ctx.Devices.GetAsync<ICameraOps>();
        await camera.WarmAsync(ct);
        return SequenceActionResult.Done;
    }
}
