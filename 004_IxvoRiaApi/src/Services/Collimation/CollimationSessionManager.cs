using System.Collections.Concurrent;
using IxvoRia.Api.Drivers.Collimation;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Collimation;

/// <summary>
/// Owns the lifecycle of every guided-collimation run: one at a time per telescope.
/// A run autofocuses, steps to the defocused donut and keeps its ring inside the usable size band, measures the
/// (error, angle) of the secondary shadow, turns it into a screw-turn instruction and publishes the evolving state
/// to SignalR clients. The run pauses between instructions until <see cref="Recheck"/> is called.
/// </summary>
// Manages all in-flight guided-collimation session runs, keyed by telescope id.
public sealed class CollimationSessionManager
{
    private readonly IServiceScopeFactory   _scopeFactory;
    private readonly ICollimationControllerRegistry _controllerRegistry;
    private readonly ICollimationAdvisor    _advisor;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<CollimationSessionManager> _log;
    private readonly IConfiguration?        _configuration;
    private const int DefaultDefocusSteps = 1200;

    // Active ring (primary-reflection) size is kept inside this band. The defocus check after the initial rack
    // nudges the donut toward TargetRingIdeal.
    const double TargetRingMin = 35;   // px — below this the donut is too small → advise more defocus
    const double TargetRingMax = 110;  // px — above this it's too big → advise less defocus
    const double TargetRingIdeal = 65; // px — the ring size the defocus adjustment aims for

    // Star-centering limits handed to the centering loop.
    private const int CenterMaxMoves = 20;
    private const int CenterTapMs = 300;
    private const double CenterMaxTapFraction = 0.06;
    private const double CenterTargetFraction = 1.0 / 3.0;

    private readonly ConcurrentDictionary<Guid, ActiveCollimation> _active = new();

    public CollimationSessionManager(IServiceScopeFactory scopeFactory, ICollimationControllerRegistry controllerRegistry,
        ICollimationAdvisor advisor, IHubContext<IxvoRiaHub> hub, ILogger<CollimationSessionManager> log,
        IConfiguration? configuration = null)
    {
        _scopeFactory = scopeFactory;
        _controllerRegistry = controllerRegistry;
        _advisor = advisor;
        _hub = hub;
        _log = log;
        _configuration = configuration;
    }

    // Advice when the donut ring drifts outside the usable band: too small → more defocus, too large → less.
    // Field-line measurements get no advice; a ring inside the band → null.
    private static string? FocusAdviceFor(CollimationMeasurement m)
    {
        // Field-line measurements do not come from a donut, so the ring-size advice does not apply
        // to them.
        if (m.Method == "fieldlines") return null;
        if (m.Hfr < TargetRingMin)
            return $"Donut is small (R≈{m.Hfr:0}px) — increase the defocus toward a 40–100px ring for a more precise measurement.";
        if (m.Hfr > TargetRingMax)
            return $"Donut is large (R≈{m.Hfr:0}px) — decrease the defocus toward a 40–100px ring.";
        return null;
    }

    public CollimationStateDto? GetState(Guid telescopeId)
        => _active.TryGetValue(telescopeId, out var a) ? a.LastState : null;

    // Latest preview frame for a running session, or null if none yet.
    public byte[]? GetPreview(Guid telescopeId)
    {
        if (!_active.TryGetValue(telescopeId, out var a)) return null;
        lock (a.Gate) return a.PreviewPng;
    }

    // Latest star-candidate crop, or null.
    public byte[]? GetStarPreview(Guid telescopeId)
    {
        if (!_active.TryGetValue(telescopeId, out var a)) return null;
        lock (a.Gate) return a.StarPreviewPng;
    }

    // Latest star-break crop, or null.
    public byte[]? GetStarBreakPreview(Guid telescopeId)
    {
        if (!_active.TryGetValue(telescopeId, out var a)) return null;
        lock (a.Gate) return a.StarBreakPng;
    }

