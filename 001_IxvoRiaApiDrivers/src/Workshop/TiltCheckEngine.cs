using System.Collections.Concurrent;
using IxvoRia.Analysis;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Tilt / optical-geometry check (server side, one per telescope): runs autofocus on the
/// focuser first, then sweeps away from the in-focus position in both directions and, per
/// frame, measures FWHM in five zones — the four corners and the centre of the sensor
/// (ZoneFocusMeasure). Each zone's best focuser position is read off its own V-curve; the
/// spread of those best positions quantifies the tilt.
/// Bounded (slow step size, worsening-FWHM cutoff, step limit per sweep); ALWAYS restores
/// the focuser to the autofocus position in a finally block.
/// </summary>
public sealed class TiltCheckEngine
{
    private readonly ILogger Log;

    private const int ExposureMs = 5000;
    private const int SlowStep = 10;
    /// <summary>Stop a sweep after this many consecutive frames whose FWHM is worse than
    /// the previous frame in EVERY measured zone — the focus minimum has been passed.</summary>
    private const int WorseningStop = 3;
    private const int MaxStepsPerSweep = 40;
    private const double Epsilon = 0.03;

    /// <summary>Refetch attempts before giving up on a repeated preview frame.</summary>
    private const int MaxStaleRefetches = 8;

    private readonly ConcurrentDictionary<Guid, Run> _runs = new();
    private readonly object _startLock = new();

    public TiltCheckEngine(ILogger log) => Log = log;

    /// <summary>
    /// True when <paramref name="cur"/> is a real FWHM and is strictly better than
    /// <paramref name="bestRaw"/> (null = nothing yet). Raw comparison, no noise margin.
    /// </summary>
    internal static bool IsBetterFwhm(double? cur, double? bestRaw) =>
        cur is { } a && (bestRaw is not { } b || a < b);

    public TiltCheckState? GetState(Guid telescopeId)
        => _runs.TryGetValue(telescopeId, out var r) ? r.State : null;

    public bool Cancel(Guid telescopeId)
    {
        if (!_runs.TryGetValue(telescopeId, out var r)) return false;
        r.Cts.Cancel();
        return true;
    }

    public TiltCheckState Start(
        WorkshopRunContext ctx,
        Func<IFocuserOps> createFocuser,
        IFrameCaptureService capture,
        Action<TiltCheckState> onUpdate,
        string? captureDir = null)
    {
        var run = new Run { CaptureDir = captureDir };
        // Only one run is kept per telescope. While a run is still active, a second Start returns
        // that run's state and starts nothing new.
        lock (_startLock)
        {
            if (!_runs.TryAdd(ctx.TelescopeId, run))
            {
                var existing = _runs[ctx.TelescopeId];
                var ph = existing.State.Phase;
                if (ph is not ("done" or "error" or "cancelled")) return existing.State;
                // A finished, failed or cancelled run is replaced, which also discards its state.
                _runs[ctx.TelescopeId] = run;
            }

            var zones = ZoneFocusMeasure.ZoneNames.Select(n => new TiltCheckZone(n)).ToArray();
            run.State = new TiltCheckState(ctx.TelescopeId, "autofocus", "Running autofocus…", null, null,
                new List<TiltCheckSample>(), zones, null, null);
        }
        onUpdate(run.State);

        // This runs without being awaited. Callers follow progress only through onUpdate and
        // GetState, and ExecuteAsync turns every failure into an "error" or "cancelled" phase.
        _ = Task.Run(() => ExecuteAsync(run, ctx, createFocuser, capture, onUpdate));
        return run.State;
    }

