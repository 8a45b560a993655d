/*
 * Sets the camera's cooling set-point and holds the sequence until CoolToAsync completes. The
 * target, tolerance and timeout inputs are declared and read through the shared
 * CameraTemperatureParameters helpers, so the descriptor and ExecuteAsync agree on their names.
 * When the Enabled switch is off, the item returns Done without reading them or touching the
 * camera.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Sets the cooling set-point and holds the sequence until the sensor has
/// reached it.
/// </summary>
public sealed class SetAndWaitCameraTemperatureAction : ISequenceAction
{
    public const string ActionTypeId = "SetAndWaitCameraTemperature";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Camera",
        DisplayName: "Camera: Set & Wait For Temperature",
        IconHint: "snowflake",
        Description: "Sets the cooling set-point and waits until the sensor reaches " +
            "it before carrying on.",
        Parameters:
        [
            ConditionalEquipmentAction.Enabled("Skip cooling when false."),
            CameraTemperatureParameters.Target(
                "The sensor temperature to cool to, in degrees Celsius."),
            CameraTemperatureParameters.ToleranceParameter(),
            CameraTemperatureParameters.TimeoutParameter()
        ],
        RequiredOperation: "Camera.CoolTo",
        CapabilityEnabledParameter: ConditionalEquipmentAction.EnabledParameter);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // A skipped item returns before any temperature input is read.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
            return SequenceActionResult.Done;

        // All three values are read before the progress message is built, because Describe formats
        // all of them.
        var target = CameraTemperatureParameters.ReadTarget(ctx);
        var tolerance = CameraTemperatureParameters.ReadTolerance(ctx);
        var timeout = CameraTemperatureParameters.ReadTimeout(ctx);

        await ctx.ReportProgressAsync(
            $"Cooling the sensor to {CameraTemperatureParameters.Describe(target, tolerance, timeout)}…",
            ct);

        var camera = await ctx.Devices.GetAsync<ICameraOps>();
        // The item finishes only when CoolToAsync returns; cancellation reaches the camera through
        // ct.
        await camera.CoolToAsync(target, tolerance, timeout, ct);

        // Done carries no outputs.
        return SequenceActionResult.Done;
    }
}
