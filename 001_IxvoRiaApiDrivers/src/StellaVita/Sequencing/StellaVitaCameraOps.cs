using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.StellaVita.Wire;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// Sequence-runner camera operations over the StellaVita camera system's gRPC service, for the camera
/// whose role is <c>IMAGE_CAMERA</c> (<see cref="Role"/> is enum value <c>1</c>).
///
/// <para>
/// A capture step sets the exposure, and the gain when the step gives one. Each frame then arms a watch
/// for the camera's capture-complete event, starts the capture, and waits for that event. A non-zero
/// error code on the event fails the step.
/// </para>
///
/// <para>
/// <c>SetTargetTemperatureAsync</c> sets the cooling target, switches the cooling line on, and returns.
/// <c>CoolToAsync</c> then reads the sensor temperature in a loop until it is within tolerance of the
/// target or the step's time runs out. <c>WarmAsync</c> switches the cooling line off and waits, up to
/// <see cref="WarmCap"/>, for the controller to report it off.
/// </para>
/// </summary>
public sealed class StellaVitaCameraOps : ICameraOps
{
    /// <summary>
    /// Headroom, on top of the exposure, that one frame may take before the wait times out.
    /// </summary>
    private static readonly TimeSpan CaptureOverhead = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long to wait for the capture-complete watch to be armed before the capture command is sent.
    /// </summary>
    private static readonly TimeSpan ArmTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Unused by CoolToAsync, which takes its tolerance from the caller; a reading passes when it
    /// is within this many degrees Celsius of the target either way.
    /// </summary>
    private const double TemperatureTolerance = 1;

    /// <summary>
    /// How often the cooling loop re-reads the sensor temperature.
    /// </summary>
    private static readonly TimeSpan CoolPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The warm-up loop re-reads the cooler's on/off state at this interval, cut short by
    /// DelayAsync when WarmCap is nearly spent.
    /// </summary>
    private static readonly TimeSpan WarmPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a warm-up may take before execution continues anyway. A warm-up that cannot get the
    /// sensor close to "off" in this time is a device fault, and raising one here would strand every
    /// step queued behind a cooler that is not the sequence's to stop.
    /// </summary>
    private static readonly TimeSpan WarmCap = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Every command and the capture-complete filter carry this role, so operations and events for
    /// any other camera role on the same controller are never touched or matched.
    /// </summary>
    private const int Role = 1;

    private readonly StellaVitaSequencerConnection _rpc;
    private readonly ILogger _log;
    private readonly string _telescope;

