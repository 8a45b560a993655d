using System.Text.Json;
using IxvoRia.Analysis.Collimation;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>
/// Collimation session for an AsiAir. The mount is driven over port 4400
/// (<c>scope_set_track_state</c>, <c>scope_move</c> / <c>scope_abort_slew</c>),
/// the imager over port 4700 (<c>start_auto_focuse</c> + <c>get_focuser_position</c>,
/// <c>set_camera_exp_and_bin</c> + <c>start_exposure</c>). The frame comes back as a
/// JPEG preview (<see cref="AsiAirPreviewClient"/>); a mock run reads a FITS file instead.
///
/// Both connections are leased lazily from the shared
/// <see cref="IAsiAirConnectionRegistry"/> and released when this session is disposed.
/// <see cref="EnsureTrackingAsync"/> only turns tracking <i>on</i>, never off.
/// </summary>
public sealed class AsiAirCollimationSession : ICollimationSession, IAsyncDisposable
{
    /// <summary>Slew rate index passed to <c>scope_move</c> for a nudge.</summary>
    private const int MoveSpeedIndex = 1;

    private readonly CollimationRunContext _ctx;
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly AsiAirPreviewClient _preview;

    // Leased on first use from the shared IAsiAirConnectionRegistry, keyed
    // (controller id, port). A mock run (MockFramePath set) never touches either.
    private AsiAirConnectionLease? _imagerLease;
    private AsiAirConnectionLease? _mountLease;

    // Measure method, locked in by the first successful analysis and kept across rounds.
    private string? _method;

    // Cross-round donut anchor: previous round's crop center. Null on a fresh session.
    private (double X, double Y)? _anchor;

    /// <summary>
    /// Mock frame cache: filled on the first capture of a mock run, then served unchanged for every
    /// later capture; width and height stay zero until then.
    /// </summary>
    private ushort[]? _mockFrame;
    private int _mockW;
    private int _mockH;

    public AsiAirCollimationSession(CollimationRunContext ctx, IAsiAirConnectionRegistry connections)
    {
        _ctx = ctx;
        _connections = connections;
        _preview = new AsiAirPreviewClient(ctx.Host ?? "asiair.local", ctx.Log);
        // Only "fieldlines" is pinned up front; any other requested method leaves it null so the
        // analyzer picks one and MeasureAsync then keeps that choice.
        _method = ctx.MeasureMethod == "fieldlines" ? "fieldlines" : null;
    }

    private AsiAirJsonRpcConnection Imager => AcquireShared(ref _imagerLease, AsiAirPorts.Imager);
    private AsiAirJsonRpcConnection Mount => AcquireShared(ref _mountLease, AsiAirPorts.Guider);

    /// <summary>
    /// Leases once per port and reuses it; the ref parameter writes the lease back into the field,
    /// which is how DisposeAsync knows what to release.
    /// </summary>
    private AsiAirJsonRpcConnection AcquireShared(ref AsiAirConnectionLease? lease, int port)
    {
        // A missing controller id falls back to Guid.Empty as the registry key, so such sessions
        // share one key per port.
        lease ??= _connections.Acquire(_ctx.ControllerId ?? Guid.Empty, port, _ctx.TelescopeId,
            _ctx.TelescopeName, _ctx.Host ?? "asiair.local");
        return lease.Connection;
    }

    // ---- mount ------------------------------------------------------------

    public async Task EnsureTrackingAsync(CancellationToken ct)
    {
        // Mock runs have no mount, so tracking is skipped entirely.
        if (_ctx.MockFramePath is not null) return;
        try
        {
            await Mount.CallVoidAsync("scope_set_track_state", new[] { true }, ct);
            _ctx.Log.LogInformation("Collimation: mount tracking engaged");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A tracking failure is deliberately not fatal; only cancellation propagates out of
            // this method.
            _ctx.Log.LogWarning("Collimation: could not engage tracking ({Reason}) — continuing untracked", ex.Message);
        }
    }