    private async Task ExecuteAsync(
        Run run,
        WorkshopRunContext ctx,
        Func<IFocuserOps> createFocuser,
        IFrameCaptureService capture,
        Action<TiltCheckState> onUpdate)
    {
        var ct = run.Cts.Token;
        void Set(Func<TiltCheckState, TiltCheckState> mut)
        {
            run.State = mut(run.State);
            onUpdate(run.State);
        }

        IFocuserOps? focuser = null;
        int? afPosition = null; // focuser position AFTER autofocus

        try
        {
            focuser = createFocuser();

            // 1. Autofocus first: the in-focus baseline both sweeps start from.
            var startPos = await focuser.AutofocusAsync(ct);
            afPosition = startPos;

            if (run.CaptureDir != null)
            {
                // Each run gets its own timestamped subfolder, so repeated checks never overwrite
                // each other's frames or manifest.
                run.CaptureDir = Path.Combine(run.CaptureDir, $"tilt_{DateTime.UtcNow:yyyyMMdd_HHmmss}"); // per-run subdirectory under the chosen folder
                Directory.CreateDirectory(run.CaptureDir);
                // CancellationToken.None lets the run description be written completely even when
                // cancellation is already requested.
                await File.WriteAllTextAsync(Path.Combine(run.CaptureDir, "run.json"),
                    System.Text.Json.JsonSerializer.Serialize(
                        new { telescopeId = ctx.TelescopeId, telescope = ctx.TelescopeName, autofocusPosition = startPos, exposureMs = ExposureMs, stepSize = SlowStep, startedUtc = DateTime.UtcNow }),
                    CancellationToken.None);
                Log.LogInformation("Tilt check capturing raw frames to {Dir}", run.CaptureDir);
            }

            Set(s => s with { Phase = "baseline", Message = "Calibrating the optical baseline…", FocuserPosition = startPos, StartPosition = startPos });

            // Baseline frame at the autofocus position (shared by both sweep directions).
            await MeasureAtAsync(focuser, capture, ctx, run, startPos, moveFirst: false, Set, ct);

            // 2. Sweep in AND out — always both directions.
            Set(s => s with { Phase = "sweep-in", Message = "Measuring optical geometry — first pass…" });
            await SweepAsync(focuser, capture, ctx, run, startPos, -SlowStep, Set, ct);
            Set(s => s with { Phase = "sweep-out", Message = "Measuring optical geometry — second pass…" });
            // The focuser returns to the autofocus position before the outward sweep, so both
            // passes are measured away from the same in-focus point.
            await focuser.MoveAsync(startPos, ct);
            await SweepAsync(focuser, capture, ctx, run, startPos, +SlowStep, Set, ct);

            // The fallback in BuildResult reads BestPosition! and BestFwhm!, so every zone must
            // have at least one measurement before this point.
            if (run.State.Zones.Any(z => z.BestPosition == null))
                throw new InvalidOperationException("One or more zones never had enough stars to measure — try a richer star field.");

            var result = BuildResult(run.State);
            Set(s => s with { Phase = "done", Message = "Tilt map complete.", Result = result });
        }
        catch (OperationCanceledException)
        {
            Set(s => s with { Phase = "cancelled", Message = "Tilt check cancelled." });
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Tilt check failed");
            Set(s => s with { Phase = "error", Message = "Tilt check failed.", Error = ex.Message });
        }
        finally
        {
            // ALWAYS restore the post-autofocus position.
            try { if (afPosition is { } p && focuser != null) await focuser.MoveAsync(p, CancellationToken.None); } catch { }
            // The focuser is disposed only after the restore move has been attempted. Errors from
            // the restore move are swallowed so that disposal still happens.
            if (focuser != null) await focuser.DisposeAsync();
        }
    }