    public StellaVitaCameraOps(SequencerRunContext ctx, ILogger log, int? port = null)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _rpc = new StellaVitaSequencerConnection(ctx, log, port);
    }

    /// <inheritdoc />
    public async Task CaptureAndSaveAsync(CaptureSpec spec, CancellationToken ct)
    {
        // A count of zero or less would skip the loop and return as if the step succeeded, after
        // setting exposure and gain for nothing.
        if (spec.Count < 1)
            throw new InvalidOperationException(
                $"A capture step needs at least one frame, but the count was {spec.Count}.");

        // Only a warning: the step still captures, because the capture command has no field to
        // carry the frame type.
        if (!string.Equals(spec.ImageType, "LIGHT", StringComparison.OrdinalIgnoreCase))
            _log.LogWarning("ASRPC [{Telescope}] capture step asked for {Type} frames, but StellaVita's " +
                            "capture command carries no frame type — the controller will file these as " +
                            "whatever its own UI is set to",
                _telescope, spec.ImageType);

        // The exposure the frames are taken at, sent per sequence rather than left to whatever the
        // controller's UI last held.
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdCameraSetExposure,
            CameraSetExposure = new I_CameraSetExposure { Role = Role, Exposure = spec.ExposureSeconds }
        }, $"set the exposure to {spec.ExposureSeconds:0.###} s", ct);

        // The gain is sent only when the step sets one; otherwise the controller keeps what it last held.
        if (spec.Gain is { } gain)
            await _rpc.ExecuteAsync(new RequestCommand
            {
                CommandType = CommandType.CmdCameraSetGain,
                CameraSetGain = new I_CameraSetGain { Role = Role, Gain = gain }
            }, $"set the gain to {gain}", ct);

        // Example: a 300 s exposure with the 5 minute overhead gives 600 s, shown in the timeout
        // message as "10 minutes". The overhead is the same for every frame, whatever the exposure
        // length.
        var frameTimeout = TimeSpan.FromSeconds(spec.ExposureSeconds) + CaptureOverhead;

        for (var frame = 1; frame <= spec.Count; frame++)
        {
            // Checked between frames so a cancel stops before the next capture starts, never
            // between arming and the capture command.
            ct.ThrowIfCancellationRequested();

            // Armed before the command goes out and awaited after: the event can be delivered before
            // the command's own acknowledgment, when there is nothing to read it off yet.
            await using var complete = _rpc.Watch(IsCaptureComplete, ct);
            // Waits until the watch is live; sending the capture before this could let a quick
            // completion event pass unseen and the wait would run to frameTimeout.
            await complete.ArmedAsync(ArmTimeout, ct);

            // force-single asks for one image per capture command.
            await _rpc.ExecuteAsync(new RequestCommand
            {
                CommandType = CommandType.CmdCameraStartCapture,
                CameraStartCapture = new I_CameraStartCapture { Role = Role, IsForceSingle = true }
            }, $"expose frame {frame} of {spec.Count}", ct);

            // The watch filter admits only capture-complete payloads for this role, so reading
            // CameraCaptureComplete off the matched event is always that case.
            var g = (await complete.WaitAsync(
                frameTimeout,
                $"The controller did not finish frame {frame} of {spec.Count} within {frameTimeout.TotalMinutes:F0} " +
                "minutes of starting it.",
                ct)).CameraCaptureComplete;

            // Frames already saved stay saved; the exception stops the step at this frame and
            // OnFrameCompleted is not called for it.
            if (g.ErrorCode != 0)
                throw new InvalidOperationException(
                    $"The controller reported error {g.ErrorCode} finishing frame {frame} of {spec.Count}, so that frame was not saved.");

            _log.LogInformation(
                "ASRPC [{Telescope}] saved sequence frame {Frame}/{Count} ({Exposure}s) to {Path}",
                _telescope, frame, spec.Count, spec.ExposureSeconds, g.Filepath);

            // Called only after a frame completes with error code 0, with the 1-based frame
            // number.
            spec.OnFrameCompleted?.Invoke(frame);
        }
    }

    /// <summary>
    /// Matches the camera role's capture-complete event; used as the filter of an event watch.
    /// </summary>
    private static bool IsCaptureComplete(ResponseEvent evt) =>
        evt.EventPayloadCase == ResponseEvent.EventPayloadOneofCase.CameraCaptureComplete
        && evt.CameraCaptureComplete.Role == Role;

    /// <summary>
    /// Sets the cooling target and switches the cooling line on, without waiting for the sensor to
    /// arrive at it.
    /// </summary>
    public async Task SetTargetTemperatureAsync(double targetC, CancellationToken ct)
    {
        // The target is sent before the cooler is switched on, so cooling starts toward this
        // target and not one left from before.
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdCameraSetCoolingTemperature,
            CameraSetCoolingTemperature = new I_CameraSetCoolingTemperature
            {
                Role = Role, Temperature = targetC
            }
        }, $"set the cooling target to {targetC:F1} °C", ct);
        await SetCoolerAsync(true, $"cool the sensor to {targetC:F1} °C", ct);
    }

    /// <inheritdoc />
    public async Task<double> ReadTemperatureAsync(CancellationToken ct)
        => (await TemperatureAsync(ct)).Temperature;

    /// <inheritdoc />
    public async Task CoolToAsync(double targetC, double toleranceC, TimeSpan timeout, CancellationToken ct)
    {
        await SetTargetTemperatureAsync(targetC, ct);

        // The deadline starts after the set commands return, so their round trips do not use up
        // the step's timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var reading = await TemperatureAsync(ct);
            // Example: target -10 with tolerance 1 accepts any reading from -11 to -9 inclusive.
            if (Math.Abs(reading.Temperature - targetC) <= toleranceC)
            {
                _log.LogInformation("ASRPC [{Telescope}] sensor at {Temperature:F1} °C (target {Target:F1} °C)",
                    _telescope, reading.Temperature, targetC);
                return;
            }
            // Tested after the tolerance check so a reading that arrives in range at the deadline
            // still succeeds; with a zero timeout exactly one reading is taken.
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException(
                    $"The sensor was still at {reading.Temperature:F1} °C when the step's cooling time " +
                    $"ran out, short of the {targetC:F1} °C it asked for. Give the step longer, or a " +
                    "target the cooler can actually reach.");
            await DelayAsync(CoolPollInterval, deadline, ct);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Switches the cooling line off and waits, up to <see cref="WarmCap"/>, for the controller to
    /// report it off.
    /// </remarks>
    public async Task WarmAsync(CancellationToken ct)
    {
        // Switching off is the whole warm-up; the loop only confirms the controller has taken the
        // command.
        await SetCoolerAsync(false, "warm the sensor", ct);

        var deadline = DateTime.UtcNow + WarmCap;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var state = await CoolerOnAsync(ct);
            if (!state.IsOn)
            {
                _log.LogInformation("ASRPC [{Telescope}] sensor cooler off", _telescope);
                return;
            }
            // Logs and returns rather than throwing, so the steps after a warm-up still run.
            if (DateTime.UtcNow >= deadline)
            {
                _log.LogWarning(
                    "ASRPC [{Telescope}] cooler still on {Minutes:F0} minutes after the warm-up started; continuing anyway",
                    _telescope, WarmCap.TotalMinutes);
                return;
            }
            await DelayAsync(WarmPollInterval, deadline, ct);
        }
    }

    /// <inheritdoc />
    public async Task AbortExposureAsync(CancellationToken ct)
    {
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdCameraStopCapture,
            CameraStopCapture = new I_CameraStopCapture { Role = Role }
        }, "abort the exposure", ct);
    }

    private Task SetCoolerAsync(bool on, string what, CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdCameraSetCoolingOnoff,
            CameraSetCoolingOnoff = new I_CameraSetCoolingOnOff { Role = Role, IsOn = on }
        }, what, ct);

    private Task<O_CameraGetTemperature> TemperatureAsync(CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdCameraGetTemperature,
            CameraGetTemperature = new I_CameraGetTemperature { Role = Role }
        }, "read the sensor temperature", r => r.CameraGetTemperature, ct);

    private Task<O_CameraGetCoolingOnOff> CoolerOnAsync(CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdCameraGetCoolingOnoff,
            CameraGetCoolingOnoff = new I_CameraGetCoolingOnOff { Role = Role }
        }, "read whether the cooler is running", r => r.CameraGetCoolingOnoff, ct);

    /// <summary>
    /// Waits out one poll interval, cut short at <paramref name="deadline"/> so a wait that is nearly
    /// out of time is not rounded up past it.
    /// </summary>
    private static Task DelayAsync(TimeSpan interval, DateTime deadline, CancellationToken ct)
    {
        // A deadline already passed gives a zero delay, since Task.Delay rejects negative spans
        // other than infinite.
        var remaining = deadline - DateTime.UtcNow;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        return Task.Delay(remaining < interval ? remaining : interval, ct);
    }

    /// <summary>Disposes the controller connection.</summary>
    public ValueTask DisposeAsync() => _rpc.DisposeAsync();
}
