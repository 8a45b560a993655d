using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// <see cref="ICameraOps"/> for a rig reached through an INDIGO server.
///
/// There are two capture paths, chosen by what the server runs:
///
/// <list type="bullet">
///   <item><description><b>An imager agent is present</b>: IxvoRia lets the agent drive
///   the camera through <c>AGENT_IMAGER_BATCH</c> and <c>AGENT_START_PROCESS</c>. The
///   agent's own dithering is switched off first, because IxvoRia dithers between
///   frames and the two must not fight over the same axes.</description></item>
///   <item><description><b>Only a bare camera is present</b>: frame-at-a-time, with
///   IxvoRia's own dithering carrying the load.</description></item>
/// </list>
/// </summary>
public sealed class IndigoCameraOps : ICameraOps
{
    private readonly IndigoRigSession _session;
    private readonly ILogger _log;
    private bool _fallbackLogged;

    /// <summary>
    /// The smallest deviation from the target temperature, in °C, that is accepted
    /// without waiting for a further reading.
    /// </summary>
    private const double ArrivalTolerance = 0.5;

    public IndigoCameraOps(IndigoRigSession session, ILogger log)
    {
        // The session is owned here and disposed with this instance.
        _session = session;
        _log = log;
    }

    /// <inheritdoc />
    public async Task CaptureAndSaveAsync(CaptureSpec spec, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var client = await _session.ClientAsync(ct);
        var camera = await _session.RequireAsync(IndigoRole.Camera, ct);
        var agent = await _session.FindAsync(IndigoRole.ImagerAgent, ct);
        // When an imager agent is present it is the target for frame type and gain as well as the
        // batch, so the settings land on the device that runs the exposures.
        var device = agent ?? camera;

        // Set what is set *before* the agent's batch, not inside it.
        await EnsureFrameTypeAsync(client, device, spec.ImageType, ct);

        // A null gain leaves the camera's current gain untouched.
        if (spec.Gain is int gain) await SetGainAsync(client, device, gain, ct);

        if (agent is not null)
            await CaptureViaAgentAsync(client, agent, spec, ct);
        else
            await CaptureRawAsync(client, camera, spec, ct);
    }

    /// <summary>
    /// Label the frames the way they are about to be used.
    /// <para>
    /// Checked against the frame-type switches the device actually carries rather than
    /// assumed, so a mismatch is an error before any exposure is made instead of guessed.
    /// </para>
    /// </summary>
    private static async Task EnsureFrameTypeAsync(
        IndigoClient client, string device, string imageType, CancellationToken ct)
    {
        var wanted = FrameTypeItem(imageType);

        var frameType = client.Get(device, "CCD_FRAME_TYPE")
            ?? throw new CapabilityUnavailableException(
                $"'{device}' does not publish CCD_FRAME_TYPE, so IxvoRia cannot tell it these are " +
                $"{imageType} frames. They would be filed as whatever the camera was last set to. " +
                $"Set the frame type in your INDIGO client and run the capture from there, or use a " +
                $"camera driver that exposes it.");

        if (frameType[wanted] is null)
            throw new CapabilityUnavailableException(
                $"'{device}' has no '{wanted}' frame type. IxvoRia will not expose frames it cannot " +
                $"label correctly.");

        await client.SetAsync(device, "CCD_FRAME_TYPE",
            new Dictionary<string, object?>(StringComparer.Ordinal) { [wanted] = true },
            timeout: TimeSpan.FromSeconds(20), ct: ct);

        // Confirm rather than trust the request: a device can accept the property change
        // and still not adopt the value.
        var after = client.Get(device, "CCD_FRAME_TYPE");
        if (after?[wanted]?.AsSwitch() != true)
            throw new CapabilityUnavailableException(
                $"'{device}' did not accept the {imageType} frame type. Capturing now would file " +
                $"every frame under the wrong kind.");
    }