    // Latest full-resolution raw sensor frame for the pixel viewer: (luma pixels, width, height), or null.
    public (ushort[] Pixels, int Width, int Height)? GetRawFrame(Guid telescopeId)
    {
        if (!_active.TryGetValue(telescopeId, out var a)) return null;
        lock (a.Gate)
            return a.RawFrame is { } p ? (p, a.RawW, a.RawH) : null;
    }

    // Launches a run in the background. Fails fast (no task) if the device is unavailable / offline / already busy.
    public async Task<CollimationStartOutcome> StartAsync(Guid telescopeId, int? defocusSteps, int? exposureMs,
        bool measureOnly, CancellationToken ct, string? method = null,
        double? focalLengthMm = null, double? apertureMm = null, double? secondaryDistMm = null,
        bool autoCenter = false, DefocusDirection defocusDirection = DefocusDirection.Inward)
    {
        // Defocus is clamped to 100..20000 steps and exposure to 500..30000 ms, so out-of-range or
        // missing values from the caller never reach the device; null falls back to 1200 steps and
        // 3000 ms.
        var defocus  = Math.Clamp(defocusSteps ?? DefaultDefocusSteps, 100, 20000);
        var exposure = Math.Clamp(exposureMs ?? 3000, 500, 30000);

        Telescope? telescope;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            telescope = await db.Telescopes.Include(x => x.TelescopeController).FirstOrDefaultAsync(x => x.Id == telescopeId, ct);
        }
        if (telescope is null) return new CollimationStartOutcome(CollimationStartStatus.TelescopeNotFound, null);
        if (!_controllerRegistry.IsAvailable(telescope.Type)) return new CollimationStartOutcome(CollimationStartStatus.Unavailable, null);
        // Only gate on offline when the controller reports online and the telescope's identity has been confirmed;
        // otherwise the user pressing Start is the signal to act regardless.
        var gateTcCol = telescope.TelescopeController;
        if ((gateTcCol?.IsOnline ?? false)
            && TelescopeOnlineStatus.HasConfirmedIdentity(gateTcCol)
            && !TelescopeOnlineStatus.IsOnline(telescope, null))
            return new CollimationStartOutcome(CollimationStartStatus.Offline, null);

        // A finished run (Completed, Cancelled or Failed) left in the dictionary does not block a
        // new start; it is simply replaced below. An entry with no state yet is a run being started.
        if (_active.TryGetValue(telescopeId, out var existing) && (existing.LastState is not { } prev || IsRunning(prev.Phase)))
            return new CollimationStartOutcome(CollimationStartStatus.AlreadyRunning, existing.LastState);

        var controller = _controllerRegistry.Get(telescope.Type);
        var endpoint = telescope.TelescopeController?.IpAddress ?? telescope.TelescopeController?.Hostname;
        var mockFrame = _configuration?["IxvoRia:CollimationMockFramePath"];
        var session = controller.CreateSession(new CollimationRunContext(
            telescope.Id, telescope.Name, endpoint, _log, exposure,
            string.IsNullOrWhiteSpace(mockFrame) ? null : mockFrame,
            string.Equals(method, "fieldlines", StringComparison.OrdinalIgnoreCase) ? "fieldlines" : null,
            telescope.TelescopeControllerId, defocusDirection,
            telescope.TelescopeController?.JsonRpcPort ?? 0,
            autoCenter));

        var active = new ActiveCollimation(telescope.Id, telescope.Name, session, _advisor.ScrewCount,
            _advisor.StartRun())
        {
            DefocusSteps = defocus,
            DefocusDirection = defocusDirection,
            MeasureOnly = measureOnly,
            FocalLengthMm = focalLengthMm ?? telescope.FocalLength,
            ApertureMm = apertureMm,
            SecondaryDistMm = secondaryDistMm,
            PixelSizeUm = telescope.PixelSize,
            IsMock = !string.IsNullOrWhiteSpace(mockFrame),
            AutoCenter = autoCenter,
        };