    /// <summary>
    /// Final verdict from a finished tilt-check state. Each zone reports its RAW best FWHM.
    /// Zone positions come from a joint V-curve fit over all samples (VCurveFit.Register);
    /// when that fit is unavailable, each zone's own best measured position is used.
    /// Offsets are relative to the centre zone.
    /// </summary>
    private static TiltCheckResult BuildResult(TiltCheckState state, string verdictPrefix = "")
    {
        var zs = state.Zones;

        // Only positive FWHMs enter each zone's curve. The index z follows
        // ZoneFocusMeasure.ZoneNames, and five zones are assumed here.
        var perZone = Enumerable.Range(0, 5).Select(z => (IReadOnlyList<(double, double)>)
            state.Samples.Where(sm => sm.Fwhm[z] is > 0).Select(sm => (sm.Position, sm.Fwhm[z]!.Value)).ToList()).ToArray();
        var reg = VCurveFit.Register(perZone, minSamples: 5);

        // Without a joint fit, each zone's best measured position is used, which is always a
        // position the focuser actually visited.
        int Pos(int z) => reg != null ? (int)Math.Round(reg[z]) : zs[z].BestPosition!.Value;

        // Index 2 is used as the centre zone, so the centre's own offset is always 0.
        var centrePos = Pos(2);
        var results = zs.Select((z, zi) => new TiltCheckZoneResult(z.Name, Pos(zi), Math.Round(z.BestFwhm!.Value, 2), Pos(zi) - centrePos)).ToArray();

        // Max corner-to-corner spread.
        var spread = results.Max(z => z.BestPosition) - results.Min(z => z.BestPosition);
        // Up to one step (10) counts as flat and up to 30 counts as mild. For example, best
        // positions of 1200 and 1225 give a spread of 25, which is "Mild tilt".
        var verdict = spread <= SlowStep ? $"{verdictPrefix}No meaningful tilt: the focal plane is flat within {spread} tilt units."
                    : spread <= 30 ? $"{verdictPrefix}Mild tilt: corner-to-corner focal-plane offset of {spread} tilt units."
                    : $"{verdictPrefix}Significant tilt: corner-to-corner focal-plane offset of {spread} tilt units — adjust the tilt plate at the extreme corner.";

        return new TiltCheckResult(centrePos, results, spread, verdict);
    }

    /// <summary>
    /// Steps from <paramref name="startPos"/> by <paramref name="step"/> (which may be
    /// negative) until <see cref="WorseningStop"/> consecutive frames are worse than the
    /// previous frame in every measured zone, the step limit is hit, or the position
    /// would reach 0.
    /// </summary>
    private async Task SweepAsync(
        IFocuserOps focuser, IFrameCaptureService capture, WorkshopRunContext ctx, Run run,
        int startPos, int step, Action<Func<TiltCheckState, TiltCheckState>> set, CancellationToken ct)
    {
        // The comparison is seeded with the last recorded sample. For the inward sweep this is the
        // baseline frame. For the outward sweep it is the last frame of the inward sweep.
        var prev = run.State.Samples.Count > 0 ? run.State.Samples[^1].Fwhm : null;
        int consecutiveWorse = 0;

        int pos = startPos;
        for (var i = 1; i <= MaxStepsPerSweep; i++)
        {
            ct.ThrowIfCancellationRequested();
            pos = startPos + step * i;
            // The sweep never reaches position 0 or below. Starting at 100 with a step of -10, the
            // last frame is taken at 10.
            if (pos <= 0) break;

            var cur = await MeasureAtAsync(focuser, capture, ctx, run, pos, true, set, ct);

            if (prev != null)
            {
                bool allWorse = true;
                for (var z = 0; z < 5; z++)
                    if (cur[z] is { } f && prev[z] is { } p && f <= p + Epsilon) { allWorse = false; break; }
                // Any frame that is not worse in every zone resets the count, so only an unbroken
                // run of 3 worse frames ends the sweep.
                consecutiveWorse = allWorse ? consecutiveWorse + 1 : 0;
                if (consecutiveWorse >= WorseningStop) break;
            }

            prev = cur;
        }
    }