    // DARK and BIAS stay distinct rather than both collapsing onto DARK; anything
    // unrecognised is taken as a light frame.
    private static string FrameTypeItem(string? imageType) => imageType?.ToUpperInvariant() switch
    {
        "DARK" => "DARK",
        "FLAT" => "FLAT",
        "BIAS" => "BIAS",
        _ => "LIGHT",
    };

    /// <summary>
    /// Write the gain that was resolved for this capture, so the gain the FITS header ends
    /// up carrying is the one the exposure math and the metadata panel already settled on
    /// rather than whatever the camera happened to hold.
    /// </summary>
    private static async Task SetGainAsync(IndigoClient client, string device, int gain, CancellationToken ct)
    {
        // A camera without a gain property is left at its own gain rather than failing the
        // capture.
        if (client.Get(device, "CCD_GAIN") is null) return;

        await client.SetAsync(device, "CCD_GAIN",
            new Dictionary<string, object?>(StringComparer.Ordinal) { ["GAIN"] = (double)gain },
            timeout: TimeSpan.FromSeconds(20), ct: ct);
    }

    private async Task CaptureViaAgentAsync(
        IndigoClient client, string agent, CaptureSpec spec, CancellationToken ct)
    {
        // Agent dithering off first, then arm the batch.
        //
        // The start is the one call here that carries a batch-length deadline rather
        // than the server default, since its reply only arrives once the batch is done.
        //
        // On cancellation the capture is stopped rather than left running. The abort is
        // given CancellationToken.None: a stop requested by ct would cancel its own reply.
        await IndigoGuidingOps.DisableAgentDitheringAsync(_session, client, _log, ct);

        await client.SetAsync(agent, "AGENT_IMAGER_BATCH",
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["COUNT"] = (double)spec.Count,
                ["EXPOSURE"] = spec.ExposureSeconds,
                ["DELAY"] = 0.0
            },
            timeout: TimeSpan.FromSeconds(20), ct: ct);

        // Kept outside the handler so the top-up after the batch can see how far the stats got.
        var reported = 0;   // touched only from the client's single read pump

        void OnProperty(IndigoPropertyVector v)
        {
            // The agent counts up as frames finish. Report each one once, and never more
            // than was asked for.
            if (v.Name != "AGENT_IMAGER_STATS") return;
            if (!string.Equals(v.Device, agent, StringComparison.Ordinal)) return;

            // A missing FRAME item reads as zero, which reports nothing.
            var frame = (int)(v["FRAME"]?.AsNumber() ?? 0);
            // Catches up every frame the count has passed, so a jump from 1 to 4 reports 2, 3 and
            // 4 in order; a later lower or repeated count reports nothing.
            while (reported < frame && reported < spec.Count)
                spec.OnFrameCompleted?.Invoke(++reported);
        }