    public async Task<bool> NudgeMountAsync(MoveDirection direction, int durationMs, CancellationToken ct)
    {
        // A mock run never moves a mount: return false ("not started").
        if (_ctx.MockFramePath is not null) return false;

        // Any direction value not listed, including ones added later, maps to "west".
        var dir = direction switch
        {
            MoveDirection.North => "north",
            MoveDirection.South => "south",
            MoveDirection.East => "east",
            _ => "west",
        };

        var started = false;
        try
        {
            try
            {
                // Positional args: scope_move(direction, speed).
                await Mount.CallAsync("scope_move", new object[] { dir, MoveSpeedIndex }, ct, 6000, 1);
                // Set only after the controller acknowledged scope_move, so the hold delay and the
                // true return both depend on an actual start.
                started = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Fall through: StopMountAsync still runs, and the caller treats a
                // false return as "this nudge failed".
                _ctx.Log.LogWarning("Collimation: mount nudge {Dir} not acknowledged ({Reason})", dir, ex.Message);
            }

            // The nudge length is the time between scope_move and the abort in finally; cancelling
            // this delay cuts the nudge short, but the abort still goes out.
            if (started)
                await Task.Delay(durationMs, ct);

            return started;
        }
        finally
        {
            // Always attempted — even on cancellation.
            await StopMountAsync();
        }
    }

