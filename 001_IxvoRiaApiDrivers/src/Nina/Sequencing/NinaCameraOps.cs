using System.Net.Http;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Drives NINA's own camera, the one a plan captures with — cooling, and the frames the
/// measured reports read back. Built per run.
/// </summary>
/// <remarks>
/// <para>
/// NINA's connected camera is the rig's single instance, so cooling set here is exactly
/// the sensor a following step's light frames are taken from.
/// </para>
/// <para>
/// CoolerOn is read separately from the set point: cancelling cooling zeroes the power but
/// leaves the last set point in place, so a gate that trusted the set point alone would
/// accept a camera that has stopped cooling.
/// </para>
/// </remarks>
public sealed class NinaCameraOps : ICameraOps, IAsyncDisposable
{
    /// <summary>
    /// Passed as the ramp duration to both the cool and warm calls.
    /// </summary>
    private const double ProfileRampMinutes = -1.0;

    private readonly NinaApiClient _api;
    private readonly HttpClient _http = new()
    {
        // The worst case is a long exposure's capture call, which blocks until NINA has
        // the file on disk; each capture is bounded by its own deadline instead.
        Timeout = Timeout.InfiniteTimeSpan,
    };
    private readonly ILogger _log;
    private readonly string _telescope;

    public NinaCameraOps(SequencerRunContext ctx, ILogger log)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _api = new NinaApiClient(_http, ctx.Host, ctx.ApiPort, log, "v2");
    }

    // --- capture ------------------------------------------------------------

    private const double TemperatureTolerance = 1.0;
    /// <summary>
    /// Compared with the set point, not the sensor reading: a ramp already aimed within this margin
    /// is left to run.
    /// </summary>
    private const double SetPointTolerance = 1.0;

    // Allowed on top of the exposure itself before a frame counts as overdue.
    private static readonly TimeSpan CaptureOverhead = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A pause between cancelling the cooler and sending the new target.
    /// </summary>
    private static readonly TimeSpan CancelSettleDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CoolPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WarmPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WarmCap = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan AbortPollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan AbortTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Takes the plan's frames through the NINA plugin's own capture endpoint, which
    /// captures AND saves, and reports each saved through
    /// <see cref="CaptureSpec.OnFrameCompleted"/>. Awaiting this task is therefore the
    /// "NINA has the file" signal the rest of the chain needs.
    /// </summary>
    /// <remarks>
    /// Each frame is requested with <c>Save</c>, <c>OnlyAwaitCaptureCompletion</c>,
    /// <c>OnlySaveRaw</c>, <c>SkipAutoStretch</c> and <c>OmitImage</c> set, and must finish
    /// within its exposure time plus a fixed overhead. The plugin version is checked before
    /// the first frame, and the camera must be connected and idle.
    /// </remarks>
    public async Task CaptureAndSaveAsync(CaptureSpec spec, CancellationToken ct)
    {
        // Zero or negative counts are refused before the rig is touched, so an empty step never
        // passes as a successful capture.
        if (spec.Count < 1)
            throw new InvalidOperationException(
                $"A capture step needs at least one frame, but the count was {spec.Count}.");

        // The version gate runs before the camera state is read; a plugin that is too old throws
        // here, before any exposure starts.
        await EnsureImageTypeIsHonouredAsync(ct);

        var camera = await ReadAsync(ct);
        if (!camera.Connected)
            throw new InvalidOperationException("NINA has no camera connected, so the sequence cannot " +
                                                "expose. Connect the camera in NINA's equipment tab and run " +
                                                "the sequence again.");
        // An exposure already in progress is refused here, never aborted.
        if (camera.IsExposing)
            throw new InvalidOperationException("NINA is already exposing. IxvoRia will not interrupt " +
                                                "a running exposure to take a sequence frame — stop the " +
                                                "sequence running inside NINA first.");

        for (var frame = 1; frame <= spec.Count; frame++)
        {
            ct.ThrowIfCancellationRequested();
            // The timeout is linked to the caller's token, so the catch below can tell a frame
            // timeout from a real cancellation.
            using var capturing = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each frame gets its own deadline of exposure plus overhead: a 300 s frame has 10
            // minutes before it counts as overdue.
            capturing.CancelAfter(TimeSpan.FromSeconds(spec.ExposureSeconds) + CaptureOverhead);
            try
            {
                await _api.CaptureAsync(new NinaCaptureRequest
                {
                    Duration = spec.ExposureSeconds,
                    Gain = spec.Gain,
                    ImageType = spec.ImageType,
                    TargetName = spec.TargetName,
                    Save = true,
                    OnlyAwaitCaptureCompletion = true,
                    OnlySaveRaw = true,
                    SkipAutoStretch = true,
                    OmitImage = true,
                }, capturing.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only our own deadline reaches this catch; a cancellation from the caller passes
                // through unchanged.
                throw new TimeoutException($"NINA did not finish frame {frame} of {spec.Count} within " +
                    $"{(TimeSpan.FromSeconds(spec.ExposureSeconds) + CaptureOverhead).TotalMinutes:F0} " +
                    "minutes of starting it.");
            }
            catch (NinaApiException ex)
            {
                throw new InvalidOperationException(
                    $"NINA refused to expose frame {frame} of {spec.Count}: {ex.Message}", ex);
            }

            _log.LogInformation(
                "NINA [{Telescope}] saved sequence frame {Frame}/{Count} ({Exposure}s {Type})",
                _telescope, frame, spec.Count, spec.ExposureSeconds, spec.ImageType);
            // Invoked only after the capture call returns, which means the frame has been saved.
            spec.OnFrameCompleted?.Invoke(frame);
        }
    }

    /// <summary>
    /// Set after the first successful or fail-open check, so later capture steps on this instance
    /// skip the version request.
    /// </summary>
    private bool _imageTypeVerified;

    /// <summary>
    /// Checks the Advanced API version on the rig in front of us before the first frame is
    /// taken, once per instance.
    /// </summary>
    /// <remarks>
    /// A plugin that is too old refuses the capture; an unreadable version, or a rig that
    /// will not report one, is logged and let through.
    /// </remarks>
    private async Task EnsureImageTypeIsHonouredAsync(CancellationToken ct)
    {
        if (_imageTypeVerified) return;
        string version;
        try
        {
            version = await _api.GetVersionAsync(ct);
        }
        catch (Exception ex) when (ex is NinaApiException or HttpRequestException)
        {
            // Fail open: a rig that cannot report its version is not barred from saving frames.
            _log.LogWarning(ex, "NINA [{Telescope}] would not report its Advanced API version, " +
                                "so IxvoRia could not confirm the plugin honours the frame type " +
                                "this capture asks for", _telescope);
            // Marked verified even on failure, so a rig that cannot report its version is asked
            // only once per instance.
            _imageTypeVerified = true;
            return;
        }

        var gate = NinaCaptureVersionGate.Inspect(version);
        if (gate.Verdict == NinaCaptureVerdict.TooOld)
            throw new InvalidOperationException(gate.Message);
        if (gate.Verdict == NinaCaptureVerdict.Unreadable)
            _log.LogWarning("NINA [{Telescope}] {Detail} Continuing anyway.", _telescope, gate.Message);
        _imageTypeVerified = true;
    }

    // --- temperature --------------------------------------------------------

    /// <summary>
    /// Asks the rig what the sensor is at. No tolerance, no polling: this is the number a
    /// measured report prints, not a condition to hold.
    /// </summary>
    public async Task<double> ReadTemperatureAsync(CancellationToken ct)
        => (await ReadAsync(ct)).Temperature;

    /// <summary>
    /// Applies the set point without waiting for the sensor to reach it — and leaves the
    /// ramp alone when the cooler is already on and set within 1 °C of the target.
    /// </summary>
    /// <remarks>
    /// Otherwise any cooling already running is cancelled first, then the new target is
    /// sent. The check looks at CoolerOn as well as the set point: cancelling cooling zeroes
    /// the power but leaves the last set point down, so a gate that trusted the set point
    /// alone would call a camera that has stopped cooling already bound.
    /// </remarks>
    public async Task SetTargetTemperatureAsync(double targetC, CancellationToken ct)
    {
        var camera = await ReadAsync(ct);
        // The cooler must be on as well: a cancelled cooler still reports its old set point.
        if (camera.CoolerOn && Math.Abs(camera.TemperatureSetPoint - targetC) <= TemperatureTolerance)
        {
            _log.LogInformation("NINA [{Telescope}] already cooling to {SetPoint:F1} °C; leaving the " +
                                "ramp alone", _telescope, camera.TemperatureSetPoint);
            return;
        }
        await CallAsync(() => _api.CancelCoolAsync(ct), "cancel any cooling already running", ct);
        // The call order is cancel, wait, then cool; the new target is sent only after the delay.
        await Task.Delay(CancelSettleDelay, ct);
        await CallAsync(() => _api.CoolAsync(targetC, ProfileRampMinutes, ct),
            $"set the cooling target to {targetC:F1} °C", ct);
    }

    // --- temperature --------------------------------------------------------

    /// <summary>
    /// Applies the set point and waits until NINA's own
    /// <see cref="NinaCameraInfo.Temperature"/> is within tolerance, polling the camera
    /// until the timeout runs out.
    /// </summary>
    public async Task CoolToAsync(double targetC, double toleranceC, TimeSpan timeout, CancellationToken ct)
    {
        var initial = await ReadAsync(ct);
        // Already within tolerance with the cooler on: returns without sending any commands.
        if (initial.CoolerOn && Math.Abs(initial.Temperature - targetC) <= toleranceC)
        {
            _log.LogInformation("NINA [{Telescope}] sensor already at {Temperature:F1} °C (target " +
                                "{Target:F1} °C); nothing to do", _telescope, initial.Temperature, targetC);
            return;
        }
        // Cooling already running toward this target needs no restart: re-issuing the
        // request would throw the ramp's progress away.
        if (!initial.CoolerOn || Math.Abs(initial.TemperatureSetPoint - targetC) > SetPointTolerance)
        {
            // Replacing one cool request with another: cancel first.
            await CallAsync(() => _api.CancelCoolAsync(ct), "cancel any cooling already running", ct);
            await Task.Delay(CancelSettleDelay, ct);
            await CallAsync(() => _api.CoolAsync(targetC, ProfileRampMinutes, ct),
                $"cool the sensor to {targetC:F1} °C", ct);
        }
        else
        {
            _log.LogInformation("NINA [{Telescope}] already cooling to {SetPoint:F1} °C " +
                                "({Temperature:F1} °C, cooler {Power:F0}%); waiting rather than " +
                                "restarting the run", _telescope, initial.TemperatureSetPoint,
                initial.Temperature, initial.CoolerPower);
        }

        // The deadline is measured from after the commands are sent, so the cancel delay does not
        // count against the timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var camera = await ReadAsync(ct);
            // The sensor temperature is checked before the deadline, so a reading that arrives at
            // the deadline still succeeds.
            if (Math.Abs(camera.Temperature - targetC) <= toleranceC)
            {
                _log.LogInformation("NINA [{Telescope}] sensor at {Temperature:F1} °C (target {Target:F1} °C)",
                    _telescope, camera.Temperature, targetC);
                return;
            }
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException(
                    $"The sensor was still at {camera.Temperature:F1} °C when the step's cooling time " +
                    $"ran out, short of the {targetC:F1} °C it asked for. Give the step longer, or a " +
                    "target the cooler can actually reach.");
            await DelayAsync(CoolPollInterval, deadline, ct);
        }
    }

    /// <summary>
    /// Warms the sensor and waits for the cooler to switch off — the wait is on
    /// <see cref="NinaCameraInfo.CoolerOn"/> rather than on the response. Gives up with a
    /// warning after the warm-up cap.
    /// </summary>
    public async Task WarmAsync(CancellationToken ct)
    {
        const double ambientRampMinutes = -1;
        // The warm call is sent once; after that, only the cooler state is polled.
        await CallAsync(() => _api.WarmAsync(ambientRampMinutes, ct), "warm the sensor", ct);

        var deadline = DateTime.UtcNow + WarmCap;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var camera = await ReadAsync(ct);
            if (!camera.CoolerOn)
            {
                _log.LogInformation("NINA [{Telescope}] sensor warmed to {Temperature:F1} °C",
                    _telescope, camera.Temperature);
                return;
            }
            // Unlike cooling, running out of time here only logs a warning, so a slow warm-up
            // never fails the run.
            if (DateTime.UtcNow >= deadline)
            {
                _log.LogWarning(
                    "NINA [{Telescope}] cooler still on {Minutes:F0} minutes after the warm-up " +
                    "started (sensor {Temperature:F1} °C); continuing anyway",
                    _telescope, WarmCap.TotalMinutes, camera.Temperature);
                return;
            }
            await DelayAsync(WarmPollInterval, deadline, ct);
        }
    }

    // --- shared -------------------------------------------------------------

    /// <summary>
    /// Cancels the exposure and waits until <see cref="NinaCameraInfo.IsExposing"/> reads
    /// back false, so anything the caller wrote afterwards is not contradicted by an
    /// in-flight exposure finishing a second later.
    /// </summary>
    public async Task AbortExposureAsync(CancellationToken ct)
    {
        await CallAsync(() => _api.AbortExposureAsync(ct), "abort the exposure", ct);

        var deadline = DateTime.UtcNow + AbortTimeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The camera state is read back rather than trusting the abort response, as the
            // summary above explains.
            if (!(await ReadAsync(ct)).IsExposing) return;
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException(
                    $"NINA still reports the camera exposing {AbortTimeout.TotalSeconds:F0} seconds " +
                    "after the abort was accepted.");
            await DelayAsync(AbortPollInterval, deadline, ct);
        }
    }

    // Sleeps for interval but no longer than the caller's deadline, so the deadline check
    // above is never more than one poll past it.
    private static Task DelayAsync(TimeSpan interval, DateTime deadline, CancellationToken ct)
    {
        // Once the deadline has passed the delay is zero, so the loop goes straight to its final
        // check.
        var remaining = deadline - DateTime.UtcNow;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        return Task.Delay(remaining < interval ? remaining : interval, ct);
    }

    private async Task<NinaCameraInfo> ReadAsync(CancellationToken ct)
    {
        try
        {
            return await _api.GetCameraInfoAsync(ct);
        }
        catch (NinaApiException ex)
        {
            // A plugin error becomes a message that names the camera read; other exceptions pass
            // through unchanged.
            throw new InvalidOperationException(
                $"NINA could not report the camera's state: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sends a camera command, naming the refusal in the run's failure line — a relayed
    /// <see cref="NinaApiException"/> says which error came back from the plugin, this
    /// says what the sequence was trying to do.
    /// </summary>
    private async Task CallAsync(Func<Task> command, string what, CancellationToken ct)
    {
        // A command is never sent once the token is already cancelled.
        ct.ThrowIfCancellationRequested();
        try
        {
            await command();
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException($"NINA refused to {what}: {ex.Message}", ex);
        }
    }

    public ValueTask DisposeAsync()
    {
        // This instance owns its HttpClient, created in the field initialiser, so disposing the
        // ops closes it.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