        client.PropertyChanged += OnProperty;
        try
        {
            // The reply only arrives after the whole batch, so the deadline covers all exposures
            // plus five minutes; 10 frames of 120 s give 25 minutes.
            var batchLength = TimeSpan.FromSeconds(spec.ExposureSeconds * spec.Count) + TimeSpan.FromMinutes(5);
            await client.SetAsync(agent, "AGENT_START_PROCESS",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["EXPOSURE"] = true },
                timeout: batchLength, ct: ct);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation triggers the abort; a timeout or server error leaves the batch as
            // it is and propagates.
            await AbortExposureAsync(CancellationToken.None);
            throw;
        }
        finally
        {
            // Detached on every path so a later capture does not report frames into this spec's
            // callback.
            client.PropertyChanged -= OnProperty;
        }

        // Top up in case the last AGENT_IMAGER_STATS was missed.
        while (reported < spec.Count)
            spec.OnFrameCompleted?.Invoke(++reported);
    }

    private async Task CaptureRawAsync(
        IndigoClient client, string camera, CaptureSpec spec, CancellationToken ct)
    {
        // Logged once per instance, not once per capture, to keep repeated batches from flooding
        // the log.
        if (!_fallbackLogged)
        {
            _fallbackLogged = true;
            _log.LogInformation(
                "INDIGO: no imager agent on this server, so '{Camera}' is driven one exposure at a time. " +
                "Autofocus interleaving and agent-side dithering are unavailable; IxvoRia's own " +
                "dithering still runs.", camera);
        }

        // One exposure at a time. The sequencer, not the camera, owns the loop here, and
        // it checks cancellation between frames.
        for (var frame = 1; frame <= spec.Count; frame++)
        {
            // Checked before each frame, so a cancellation between exposures starts no new one and
            // needs no abort.
            ct.ThrowIfCancellationRequested();

            // A stop during an exposure must not leave the camera running: the next
            // scope operation would otherwise land on a still-exposing device.
            try
            {
                await client.SetAsync(camera, "CCD_EXPOSURE",
                    new Dictionary<string, object?>(StringComparer.Ordinal) { ["EXPOSURE"] = spec.ExposureSeconds },
                    timeout: TimeSpan.FromSeconds(spec.ExposureSeconds) + TimeSpan.FromMinutes(5),
                    ct: ct);
            }
            catch (OperationCanceledException)
            {
                await AbortExposureAsync(CancellationToken.None);
                throw;
            }

            // Reported only after the exposure request completes, so frame numbers run 1 to Count
            // with no gaps.
            spec.OnFrameCompleted?.Invoke(frame);
        }
    }

    /// <inheritdoc />
    public async Task SetTargetTemperatureAsync(double targetC, CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        var camera = await _session.RequireAsync(IndigoRole.Camera, ct);

        // Cooler goes on before the target is sent; a target on a switched-off cooler would not be
        // acted on.
        await SwitchCoolerAsync(client, camera, on: true, ct);
        // Sent without waiting for the temperature to settle; CoolToAsync is the variant that
        // waits.
        await client.SendChangeAsync(camera, "CCD_TEMPERATURE",
            new Dictionary<string, object?>(StringComparer.Ordinal) { ["TEMPERATURE"] = targetC }, ct);
    }

    /// <inheritdoc />
    public async Task<double> ReadTemperatureAsync(CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        var camera = await _session.RequireAsync(IndigoRole.Camera, ct);

        // The live reading, not the target.
        var live = client.Get(camera, "CCD_TEMPERATURE")?["TEMPERATURE"]?.AsNumber();
        // NaN is treated the same as an absent reading.
        if (live is null || double.IsNaN(live.Value))
            throw new CapabilityUnavailableException(
                $"'{camera}' is not reporting a sensor temperature.");

        return live.Value;
    }

    /// <inheritdoc />
    public async Task CoolToAsync(double targetC, double toleranceC, TimeSpan timeout, CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        var camera = await _session.RequireAsync(IndigoRole.Camera, ct);

        await SwitchCoolerAsync(client, camera, on: true, ct);

        // The wait is handed to the server, which completes the request once the
        // temperature property settles or the timeout runs out.
        try
        {
            await client.SetAsync(camera, "CCD_TEMPERATURE",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["TEMPERATURE"] = targetC },
                timeout: timeout, ct: ct);
        }
        catch (TimeoutException)
        {
            // A server-side timeout becomes the same error as a missed target, carrying the last
            // reading.
            throw MissedCoolDown(camera, client, targetC, timeout);
        }

        // Confirm the result rather than trust the property's state alone.
        var reported = client.Get(camera, "CCD_TEMPERATURE")?["TEMPERATURE"]?.AsNumber() ?? double.NaN;
        // The first check allows at least ArrivalTolerance, so a 0.1 °C tolerance still accepts
        // 0.4 °C off here; the polling below uses toleranceC alone.
        if (double.IsNaN(reported) || Math.Abs(reported - targetC) > Math.Max(toleranceC, ArrivalTolerance))
        {
            // Give the property stream a little while to deliver a settled value before
            // treating it as a failure.
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                // A cancellation during the delay propagates as OperationCanceledException without
                // warming the camera.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                reported = client.Get(camera, "CCD_TEMPERATURE")?["TEMPERATURE"]?.AsNumber() ?? double.NaN;
                if (!double.IsNaN(reported) && Math.Abs(reported - targetC) <= toleranceC) return;
            }

            throw MissedCoolDown(camera, client, targetC, timeout);
        }
    }

    private static TimeoutException MissedCoolDown(string camera, IndigoClient client, double targetC, TimeSpan timeout)
    {
        var reported = client.Get(camera, "CCD_TEMPERATURE")?["TEMPERATURE"]?.AsNumber();
        // NaN is reported as unknown rather than printed.
        var reading = reported is { } v && !double.IsNaN(v)
            ? v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " °C"
            : "an unknown temperature";

        return new TimeoutException(
            $"'{camera}' did not reach {targetC.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} °C " +
            $"within {timeout.TotalMinutes:0} minutes — it got to {reading}. Check the cooler is " +
            $"running and that the target is reachable for tonight's ambient.");
    }

    /// <inheritdoc />
    public async Task WarmAsync(CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        var camera = await _session.RequireAsync(IndigoRole.Camera, ct);

        await SwitchCoolerAsync(client, camera, on: false, ct);
    }

    /// <summary>
    /// Turn the cooler on or off.
    /// <para>
    /// Only where the device has a <c>CCD_COOLER</c> switch; cameras without one are left
    /// to their temperature control alone.
    /// </para>
    /// </summary>
    private static Task SwitchCoolerAsync(IndigoClient client, string camera, bool on, CancellationToken ct)
    {
        // A camera without the switch gets a completed task, so warming it is a no-op.
        if (client.Get(camera, "CCD_COOLER") is null) return Task.CompletedTask;

        return client.SetAsync(camera, "CCD_COOLER",
            new Dictionary<string, object?>(StringComparer.Ordinal) { [on ? "ON" : "OFF"] = true },
            timeout: TimeSpan.FromSeconds(20), ct: ct);
    }

    /// <summary>
    /// How long to wait for an aborted agent batch or camera exposure to leave the busy state.
    /// </summary>
    private static readonly TimeSpan AbortSettleTimeout = TimeSpan.FromSeconds(20);

    /// <inheritdoc />
    public async Task AbortExposureAsync(CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        var agent = await _session.FindAsync(IndigoRole.ImagerAgent, ct);
        // FindAsync rather than RequireAsync, so an abort still runs when either device is absent.
        var camera = await _session.FindAsync(IndigoRole.Camera, ct);

        // Stop whatever is running, then wait for it to be *gone* — the agent and the
        // camera are aborted separately and do not settle together.
        if (agent is not null)
        {
            await client.SendChangeAsync(agent, "AGENT_ABORT_PROCESS",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["ABORT"] = true }, ct);
        }

        if (camera is not null)
        {
            // Aborted unconditionally, not only once the agent shows busy, so a hung
            // exposure is reachable however the agent looks.
            await client.SendChangeAsync(camera, "CCD_ABORT_EXPOSURE",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["ABORT_EXPOSURE"] = true }, ct);
        }

        // Wait on both rather than either.
        if (agent is not null && client.Get(agent, "AGENT_START_PROCESS") is not null)
            await client.WaitForAsync(agent, "AGENT_START_PROCESS",
                v => v.State != IndigoState.Busy, AbortSettleTimeout, ct);

        if (camera is not null && client.Get(camera, "CCD_EXPOSURE") is not null)
            await client.WaitForAsync(camera, "CCD_EXPOSURE",
                v => v.State != IndigoState.Busy, AbortSettleTimeout, ct);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _session.DisposeAsync();
}