    private async Task StopMountAsync()
    {
        // Deliberately never observes the run's cancellation token, so a stop
        // requested during cancellation still goes out. Retried with a reconnect
        // between attempts; a stop that fails all five times is logged as an error.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                // Uses CancellationToken.None so that cancelling the run cannot stop the abort
                // from being sent.
                await Mount.CallAsync("scope_abort_slew", null, CancellationToken.None, 4000, 1);
                return;
            }
            catch (Exception ex)
            {
                _ctx.Log.LogWarning(
                    "Collimation: scope_abort_slew attempt {N} failed ({Reason}) — reconnecting",
                    attempt, ex.Message);
                // Reconnects before the next attempt, so a dropped socket doesn't fail all five
                // tries the same way.
                Mount.ForceReconnect();
            }
        }
        _ctx.Log.LogError("Collimation: could not confirm the mount stopped after 5 attempts — " +
                          "MOUNT MAY STILL BE SLEWING");
    }

    // ---- focus ------------------------------------------------------------

    public async Task<AutofocusResult> AutofocusAsync(Action<FocusSample> onSample, CancellationToken ct)
    {
        if (_ctx.MockFramePath is not null)
        {
            // Canned V-curve for a mock run.
            var sweepMock = new List<FocusSample>();
            // Five canned points with a minimum at 4800 / 2.2, matching the result returned below.
            foreach (var (pos, hfr) in new (int Pos, double Hfr)[]
                     { (4600, 4.8), (4700, 3.1), (4800, 2.2), (4900, 3.0), (5000, 4.6) })
            {
                ct.ThrowIfCancellationRequested();
                var s = new FocusSample(pos, hfr);
                sweepMock.Add(s);
                onSample.Invoke(s);
                await Task.Delay(250, ct);
            }
            return new AutofocusResult(4800, 2.2, sweepMock);
        }

        // The AsiAir runs its own autofocus; its sweep points are read from
        // get_app_state's auto_focus.result.points ([pos, hfr]), deduplicated by
        // position, until the run has been seen working and then stops.
        _ctx.Log.LogInformation("Collimation autofocus: start_auto_focuse on {Host}", _ctx.Host);
        await Imager.CallVoidAsync("start_auto_focuse", null, ct);

        var byPosition = new Dictionary<int, FocusSample>();
        var order = new List<int>();
        var sawWorking = false;
        var startedAt = DateTime.UtcNow;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (DateTime.UtcNow - startedAt > TimeSpan.FromSeconds(300))
                throw new TimeoutException("AsiAir autofocus did not finish within 300s.");

            // Polled once a second; each call allows a 20s timeout and 4 tries, so one slow poll
            // can push the loop past the 300s check.
            var appState = await Imager.CallAsync("get_app_state", null, ct, 20000, 4);
            if (appState.ValueKind == JsonValueKind.Object
                && appState.TryGetProperty("auto_focus", out var af)
                && af.ValueKind == JsonValueKind.Object)
            {
                if (af.TryGetProperty("result", out var res)
                    && res.ValueKind == JsonValueKind.Object
                    && res.TryGetProperty("points", out var pts)
                    && pts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var pt in pts.EnumerateArray())
                    {
                        if (pt.ValueKind != JsonValueKind.Array || pt.GetArrayLength() < 2) continue;
                        // Converts with GetInt32 and GetDouble, which throw if a point holds
                        // non-numeric entries; such points are not skipped.
                        var pos = pt[0].GetInt32();
                        var hfr = Math.Round(pt[1].GetDouble(), 2);
                        // Later snapshots report the whole curve again, so first-seen positions
                        // are kept and onSample fires once per position.
                        if (byPosition.ContainsKey(pos)) continue;
                        var sample = new FocusSample(pos, hfr);
                        byPosition[pos] = sample;
                        order.Add(pos);
                        onSample.Invoke(sample);
                    }
                }

                var working = af.TryGetProperty("is_working", out var w)
                    && w.ValueKind == JsonValueKind.True;
                // A not-working state before the run starts is ignored, so a slow start is not
                // mistaken for completion.
                if (working) sawWorking = true;
                // The first not-working snapshot after the run was seen working
                // is the finished curve.
                if (sawWorking && !working) break;
            }
            await Task.Delay(1000, ct);
        }

        // An empty sweep means no star was measured, even if the controller reports the run
        // finished.
        if (byPosition.Count == 0)
            throw new InvalidOperationException(
                "AsiAir autofocus found no stars — point at a star field and try again.");

        // The reported best position is where the focuser ended up; if that
        // can't be read, the lowest-HFR sample stands in.
        var priorJson = await Imager.CallAsync("get_focuser_position", null, ct, 20000, 4);
        // Sorted by focuser position for the curve; the first-seen order only decides which
        // duplicate wins.
        var samples = order.Select(p => byPosition[p]).OrderBy(s => s.Position).ToList();
        var best = priorJson.ValueKind == JsonValueKind.Number
            ? priorJson.GetInt32() : samples.OrderBy(s => s.Hfr).First().Position;
        // Best HFR is the curve minimum even when best position comes from the focuser, so the two
        // need not belong to the same sample.
        var bestHfr = samples.Min(s => s.Hfr);
        _ctx.Log.LogInformation(
            "Collimation autofocus solved: pos {Pos}, best HFR {Hfr}, {N} samples",
            best, bestHfr, samples.Count);
        return new AutofocusResult(best, bestHfr, samples);
    }

    public async Task DefocusAsync(int steps, CancellationToken ct)
    {
        if (_ctx.MockFramePath is not null)
        {
            await Task.Delay(400, ct);
            return;
        }

        var pos = await Imager.CallAsync("get_focuser_position", null, ct, 20000, 4);
        // GetInt32 throws unless the reply is a bare number; unlike AsiAirFocuserOps, a
        // {"position": N} reply is not accepted here.
        var current = pos.GetInt32();
        var outward = _ctx.Defocus == DefocusDirection.Outward;
        // For example, current 5000 with 300 steps gives 5300 outward or 4700 inward.
        var target = current + (outward ? steps : -steps);
        _ctx.Log.LogInformation("Collimation defocus ({Dir}): move_focuser {Current} -> {Target}",
            outward ? "outward" : "inward", current, target);
        await Imager.CallVoidAsync("move_focuser", new[] { target }, ct);

        // Polled, not fixed-delayed: a focuser at the end of its travel never
        // reaches the target, and that case gets its own message.
        for (var i = 0; i < 60; i++)
        {
            ct.ThrowIfCancellationRequested();
            var here = await Imager.CallAsync("get_focuser_position", null, ct, 20000, 4);
            // Allows ±2 steps of tolerance for where the focuser lands.
            if (here.ValueKind == JsonValueKind.Number && Math.Abs(here.GetInt32() - target) <= 2)
                return;
            await Task.Delay(500, ct);
        }
        throw new TimeoutException(
            $"Focuser did not reach {target} within timeout — it may be at the end of its " +
            $"travel. Try fewer defocus steps, or defocus {(outward ? "inward" : "outward")} instead.");
    }

    // ---- the shared measure ----------------------------------------------

    private async Task<(ushort[] Pixels, int Width, int Height)> CaptureAsync(
        CancellationToken ct)
    {
        if (_ctx.MockFramePath is { } mockPath)
        {
            // Mock run: the FITS frame is read once and served for every capture.
            if (_mockFrame is null)
            {
                (_mockFrame, _mockW, _mockH) = FitsUShortReader.Read(mockPath);
                _ctx.Log.LogInformation("Collimation MOCK frame {Path} ({W}x{H})",
                    mockPath, _mockW, _mockH);
            }
            await Task.Delay(1500, ct);
            return (_mockFrame, _mockW, _mockH);
        }

        // Must come before set_camera_exp_and_bin; a busy imager would otherwise still be busy
        // when this exposure is started.
        await EnsureCaptureIdleAsync(ct);

        await Imager.CallVoidAsync("set_camera_exp_and_bin",
            new[] { new { exp = _ctx.ExposureMs * 1000, bin = 1 } }, ct);
        await Imager.CallVoidAsync("start_exposure", new { preview = true }, ct);
        try
        {
            await WaitForExposureAsync(ct);
            var frame = await _preview.FetchPreviewAsync(ct, 30000);
            _ctx.Log.LogInformation("Collimation measure: preview {W}x{H}", frame.Width, frame.Height);
            return (frame.Pixels, frame.Width, frame.Height);
        }
        finally
        {
            // Sent with no cancellation token, so the exposure is stopped on success, failure or
            // cancellation.
            await StopExposureAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Best-effort <c>stop_exposure</c>. Skipped when no imager connection was
    /// ever leased this session.
    /// </summary>
    private async Task StopExposureAsync(CancellationToken ct)
    {
        // Checks the field rather than the Imager property, because reading Imager would lease a
        // connection just to stop it.
        if (_imagerLease is null) return;
        try
        {
            await Imager.CallAsync("stop_exposure", null, ct, 5000, 1);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "Collimation: stop_exposure cleanup ignored");
        }
    }

    // ---- frame contract ---------------------------------------------------
    //
    // Makes sure the imager is idle before a capture: a get_app_state peek,
    // then — never more than once — a stop_exposure if capture is busy, then
    // a bounded poll until capture.state reads "idle".
    private async Task EnsureCaptureIdleAsync(CancellationToken ct)
    {
        var issuedStop = false;
        // At most 10 peeks about 500ms apart, so roughly 5s or more before giving up.
        for (var i = 0; i < 10; i++)
        {
            JsonElement appState;
            try
            {
                appState = await Imager.CallAsync("get_app_state", null, ct, 20000, 4);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Peek failed — best effort: let the capture itself decide.
                return;
            }

            // A missing state, or a reply that is not an object, counts as idle; only an explicit
            // non-idle state waits.
            if (appState.ValueKind != JsonValueKind.Object ||
                !appState.TryGetProperty("capture", out var cap) ||
                !cap.TryGetProperty("state", out var st) ||
                st.GetString() == "idle")
                return;

            if (!issuedStop)
            {
                issuedStop = true;
                _ctx.Log.LogInformation(
                    "Collimation: imager busy before capture — sending stop_exposure");
                await StopExposureAsync(ct);
            }

            await Task.Delay(500, ct);
        }
        throw new InvalidOperationException(
            "The AsiAir is busy capturing and would not go idle — if the AsiAir app is " +
            "running a preview or focus loop, stop it, then re-check.");
    }

    public async Task<StarShot?> LocateStarAsync(
        Action<CollimationFramePreview>? onPreview, CancellationToken ct)
    {
        var (pixels, w, h) = await CaptureAsync(ct);
        // The value 14 and the pinned method and anchor are passed the same way as in
        // MeasureAsync, so locating and measuring analyze a frame alike.
        var result = DonutCollimationAnalyzer.Analyze(pixels, w, h, 14, _method, _anchor);

        CollimationPreviewEmitter.Emit(result, pixels, w, h, onPreview, _ctx.Log, _ctx.AutoCenter);

        var crop = result.CropTarget;
        if (crop is null)
            return null;
        // Gives the crop center, e.g. a crop at (100, 200) sized 40x40 gives (120, 220).
        return new StarShot(crop.X + crop.W / 2.0, crop.Y + crop.H / 2.0, w, h);
    }

    public async Task<CollimationMeasurement> MeasureAsync(
        int round, Action<CollimationFramePreview>? onPreview, CancellationToken ct)
    {
        var (pixels, w, h) = await CaptureAsync(ct);
        var result = DonutCollimationAnalyzer.Analyze(pixels, w, h, 14, _method, _anchor);

        CollimationPreviewEmitter.Emit(result, pixels, w, h, onPreview, _ctx.Log, _ctx.AutoCenter);

        if (result.Measurement is null)
            throw new InvalidOperationException(result.FailureReason!);

        // Pin down the method on the first successful round and keep it.
        _method = result.Measurement.Method;
        var crop = result.CropTarget;
        if (crop is not null)
            _anchor = (crop.X + crop.W / 2.0, crop.Y + crop.H / 2.0);

        // A mock run has no real mount moving the star, so its error is damped
        // per round to mimic convergence.
        if (_ctx.MockFramePath is not null && round > 0)
        {
            // For example, round 2 scales the error by 0.3025 and round 3 by about 0.166.
            var decay = Math.Pow(0.55, round);
            return result.Measurement with
            {
                Error = Math.Round(result.Measurement.Error * decay, 4)
            };
        }
        return result.Measurement;
    }

    private async Task WaitForExposureAsync(CancellationToken ct)
    {
        // A busy sighting means the exposure started; finishing is the capture
        // state returning to idle (no earlier than 3s in).
        var t0 = DateTime.UtcNow;
        var sawBusy = false;
        while ((DateTime.UtcNow - t0).TotalSeconds < 25)
        {
            ct.ThrowIfCancellationRequested();
            var appState = await Imager.CallAsync("get_app_state", null, ct, 20000, 4);
            if (appState.ValueKind == JsonValueKind.Object &&
                appState.TryGetProperty("capture", out var cap) &&
                cap.TryGetProperty("state", out var st))
            {
                // Any non-idle string counts as busy, including states other than exposing.
                if (st.GetString() != "idle") { sawBusy = true; }
                else if (sawBusy && (DateTime.UtcNow - t0).TotalSeconds > 3) { return; }
            }
            await Task.Delay(500, ct);
        }
        // If the imager never reads busy within 25s, the method returns without error and the
        // preview fetch goes ahead.
        if (sawBusy)
            throw new TimeoutException(
                "The AsiAir's exposure did not finish within 25s — if the AsiAir app is " +
                "capturing simultaneously, stop it, then re-check.");
    }

    // ---- close ------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Stop the mount first, then the exposure. A mock run acquired neither lease.

        if (_mountLease is not null)
        {
            // The mount is stopped before releasing the lease so the abort still has a connection
            // to go out on.
            await StopMountAsync();

            await _mountLease.DisposeAsync();
            _mountLease = null;
        }

        if (_imagerLease is not null)
        {
            await StopExposureAsync(CancellationToken.None);

            await _imagerLease.DisposeAsync();
            _imagerLease = null;
        }

        await _preview.DisposeAsync();
    }
}