    /// <summary>
    /// One frame → per-zone measurement (ZoneFocusMeasure.MeasureDetailed), state update, jpeg previews.
    /// Returns the 5 zone FWHMs (array index matches ZoneFocusMeasure.ZoneNames).
    /// </summary>
    private async Task<double?[]> MeasureAtAsync(
        IFocuserOps focuser, IFrameCaptureService capture, WorkshopRunContext ctx, Run run,
        int pos, bool moveFirst, Action<Func<TiltCheckState, TiltCheckState>> set, CancellationToken ct)
    {
        if (moveFirst)
        {
            await focuser.MoveAsync(pos, ct);
            // The focuser is given time to settle after the move, so the exposure does not blur
            // from residual motion.
            await Task.Delay(700, ct); // let the focuser settle before exposing
        }
        set(s => s with { FocuserPosition = pos, Message = "Taking a measurement exposure…" });

        var (px, w, h) = await ExposeAsync(capture, ctx, run, set, ct);

        // Per zone: median FWHM plus the detected stars for the drill-in viewer.
        var detail = ZoneFocusMeasure.MeasureDetailed(px, w, h, withJpeg: true);
        var fwhm = detail.Select(d => d.MedianFwhm).ToArray();

        // Per-zone RAW best across the whole run (strict inequality, no noise margin).
        run.BestFwhmRaw ??= new double?[5];
        var better = new bool[5];
        for (int z = 0; z < better.Length; z++)
        {
            better[z] = IsBetterFwhm(fwhm[z], run.BestFwhmRaw[z]);
            if (better[z]) run.BestFwhmRaw[z] = fwhm[z];
        }

        // Frame persisted first, then the manifest line that references it.
        // The manifest stores numbers only.
        var dir = run.CaptureDir;
        if (dir != null)
        {
            try
            {
                // The index is taken before the write, so a failed write leaves a gap in the frame
                // numbers instead of reusing one.
                var idx = run.FrameIdx++;
                var name = $"frame_{idx:D3}_pos{pos}.fits";
                var bytes = WriteFits(px, w, h, ExposureMs / 1000.0, pos);
                await File.WriteAllBytesAsync(Path.Combine(dir, name), bytes, CancellationToken.None);
                var rec = System.Text.Json.JsonSerializer.Serialize(
                    new { i = idx, frame = name, phase = run.State.Phase, pos, fwhm = fwhm.Select(f => f.HasValue ? (double?)Math.Round(f.Value, 2) : null), stars = detail.Select(d => d.Stars.Count) });
                await File.AppendAllTextAsync(Path.Combine(dir, "manifest.jsonl"), rec + "\n", CancellationToken.None);
            }
            catch (Exception ex) { Log.LogWarning(ex, "Tilt check frame capture failed (run continues)"); }
        }

        var zoneStats = run.State.Zones.Select((z, zi) => z with
        {
            CurrentFwhm = fwhm[zi] is { } f ? Math.Round(f, 2) : null,
            BestFwhm = better[zi] ? Math.Round(fwhm[zi]!.Value, 2) : z.BestFwhm,
            BestPosition = better[zi] ? pos : z.BestPosition,
            PreviewJpegB64 = detail[zi].PreviewJpegB64,
            Stars = detail[zi].Stars,
        }).ToArray();

        // A new list is built so that state objects already handed to onUpdate are never changed
        // afterwards.
        var samples = new List<TiltCheckSample>(run.State.Samples) { new(pos, fwhm.Select(f => f is { } v ? (double?)Math.Round(v, 2) : null).ToArray()) };
        set(s => s with { Zones = zoneStats, Samples = samples, Message = "Measurement recorded." });

        return fwhm;
    }

