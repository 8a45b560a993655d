using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// <b>Camera: Set Temperature</b> — tells the camera what to cool to, and carries straight on.
///
/// <para>
/// Deliberately does <i>not</i> wait for the sensor to get there: cooling can take far longer than
/// anything else on the canvas. The waiting is a separate item.
/// </para>
/// </summary>
public sealed class CoolCameraAction : ISequenceAction
{
    public const string ActionTypeId = "CoolCamera";
    /// <summary>
    /// These constants alias the shared keys so callers can refer to them through this action
    /// without the names drifting apart.
    /// </summary>
    public const string TargetTemperatureParameter = CameraTemperatureParameters.TargetTemperature;
    public const string TimeoutMinutesParameter = CameraTemperatureParameters.TimeoutMinutes;
    public const int DefaultTimeoutMinutes = CameraTemperatureParameters.DefaultTimeoutMinutes;

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Camera",
        DisplayName: "Camera: Set Temperature",
        IconHint: "snowflake",
        Description:
            "Sets the cooling set-point and carries straight on — the sequence does not wait. Use " +
            "'Wait For Temperature' later, before the first light frame.",
        Parameters:
        [
            CameraTemperatureParameters.Target(
                "The sensor temperature to cool to, in degrees Celsius.")
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Camera.SetTemperature");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // The target is read and validated before any device is touched, so a bad target fails
        // without changing the camera.
        double target = CameraTemperatureParameters.ReadTarget(ctx);
        await ctx.ReportProgressAsync(
            $"Setting the cooling target to {target.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} °C…", ct);

        // Only the set-point is sent; this step finishes as soon as the camera accepts it, even if
        // the sensor is far from the target.
        ICameraOps camera = await ctx.Devices.GetAsync<ICameraOps>();
        await camera.SetTargetTemperatureAsync(target, ct);
        return SequenceActionResult.Done;
    }
}