        // The new run replaces the earlier entry before the background task starts, so GetState
        // and the preview getters see it immediately; it is stored only if the entry is still the
        // one checked above, so a start racing this one for the same telescope ends as AlreadyRunning.
        if (!(existing is null ? _active.TryAdd(telescopeId, active) : _active.TryUpdate(telescopeId, active, existing)))
        {
            await session.DisposeAsync();
            return new CollimationStartOutcome(CollimationStartStatus.AlreadyRunning, GetState(telescopeId));
        }
        SetPhase(active, measureOnly ? CollimationPhase.Measuring : CollimationPhase.Focusing,
            measureOnly ? "Star analysis…" : "Engaging mount tracking…");

        // The run gets CancellationToken.None because the request token ends with the HTTP call;
        // the run is stopped only through its own Cts via CancelAsync.
        active.RunTask = Task.Run(() => RunAsync(active), CancellationToken.None);
        return new CollimationStartOutcome(CollimationStartStatus.Started, active.LastState!);
    }

    // Releases the current instruction and lets the run take a new measurement. False if not waiting on one.
    public bool Recheck(Guid telescopeId)
    {
        if (!_active.TryGetValue(telescopeId, out var active)) return false;
        lock (active.Gate)
        {
            // Recheck is only honoured while the run is waiting on an instruction; checking Phase
            // and the signal under the same lock the run uses to set and clear it avoids releasing
            // a signal that is being torn down.
            if (active.Phase != CollimationPhase.AwaitingAdjustment || active.RecheckSignal is null) return false;
            active.RecheckSignal.TrySetResult();
            return true;
        }
    }

    // Stops the run (waits for it to wind down).
    public async Task<bool> CancelAsync(Guid telescopeId)
    {
        if (!_active.TryGetValue(telescopeId, out var active)) return false;
        // The entry stays in the dictionary after cancelling so the final Cancelled state remains
        // readable.
        active.Cts.Cancel();
        if (active.RunTask is not null)
        {
            // CancelAsync swallows every exception from the run task because RunAsync already
            // turns failures into the Failed or Cancelled phase.
            try { await active.RunTask; }
            catch { }
        }
        return true;
    }

    // -------------------- the session pipeline --------------------

    private async Task RunAsync(ActiveCollimation a)
    {
        var ct = a.Cts.Token;
        try
        {
            if (!a.MeasureOnly)
            {
                // Defocus direction is the user's chosen initial defocus — "Toward shadow" (racking in) or
                // "Outward star" (racking out).
                var outward = a.DefocusDirection == DefocusDirection.Outward;
                var sign = outward ? +1 : -1;
                await a.Session.EnsureTrackingAsync(ct);

                SetPhase(a, CollimationPhase.Focusing, "Auto-focusing…");
                var af = await a.Session.AutofocusAsync(s => OnSample(a, s), ct);
                lock (a.Gate) { a.BestFocusPosition = af.BestFocusPosition; a.BestHfr = af.BestHfr; }
                SetPhase(a, CollimationPhase.Focusing, $"Best focus {af.BestFocusPosition} · HFR {af.BestHfr:0.00}px");

                // Settle vibration before the defocus move so the first donut reading isn't smeared.
                await Task.Delay(700, ct);
                // The defocus target is the best-focus position moved by DefocusSteps: negative
                // when racking in toward the shadow, positive when racking out.
                var defocusTarget = af.BestFocusPosition + sign * a.DefocusSteps;
                lock (a.Gate) { a.DefocusTarget = defocusTarget; }

                // Defocus the focuser, then iteratively check the donut ring size and adjust the defocus steps to
                // bring it inside the target band (out = more defocused, in = closer).
                SetPhase(a, CollimationPhase.Defocusing, $"Racking {(outward ? "out" : "in")} {a.DefocusSteps} steps to defocus…");
                await a.Session.DefocusAsync(a.DefocusSteps, ct);
                var applied = a.DefocusSteps;
                // At most three check-and-adjust passes; the loop exits early when the ring lands
                // in the band, the correction is too small, or a measurement fails.
                for (int dattempt = 0; dattempt < 3; dattempt++)
                {
                    SetPhase(a, CollimationPhase.Defocusing, "Checking the donut size…");
                    CollimationMeasurement dm;
                    try { dm = await a.Session.MeasureAsync(0, p => OnPreview(a, p), ct); }
                    catch (OperationCanceledException) { throw; }
                    catch { break; } // couldn't resolve it this pass — continue with the current focus
                    var r = dm.Hfr;
                    // The band 61.25..83.75px sits inside the 35..110px advice band, so a ring
                    // accepted here never triggers the small/large focus advice.
                    if (r >= TargetBandLo && r <= TargetBandHi) break; // already inside the band
                    // Proportional to the defocus position (ring ∝ 1/steps): steps ≈ applied × target/current,
                    // target ~65px. I.e. donut too small (r<target) → more defocused (steps↑); too big → less (steps↓).
                    var newSteps = Math.Clamp((int)(applied * TargetRingIdeal / Math.Max(4, r)), 100, 20000);
                    var delta = newSteps - applied;
                    // Corrections under 50 steps are skipped so the loop stops instead of chasing
                    // small measurement noise with tiny focuser moves.
                    if (Math.Abs(delta) < 50) break;
                    SetPhase(a, CollimationPhase.Defocusing, $"Donut R≈{r:0}px — adjusting defocus by {delta:+#;-#} steps toward a {TargetRingIdeal:0}px ring…");
                    // DefocusAsync is given the relative delta, not the new total, because the
                    // focuser is already sitting at the previously applied defocus.
                    await a.Session.DefocusAsync(delta, ct);
                    applied = newSteps;
                    // DefocusTarget is recomputed from best focus plus the total applied steps
                    // with the same sign as the first move, so the displayed target tracks every
                    // correction.
                    lock (a.Gate) { a.DefocusTarget = af.BestFocusPosition + sign * applied; }
                }
            }

            int round = 0;
            while (true)
            {
                // Centre the star first (when enabled), before capturing the analysed frame.
                if (a.AutoCenter) await CenterStarAsync(a, ct);

                SetPhase(a, CollimationPhase.Measuring, "Star analysis…");
                var m = await MeasureWithRetryAsync(a, round, ct);
                _log.LogInformation("Collimation round {Round} on {Telescope}: error {Error:P2} @ {Angle:0}°, ring R {Hfr:0.0}px, method {Method}, sigma {Sigma:P2}",
                    round, a.TelescopeName, m.Error, m.AngleDegrees, m.Hfr, m.Method, m.Sigma ?? 0);

                // Screw advice + live tilt estimate (tilt estimate needs the telescope's geometry).
                var instruction = a.RunAdvisor.Advise(m);
                if (instruction is not null)
                    _log.LogInformation("Collimation round {Round} advice: screw #{Screw} {Turns} turn {Direction}",
                        round, instruction.Screw, instruction.Turns, instruction.Clockwise ? "CW" : "CCW");
                lock (a.Gate)
                {
                    a.Round = round;
                    a.Measurement = new CollimationMeasurementDto(m.Error, m.AngleDegrees, m.Hfr, m.Method, m.Sigma);
                    a.FocusAdvice = FocusAdviceFor(m);
                    // The tilt estimate is computed under the lock alongside the measurement so a
                    // published snapshot never pairs one round's measurement with another round's
                    // tilt; it is null when the geometry is not enough to estimate.
                    var tilt = CollimationTiltEstimator.Estimate(m, a.FocalLengthMm, a.ApertureMm, a.SecondaryDistMm, a.PixelSizeUm, 0.35);
                    a.Tilt = tilt is null ? null : new CollimationTiltDto(tilt.TiltArcmin, tilt.TiltSigmaArcmin, tilt.AxisOffsetMm);
                    a.Instruction = instruction is null ? null : new CollimationInstructionDto(instruction.Screw, instruction.Turns, instruction.Clockwise);
                }
                // A null instruction from the advisor is the completion condition: the run ends
                // here with no recheck wait.
                if (instruction is null)
                {
                    SetPhase(a, CollimationPhase.Completed, "Collimated — the secondary shadow is centred.");
                    return;
                }

                // Pause for the human to make the adjustment and re-check.
                var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (a.Gate) { a.RecheckSignal = signal; }
                SetPhase(a, CollimationPhase.AwaitingAdjustment, "Make the adjustment, keep the star centred, then re-check.");
                // Cancelling the run faults the pending recheck wait with a cancellation, so a run
                // paused in Instructing still unwinds through the OperationCanceledException
                // handler. Disposing the registration each round stops stale callbacks from piling
                // up.
                using var reg = ct.Register(() => signal.TrySetCanceled(ct));
                try { await signal.Task; }
                finally { lock (a.Gate) { a.RecheckSignal = null; } }
                round++;
            }
        }
        catch (OperationCanceledException)
        {
            SetPhase(a, CollimationPhase.Cancelled, "Cancelled.");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Collimation run failed for {Telescope}", a.TelescopeName);
            // A dropped network link surfaces here as an IOException/SocketException (directly or as the inner
            // exception). Summarise that as "connection lost" instead of echoing the raw network exception text.
            var lostConnection = ex is IOException or System.Net.Sockets.SocketException
                || ex.InnerException is IOException or System.Net.Sockets.SocketException;
            var message = lostConnection
                ? "Lost the connection to the AsiAir mid-run — check the device is reachable, then start again."
                : ex.Message;
            SetPhase(a, CollimationPhase.Failed, message);
        }
        finally
        {
            // The session is disposed on every exit path, including success, failure and
            // cancellation.
            await a.Session.DisposeAsync();   // releases the session on every exit
        }
    }

    // Locates the star and nudges the mount until it sits near the frame centre, keeping the centering
    // calibration it learns for the rest of the run.
    private async Task CenterStarAsync(ActiveCollimation a, CancellationToken ct)
    {
        SetPhase(a, CollimationPhase.Centering, "Centering the star…");
        CenteringResult centering = await StarCentering.RunAsync(
            async () =>
            {
                // Up to three locate attempts per centering step; null after that is passed to the
                // centering loop as "no star found".
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var shot = await a.Session.LocateStarAsync(p => OnPreview(a, p), ct);
                    if (shot is not null) return shot;
                }
                return null;
            },
            (dir, ms) => a.Session.NudgeMountAsync(dir, ms, ct),
            (offsetPx, targetPx) =>
            {
                SetPhase(a, CollimationPhase.Centering, $"Centering the star… {offsetPx:0}px from centre (target {targetPx:0}px)");
                _log.LogInformation("Collimation centering step: {Off:0}px from centre (target {Tgt:0}px)", offsetPx, targetPx);
            },
            CenterMaxMoves, CenterTapMs, CenterMaxTapFraction, CenterTargetFraction, 0.15,
            a.CenteringCalibration);
        // The calibration is kept only when the centering pass returns one, so a pass that learns
        // nothing does not erase an earlier calibration.
        if (centering.Calibration is { } newCal) a.CenteringCalibration = newCal;
        _log.LogInformation("Collimation centering: {Outcome} — {Off:0}px from centre (target {Tgt:0}px) in {Moves} mount moves",
            centering.Outcome, centering.FinalOffsetPx, centering.TargetPx, centering.Moves);
    }

    // Measures a frame, re-capturing it when the measurement fails. Up to 3 attempts; cancellation is never retried.
    private async Task<CollimationMeasurement> MeasureWithRetryAsync(ActiveCollimation a, int round, CancellationToken ct)
    {
        Exception? last = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                return await a.Session.MeasureAsync(round, p => OnPreview(a, p), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                last = ex;
                _log.LogInformation("Collimation round {Round} capture {Attempt}/{Max} did not resolve ({Reason}) — re-capturing",
                    round, attempt, 3, ex.Message);
                if (attempt < 3)
                    SetPhase(a, CollimationPhase.Measuring, $"Frame unclear — re-capturing (attempt {attempt + 1} of {3})…");
            }
        }
        // Reached only after three non-cancellation failures; last is set on each of them, so the
        // final capture error is rethrown.
        throw last!;
    }

    private void OnSample(ActiveCollimation a, FocusSample s)
    {
        lock (a.Gate) a.FocusSamples.Add(new FocusSampleDto(s.Position, s.Hfr));
        Publish(a);
    }

    private void OnPreview(ActiveCollimation a, CollimationFramePreview p)
    {
        lock (a.Gate)
        {
            a.PreviewPng     = p.Full.PngBytes;
            a.StarPreviewPng = p.Star?.PngBytes;
            a.StarBreakPng   = p.StarBreak?.PngBytes;
            a.FieldLines     = p.FieldLines?.Lines.Select(l => new CollimationFieldLineDto(l.X1, l.Y1, l.X2, l.Y2, l.Sx, l.Sy)).ToList();
            a.FieldIntersection = p.FieldLines is { } fl ? new CollimationFieldPointDto(fl.Ix, fl.Iy) : null;
            a.StarFit        = p.StarFit is { } sf ? new CollimationStarFitDto(sf.OuterX, sf.OuterY, sf.OuterRx, sf.OuterRy, sf.InnerX, sf.InnerY, sf.InnerRx, sf.InnerRy) : null;
            a.PreviewBoxes   = p.Boxes.Select(b => new CollimationPreviewBoxDto(b.X, b.Y, b.W, b.H, b.Chosen, b.Valid, b.Evaluated, b.Reason)).ToList();
            a.CenterZone     = p.CenterZone is { } cz ? new CollimationPreviewZoneDto(cz.X, cz.Y, cz.W, cz.H) : null;
            // The raw frame is replaced only when a preview carries pixels, so previews without
            // raw data keep the last full-resolution frame available to the pixel viewer.
            if (p.RawPixels is not null) { a.RawFrame = p.RawPixels; a.RawW = p.RawWidth; a.RawH = p.RawHeight; }
            // PreviewSeq rises with every preview so clients can tell a new image from a repeated
            // state push.
            a.PreviewSeq++;
        }
        Publish(a);
    }

    private void SetPhase(ActiveCollimation a, CollimationPhase phase, string? message)
    {
        lock (a.Gate) { a.Phase = phase; a.Message = message; }
        Publish(a);
    }

    private void Publish(ActiveCollimation a)
    {
        CollimationStateDto state;
        // The snapshot and LastState are taken under the lock so GetState always returns a
        // consistent copy. The hub send is fire-and-forget, so a slow or failed client never
        // blocks the run.
        lock (a.Gate) { state = a.Snapshot(); a.LastState = state; }
        _ = _hub.Clients.Group("all").SendAsync("CollimationUpdate", state);
    }

    // -------------------- helpers --------------------

    // Inner part of the usable ring band: a donut measured inside it needs no defocus adjustment.
    private static readonly double TargetBandLo = 61.25;
    private static readonly double TargetBandHi = 83.75;

    /// <summary>
    /// Phase strings here must match the CollimationPhase names used by Snapshot's
    /// Phase.ToString().
    /// </summary>
    private static bool IsRunning(string phase) => phase is not ("Completed" or "Cancelled" or "Failed");

    // -------------------- per-run state, lock-protected --------------------

    private sealed class ActiveCollimation
    {
        /// <summary>
        /// Gate guards every mutable field below that is touched by both the run task and the API
        /// callers.
        /// </summary>
        public readonly object Gate = new();

        public ActiveCollimation(Guid telescopeId, string telescopeName, ICollimationSession session, int screwCount,
            ICollimationRunAdvisor runAdvisor)
        {
            TelescopeId = telescopeId;
            TelescopeName = telescopeName;
            Session = session;
            ScrewCount = screwCount;
            RunAdvisor = runAdvisor;
            DefocusSteps = DefaultDefocusSteps;
            Cts = new CancellationTokenSource();
            FocusSamples = new List<FocusSampleDto>();
        }

        public Guid TelescopeId { get; }
        public string TelescopeName { get; }
        public ICollimationSession Session { get; }
        public int ScrewCount { get; }
        public ICollimationRunAdvisor RunAdvisor { get; } // engine-owned per-run state
        public int DefocusSteps { get; init; }
        public DefocusDirection DefocusDirection { get; init; }
        public bool MeasureOnly { get; init; }
        public double? FocalLengthMm { get; init; }
        public double? ApertureMm { get; init; }
        public double? SecondaryDistMm { get; init; }
        public double? PixelSizeUm { get; init; }
        public bool IsMock { get; init; }
        public bool AutoCenter { get; init; }
        // Centering calibration learned by the centering loop; carried across every CenterStarAsync pass of this run.
        public CenteringCalibration? CenteringCalibration { get; set; }
        public ushort[]? RawFrame { get; set; }            // full-res sensor luma, streamed to the pixel viewer
        public int RawW { get; set; }
        public int RawH { get; set; }
        public CollimationTiltDto? Tilt { get; set; }      // live primary-mirror tilt estimate (when geometry known)
        public CancellationTokenSource Cts { get; }
        public Task? RunTask { get; set; }
        public TaskCompletionSource? RecheckSignal { get; set; }

        public CollimationPhase Phase { get; set; }
        public List<FocusSampleDto> FocusSamples { get; }
        public int? BestFocusPosition { get; set; }
        public double? BestHfr { get; set; }
        public int? DefocusTarget { get; set; }
        public int Round { get; set; }
        public CollimationMeasurementDto? Measurement { get; set; }
        public CollimationInstructionDto? Instruction { get; set; }
        public string? Message { get; set; }
        public string? FocusAdvice { get; set; }               // ring is small/large → suggest defocus step change
        public byte[]? PreviewPng { get; set; }               // current frame for the live preview
        public byte[]? StarPreviewPng { get; set; }           // focused-star stamp
        public byte[]? StarBreakPng { get; set; }             // star-break crop
        public List<CollimationFieldLineDto>? FieldLines { get; set; }   // field-line overlay
        public CollimationFieldPointDto? FieldIntersection { get; set; } // field-line intersection
        public CollimationStarFitDto? StarFit { get; set; }              // inner/outer star halo ellipses
        public List<CollimationPreviewBoxDto>? PreviewBoxes { get; set; } // candidate boxes
        public CollimationPreviewZoneDto? CenterZone { get; set; }        // center-zone outline
        public int PreviewSeq { get; set; }                   // bumps each previewable frame → the UI refreshes image + boxes
        public CollimationStateDto? LastState { get; set; }

        public CollimationStateDto Snapshot() => new(
            TelescopeId, TelescopeName, Phase.ToString(), Round, ScrewCount,
            FocusSamples.ToArray(), BestFocusPosition, BestHfr, DefocusTarget,
            Measurement, Instruction, Message, PreviewSeq, PreviewBoxes?.ToArray(),
            StarPreviewPng is not null, CenterZone, StarBreakPng is not null, FieldLines?.ToArray(),
            FieldIntersection, FocusAdvice, StarFit, Tilt, IsMock, DefocusDirection.ToString());
    }
}
