using IxvoRia.Api.Drivers.Indigo;
using IxvoRia.Api.Drivers.Indigo.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation.Indigo;

/// <summary>
/// <para>
/// The INDIGO continuous-run session for collimation, built on the never-close <see cref="IndigoRigSession"/>
/// so the exposure loop, the defocus move, autofocus and the mount nudges all share one connection and one
/// selection.
/// </para>
/// <para>
/// <b>No plate solve.</b> Collimation never names a pointing target — the operator's telescope is already
/// aimed at a suitable star. We just ensure the mount tracks so the star holds while the loop runs, and
/// otherwise drive the rig ourselves.
/// </para>
/// <para>
/// <b>Autofocus</b> over INDIGO is the imager agent's own sweep, run through
/// <see cref="IndigoFocuserOps.AutofocusAsync"/>. The focus curve is collected from the agent's stats as
/// they stream in: each frame's HFD is paired with the focuser position at the time, one sample per
/// position. Outside hardware a canned curve stands in, so a mock autofocus still produces a V for the UI.
/// </para>
/// </summary>
public sealed class IndigoCollimationSession : ICollimationSession, IAsyncDisposable
{
    /// <summary>
    /// The whole sweep's ceiling — generous, because a defocused star can make the agent's sweep take
    /// minutes, and a premature timeout turns a slow focus into a hard failure.
    /// </summary>
    static readonly TimeSpan AutofocusTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Bounds each single property change (tracking on, slew rate), so a device that never
    /// acknowledges fails in seconds rather than holding up the run.
    /// </summary>
    static readonly TimeSpan SettingTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The slew-rate item name; it is pinned only on mounts whose MOUNT_SLEW_RATE already lists it.
    /// </summary>
    const string NudgeRate = "CENTERING";

    readonly CollimationRunContext _ctx;
    readonly IndigoFrameCaptureService _capture;
    readonly IndigoRigSession _session;
    readonly IndigoFocuserOps _focuser;

    /// <summary>
    /// Null lets the analyser pick the method; after the first successful measurement it holds the
    /// method the analyser actually used.
    /// </summary>
    string? _method;
    (double X, double Y)? _anchor;
    /// <summary>Mock only — the frame loaded once, so nothing is re-read from disk per capture.</summary>
    ushort[]? _mockFrame;
    /// <summary>
    /// Dimensions of the mock frame, set together with it on the first capture.
    /// </summary>
    int _mockW, _mockH;
    /// <summary>
    /// Filled when autofocus starts and read by the stats handler as the fallback source of the
    /// focuser position.
    /// </summary>
    string? _focuserDevice;

    public IndigoCollimationSession(
        CollimationRunContext ctx,
        IndigoFrameCaptureService capture,
        Func<Guid, IndigoDeviceSelection>? selection = null)
    {
        _ctx = ctx;
        _capture = capture;
        // A method swap within a run measures against the wrong model, so change method on a fresh
        // session.
        _method = ctx.MeasureMethod == "fieldlines" ? "fieldlines" : null;
        // With no controller id, Guid.Empty is what the selection provider and the run context
        // receive.
        var controllerId = ctx.ControllerId ?? Guid.Empty;
        _session = new IndigoRigSession(
            new WorkshopRunContext(
                controllerId, ctx.TelescopeId, ctx.TelescopeName, ctx.Host ?? "localhost", ctx.ApiPort),
            ctx.Log)
        {
            SelectionProvider = selection == null ? null : () => selection(controllerId),
        };
        _focuser = new IndigoFocuserOps(_session, ctx.Log);
    }