    /// <summary>
    /// Snap one tilt frame. Dedups against the previous frame by sampled signature: a
    /// repeated preview frame would bias the measurements, so the engine refetches until
    /// it has a fresh exposure or fails loudly instead.
    /// </summary>
    private async Task<(ushort[] px, int width, int height)> ExposeAsync(
        IFrameCaptureService capture, WorkshopRunContext ctx, Run run,
        Action<Func<TiltCheckState, TiltCheckState>> set, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            var (px, w, h) = await capture.SnapAsync(ctx.ControllerId, ctx.TelescopeId, ctx.TelescopeName, ctx.Host, ctx.ApiPort, ExposureMs, ct);
            var sig = FrameSignature(px);
            // The first frame of a run is always accepted, because LastFrameSig starts at 0.
            if (run.LastFrameSig == 0 || sig != run.LastFrameSig)
            {
                run.LastFrameSig = sig;
                return (px, w, h);
            }
            // This allows at most MaxStaleRefetches + 1 = 9 snaps before the run fails. With the
            // 1.5 s pauses that is about 12 s of waiting plus the exposures.
            if (attempt >= MaxStaleRefetches)
                throw new InvalidOperationException(
                    "The controller keeps returning the previous frame, so new measurements would be meaningless. " +
                    "Restart the preview/exposure on the device (or power-cycle it) and run the tilt check again.");
            set(s => s with { Message = $"Preview frame is stale — refetching ({attempt + 1}/{MaxStaleRefetches})…" });
            Log.LogInformation("Tilt check: stale preview frame (attempt {N}) — refetching", attempt + 1);
            await Task.Delay(1500, ct);
        }
    }

    /// <summary>
    /// Minimal FITS image: 2880-byte header block + big-endian 16-bit pixels (unsigned via
    /// BZERO/BSCALE).
    /// </summary>
    private static byte[] WriteFits(ushort[] px, int w, int h, double expSec, int focuserPos)
    {
        var cards = new List<string>
        {
            "SIMPLE  =                    T",
            "BITPIX  =                   16",
            "NAXIS   =                    2",
            $"NAXIS1  = {w,20}",
            $"NAXIS2  = {h,20}",
            "BZERO   =                32768",
            "BSCALE  =                    1",
            $"EXPTIME = {expSec,20:F1}",
            $"FOCUSPOS= {focuserPos,20}",
            "END",
        };
        // The header is padded up to a whole 2880-byte FITS block: 10 cards × 80 = 800 bytes,
        // which rounds up to 2880.
        var hdrLen = ((cards.Count * 80) + 2879) / 2880 * 2880;
        // The pixel data is padded to whole 2880-byte blocks too. A 1000×1000 frame has 2,000,000
        // bytes, which rounds up to 695 blocks = 2,001,600. The long cast stops w*h*2 from
        // overflowing int on large sensors.
        var dataLen = (((long)w * h * 2) + 2879) / 2880 * 2880;
        var buf = new byte[hdrLen + dataLen];
        // Only the header region is filled with spaces. The data padding after the pixels stays
        // zero bytes.
        for (var i = 0; i < hdrLen; i++) buf[i] = 32; // spaces (FITS standard padding)
        for (var i = 0; i < cards.Count; i++)
            System.Text.Encoding.ASCII.GetBytes(cards[i].PadRight(80)).CopyTo(buf, i * 80);
        long o = hdrLen;
        // This shifts unsigned pixels into signed 16-bit (0 → -32768, 65535 → 32767) and writes
        // them big-endian. BZERO = 32768 in the header shifts them back when the file is read.
        foreach (var v in px) { var s = (short)(v - 32768); buf[o++] = (byte)(s >> 8); buf[o++] = (byte)s; }
        return buf;
    }

    /// <summary>
    /// Sampled signature (FNV-1a over every Nth sample) used to detect a repeated preview
    /// frame. Never returns 0.
    /// </summary>
    private static ulong FrameSignature(ushort[] px)
    {
        ulong h = 14695981039346656037UL;
        // Roughly 4096 pixels are hashed whatever the frame size. A 4,000,000-pixel frame uses a
        // step of 976. Frames smaller than 4096 pixels hash every pixel.
        int step = Math.Max(1, px.Length / 4096);
        for (int i = 0; i < px.Length; i += step)
        {
            h ^= px[i];
            h *= 1099511628211UL;
        }
        // Zero is kept as the "no previous frame yet" marker that ExposeAsync checks, so a real
        // hash of 0 is mapped to 1.
        return h == 0 ? 1UL : h;
    }

    private sealed class Run
    {
        public CancellationTokenSource Cts = new();
        public TiltCheckState State = null!;
        public string? CaptureDir;     // best-effort raw-frame capture folder (null = off)
        public int FrameIdx;
        public ulong LastFrameSig;     // dedup: skip repeated preview frames
        public double?[]? BestFwhmRaw; // run-wide RAW best per zone (ZoneFocusMeasure.ZoneNames order)
    }
}
