using System.Globalization;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Waits for the camera's sensor to cool — or warm, which is what "cool" looks like from the
/// other direction at the end of a night — to a temperature someone already set.
/// </summary>
public sealed class WaitForCameraTemperatureAction : ISequenceAction
{
    public const string ActionTypeId = "WaitForCameraTemperature";

    /// <summary>
    /// How often the reading is re-asked.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(30);

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        SequenceActionCategories.Camera,
        "Camera: Wait For Temperature",
        "snowflake",
        "Waits until the sensor reaches a temperature someone else already set. Does not change the set-point.",
        Parameters: new[]
        {
            CameraTemperatureParameters.Target(
                "The sensor temperature to wait for, in degrees Celsius."),
            CameraTemperatureParameters.ToleranceParameter(),
            CameraTemperatureParameters.TimeoutParameter(),
        },
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun);

    /// <summary>
    /// Returns when the sensor is within tolerance of the target, and fails with a timeout if it
    /// is not there by the time the step's waiting time runs out.
    /// </summary>
    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var target = CameraTemperatureParameters.ReadTarget(ctx);
        var tolerance = CameraTemperatureParameters.ReadTolerance(ctx);
        var timeout = CameraTemperatureParameters.ReadTimeout(ctx);

        await ctx.ReportProgressAsync($"Waiting for the sensor to reach {CameraTemperatureParameters.Describe(target, tolerance, timeout)}…", ct);
        var camera = await ctx.Devices.GetAsync<ICameraOps>();

        // The timeout is counted from after the camera is fetched; it is not checkpointed, so a
        // restarted step gets the full timeout again.
        var deadline = DateTime.UtcNow + timeout;
        // The first progress line comes after a full interval, since the opening message above has
        // already been reported.
        var nextProgress = DateTime.UtcNow + ProgressInterval;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var temperature = await camera.ReadTemperatureAsync(ct);
            // Tolerance is symmetric, so this works for warming and cooling alike: a target of -10
            // with tolerance 0.5 accepts readings from -10.5 to -9.5.
            if (Math.Abs(temperature - target) <= tolerance)
            {
                return SequenceActionResult.Done;
            }

            var now = DateTime.UtcNow;

            // Checked after the read, not before it: a sensor that is already there has answered,
            // and failing it for having taken thirty seconds to look would be wrong in the
            // opposite direction.
            if (now >= deadline)
            {
                throw new TimeoutException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The sensor was still at {0:0.#} °C when the step's waiting time ran out, short of the {1:0.#} °C ±{2:0.##} it was waiting for. Give the step longer, ask for a temperature the cooler can reach, or check that something actually set the cooling target.",
                    temperature,
                    target,
                    tolerance));
            }

            if (now >= nextProgress)
            {
                await ctx.ReportProgressAsync(string.Format(
                    CultureInfo.InvariantCulture,
                    "Sensor at {0:0.#} °C, waiting for {1:0.#} °C…",
                    temperature,
                    target), ct);
                nextProgress = now + ProgressInterval;
            }

            // The clock is read again after the progress report, which awaits and can take time of
            // its own.
            var untilDeadline = deadline - DateTime.UtcNow;
            // When no time is left the loop goes straight back to one more read, and the deadline
            // check after that read throws, so the last attempt is never skipped.
            if (untilDeadline > TimeSpan.Zero)
            {
                await Task.Delay(untilDeadline < PollInterval ? untilDeadline : PollInterval, ct);
            }
        }
    }
}