    /// <inheritdoc />
    public async Task EnsureTrackingAsync(CancellationToken ct)
    {
        // A mock run has no mount, so tracking is skipped entirely.
        if (_ctx.MockFramePath != null) return;
        // Engage tracking on rigs that have it so the star does not drift between samples.
        try
        {
            var client = await _session.ClientAsync(ct);
            var mount = await _session.FindAsync(IndigoRole.Mount, ct);
            if (mount == null || client.Get(mount, "MOUNT_TRACKING") == null)
            {
                _ctx.Log.LogInformation("Collimation: no mount to track with — continuing untracked");
                return;
            }

            // The item is set by name with ordinal matching, as the INDIGO property items are
            // case-sensitive names.
            await client.SetAsync(mount, "MOUNT_TRACKING",
                new Dictionary<string, object>(StringComparer.Ordinal) { ["ON"] = true }, SettingTimeout, ct);
            _ctx.Log.LogInformation("Collimation: mount tracking engaged");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // An untracked mount still lets the run go on; don't stop it.
            _ctx.Log.LogWarning("Collimation: could not engage tracking ({Reason}) — continuing untracked",
                ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<AutofocusResult> AutofocusAsync(Action<FocusSample> onSample, CancellationToken ct)
    {
        // MOCK only: a canned backfocus curve with its minimum at 4800, so the V renders without hardware.
        if (_ctx.MockFramePath != null) return await CannedCurveAsync(onSample, ct);

        var client = await _session.ClientAsync(ct);
        var agent = await _session.FindAsync(IndigoRole.ImagerAgent, ct)
            ?? throw new InvalidOperationException(
                "Collimation autofocus needs indigo_agent_imager, and this server is not running one. " +
                "Start the imager agent and bind it to the camera and focuser.");

        var samples = new List<FocusSample>();
        var seen = new HashSet<int>();
        // Looked up before subscribing so the handler never waits on a lookup while stats stream
        // in.
        _focuserDevice = await _session.FindAsync(IndigoRole.Focuser, ct);
        // Raised on the client's event thread, possibly concurrently with the final snapshot, so
        // the sample list is touched only under its lock.
        void OnStats(IndigoPropertyVector vector)
        {
            if (!string.Equals(vector.Device, agent, StringComparison.Ordinal)) return;
            if (!string.Equals(vector.Name, "AGENT_IMAGER_STATS", StringComparison.Ordinal)) return;
            // Star-less frames report no HFD, a NaN or a non-positive one; they carry no focus information.
            if (vector["HFD"]?.AsNumber() is not { } hfd || double.IsNaN(hfd) || hfd <= 0) return;

            // The position of THIS frame: the agent's own status first, our bound focuser as the fallback.
            var position = client.Get(agent, "FOCUSER_POSITION")?["POSITION"]?.AsNumber()
                ?? client.Get(_focuserDevice ?? "", "FOCUSER_POSITION")?["POSITION"]?.AsNumber();
            if (position is not { } p || double.IsNaN(p)) return;

            // Positions are rounded to whole steps; for example 4799.6 and 4800.4 both become
            // 4800.
            var candidate = new FocusSample((int)Math.Round(p), hfd);
            lock (samples)
            {
                // Only the first HFD seen at a position is kept, so repeated frames at one
                // position add no extra points to the curve.
                if (!seen.Add(candidate.Position)) return;
                samples.Add(candidate);
            }
            // The callback runs outside the lock, and its failures are logged and swallowed so a
            // faulty UI consumer cannot abort the sweep.
            try { onSample(candidate); }
            catch (Exception cbEx) { _ctx.Log.LogDebug(cbEx, "Collimation: focus sample callback failed"); }
        }

        // Subscribed before the sweep starts so its first frames are not missed; always
        // unsubscribed in the finally.
        client.PropertyChanged += OnStats;
        try
        {
            using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source lets the caller's cancellation and the 15-minute ceiling end the
            // sweep the same way.
            run.CancelAfter(AutofocusTimeout);
            _ctx.Log.LogInformation("Collimation autofocus: starting on {Agent}", agent);
            var best = await _focuser.AutofocusAsync(run.Token);
            List<FocusSample> snapshot;
            lock (samples) snapshot = samples.OrderBy(s => s.Position).ToList();
            var bestSample = snapshot.FirstOrDefault(s => s.Position == best);
            // The best HFR is the sample at the reported best position, otherwise the lowest HFR
            // seen, otherwise 0 when no sample was collected.
            return new AutofocusResult(best, bestSample?.Hfr ?? snapshot.MinBy(s => s.Hfr)?.Hfr ?? 0, snapshot);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"The autofocus run did not finish within {AutofocusTimeout.TotalMinutes:F0} minutes.");
        }
        finally
        {
            client.PropertyChanged -= OnStats;
        }
    }

    /// <summary>
    /// The mock backfocus curve — five positions reported one by one, with its minimum at 4800.
    /// </summary>
    static async Task<AutofocusResult> CannedCurveAsync(Action<FocusSample> onSample, CancellationToken ct)
    {
        var canned = new List<FocusSample>();
        foreach (var (position, hfr) in new[] { (4600, 4.8), (4700, 3.1), (4800, 2.2), (4900, 3.0), (5000, 4.6) })
        {
            ct.ThrowIfCancellationRequested();
            var sample = new FocusSample(position, hfr);
            canned.Add(sample);
            onSample(sample);
            // Spaces the samples out so the curve appears point by point, as it would during a
            // real sweep.
            await Task.Delay(250, ct);
        }

        return new AutofocusResult(4800, 2.2, canned);
    }

    /// <inheritdoc />
    public async Task DefocusAsync(int steps, CancellationToken ct)
    {
        if (_ctx.MockFramePath != null) { await Task.Delay(400, ct); return; }

        var current = await _focuser.GetPositionAsync(ct);
        var outward = _ctx.Defocus == DefocusDirection.Outward;
        // Outward adds the steps and inward subtracts them; for example 5000 with 300 steps gives
        // 5300 outward or 4700 inward.
        var target = current + (outward ? steps : -steps);
        _ctx.Log.LogInformation(
            "Collimation defocus ({Dir}): move focuser {Current} -> {Target}",
            outward ? "outward" : "inward", current, target);
        try
        {
            await _focuser.MoveAsync(target, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException)
        {
            // Almost always the end of travel, not the drive.
            throw new InvalidOperationException(
                $"The focuser did not reach {target} — it may be at the end of its travel. Try fewer " +
                $"defocus steps, or defocus {(outward ? "inward" : "outward")} instead.", ex);
        }
    }

    /// <inheritdoc />
    public async Task<StarShot?> LocateStarAsync(Action<CollimationFramePreview>? onPreview, CancellationToken ct)
    {
        var (frame, width, height) = await CaptureAsync(ct);
        var analysis = DonutCollimationAnalyzer.Analyze(
            frame, width, height, method: _method, anchor: _anchor);

        // Runs before the crop check, so a frame with no star still reaches the preview.
        CollimationPreviewEmitter.Emit(analysis, frame, width, height, onPreview, _ctx.Log, _ctx.AutoCenter);

        var crop = analysis.CropTarget;
        return crop == null
            ? null
            : new StarShot(crop.X + crop.W / 2.0, crop.Y + crop.H / 2.0, width, height);
    }

    /// <inheritdoc />
    public async Task<CollimationMeasurement?> MeasureAsync(int round, Action<CollimationFramePreview>? onPreview, CancellationToken ct)
    {
        var (frame, width, height) = await CaptureAsync(ct);

        // The donut analysis, run continuously.
        var analysis = DonutCollimationAnalyzer.Analyze(
            frame, width, height, method: _method, anchor: _anchor);

        // Emit the preview whenever there IS one — a measurement failure still ships its overlays, which
        // is what lets the operator see WHY it failed (bad crop placement, unfit donut, ...).
        CollimationPreviewEmitter.Emit(analysis, frame, width, height, onPreview, _ctx.Log, _ctx.AutoCenter);

        // A failed analysis becomes an exception carrying the analyser's reason, after the preview
        // has already gone out.
        if (analysis.Measurement == null)
            throw new InvalidOperationException(analysis.FailureReason!);

        // Keeps the method the analyser settled on, so later rounds measure against the same
        // model.
        _method = analysis.Measurement.Method;
        // Anchor the next crop on this one's centre so the star stays tracked between samples.
        var crop = analysis.CropTarget;
        if (crop != null)
            _anchor = (crop.X + crop.W / 2.0, crop.Y + crop.H / 2.0);
        if (_ctx.MockFramePath != null && round > 0)
        {
            // The mock donut is static, so spread the rounds with the shrinking residual a real
            // nudge-and-remeasure loop would produce — it makes the chart move.
            var refined = Math.Pow(0.55, round);
            return analysis.Measurement with { Error = Math.Round(analysis.Measurement.Error * refined, 4) };
        }

        return analysis.Measurement;
    }

    /// <summary>Mocked: the saved frame, loaded once. Real rig: a fresh readout from the rig's imager.</summary>
    async Task<(ushort[] Pixels, int Width, int Height)> CaptureAsync(CancellationToken ct)
    {
        var mockPath = _ctx.MockFramePath;
        if (mockPath != null)
        {
            // Reads the FITS file only once per session and reuses its pixel buffer on every later
            // capture.
            if (_mockFrame == null)
            {
                (_mockFrame, _mockW, _mockH) = FitsUShortReader.Read(mockPath);
                _ctx.Log.LogInformation("Collimation MOCK frame {Path} ({W}x{H})",
                    mockPath, _mockW, _mockH);
            }
            // One exposure per round.
            await Task.Delay(1500, ct);
            return (_mockFrame, _mockW, _mockH);
        }
        return await _capture.CaptureAsync(_session, _ctx.ExposureMs, ct);
    }

    /// <inheritdoc />
    public async Task<bool> NudgeMountAsync(MoveDirection direction, int durationMs, CancellationToken ct)
    {
        // False tells the caller no nudge happened, so a mock run does no centring.
        if (_ctx.MockFramePath != null) return false;

        // Each direction is paired with its opposite on the same axis, so the release in the
        // finally can clear both.
        var (property, item, opposite) = direction switch
        {
            MoveDirection.North => ("MOUNT_MOTION_DEC", "NORTH", "SOUTH"),
            MoveDirection.South => ("MOUNT_MOTION_DEC", "SOUTH", "NORTH"),
            MoveDirection.East => ("MOUNT_MOTION_RA", "EAST", "WEST"),
            _ => ("MOUNT_MOTION_RA", "WEST", "EAST"),
        };

        IndigoClient client;
        string mount;
        try
        {
            client = await _session.ClientAsync(ct);
            var m = await _session.FindAsync(IndigoRole.Mount, ct);
            // A mount lacking the motion property for this axis is reported as "no nudge" rather
            // than as an error.
            if (m == null || client.Get(m, property) == null)
            {
                _ctx.Log.LogInformation("Collimation: this rig has no mount motion control — skipping centering");
                return false;
            }
            mount = m;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _ctx.Log.LogWarning(ex, "Collimation: could not reach the mount for a nudge");
            return false;
        }

        try
        {
            // Timed nudges need a known-small rate — CENTERING is the centering rate, never full slew
            // speed. Rigs that expose slew rates get pinned to it; rigs without the element just nudge at
            // their driver default.
            if (client.Get(mount, "MOUNT_SLEW_RATE")?[NudgeRate] != null)
                await client.SetAsync(mount, "MOUNT_SLEW_RATE",
                    new Dictionary<string, object>(StringComparer.Ordinal) { [NudgeRate] = true }, SettingTimeout, ct);

            await client.SendChangeAsync(mount, property,
                new Dictionary<string, object>(StringComparer.Ordinal) { [item] = true }, ct);
            // The nudge length is the time the motion item is held on; a negative duration is
            // treated as zero.
            await Task.Delay(Math.Max(durationMs, 0), ct);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _ctx.Log.LogWarning(ex, "Collimation: mount nudge failed");
            return false;
        }
        finally
        {
            // MOTION must be released explicitly: clear both directions, with no token, so a cancellation
            // already unwinding the awaits above cannot leave the mount moving.
            try
            {
                await client.SendChangeAsync(mount, property,
                    new Dictionary<string, object>(StringComparer.Ordinal) { [item] = false, [opposite] = false },
                    CancellationToken.None);
            }
            catch (Exception cleanupEx)
            {
                // Logged as an ERROR, but not rethrown: a nudge is best-effort, and an exception escaping
                // this finally would replace the one in flight and tear the run down.
                _ctx.Log.LogError(cleanupEx,
                    "Collimation: FAILED TO STOP mount motion on '{Mount}' — stop it from your INDIGO client.",
                    mount);
            }
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _session.DisposeAsync();
}
