using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using IxvoRia.Analysis;

namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Field/backfocus check. Detects the <b>field astigmatism</b> that a wrong backfocus leaves behind by
/// sweeping the focuser across focus around the autofocus position and measuring the field elongation
/// <c>b</c> at each step. The tangential peak (max b) and the sagittal peak (min b) give the magnitude
/// (peak-to-peak b), and their order along the focuser travel gives a provisional direction.
///
/// Phases: autofocus → prime (move below the low end, then up to it) → sweeping (low → high) →
/// done (returns to the autofocus position). Cancellable.
/// </summary>
public sealed class BackfocusCheckEngine
{
    private readonly ILogger _log;
    private const int ExposureMs = 5000;
    private const int SlowStep = 10;
    private const int SweepHalfSteps = 12; // ±12 steps of SlowStep around the autofocus position
    private const int BacklashPrime = 60;  // move past the low end before ramping up to it, so the focuser
                                           // approaches low from a consistent direction
    private const int MaxStaleRefetches = 8; // how many refetches to spend on a repeated frame before giving up
    // Below this peak-to-peak b the backfocus is considered nailed.
    private const double NailedAmplitude = 0.12;
    // At or above this peak-to-peak b the astigmatism is reported as significant.
    private const double SignificantAmplitude = 0.35;

    /// <summary>
    /// This value is not read by the shown code; the direction rule lives in BuildResult.
    /// </summary>
    private const bool SagInsideMeansTooLong = true;

    private readonly ConcurrentDictionary<Guid, Run> _runs;
    private readonly object _startLock = new();

    private sealed class Run
    {
        // Replaced via `with` expressions, so a poller's GetState() observes a coherent snapshot.
        public BackfocusCheckState State = null!;
        public CancellationTokenSource Cts = new();
        /// <summary>Non-null when this run also dumps every raw frame to a timestamped dir under this
        /// root, for later offline re-analysis.</summary>
        public string? CaptureDir;
        public int FrameIdx;
        /// <summary>FNV-1a signature of the last frame accepted in this run. 0 means no frame yet, so the
        /// first snap is always accepted as fresh.</summary>
        public ulong LastFrameSig;
    }

    public BackfocusCheckEngine(ILogger log)
    {
        _log = log;
        _runs = new ConcurrentDictionary<Guid, Run>();
    }

    public BackfocusCheckState? GetState(Guid telescopeId) =>
        _runs.TryGetValue(telescopeId, out var r) ? r.State : null;

    public bool Cancel(Guid telescopeId)
    {
        if (!_runs.TryGetValue(telescopeId, out var r)) return false;
        r.Cts.Cancel();
        return true;
    }

    public BackfocusCheckState Start(
        WorkshopRunContext ctx, Func<IFocuserOps> createFocuser, IFrameCaptureService capture,
        Action<BackfocusCheckState> onUpdate, string? captureDir = null)
    {
        var run = new Run { CaptureDir = captureDir };
        // Only one run per telescope at a time. A second Start while a run is still active returns
        // that run's state and does not start another.
        lock (_startLock)
        {
            if (!_runs.TryAdd(ctx.TelescopeId, run))
            {
                var existing = _runs[ctx.TelescopeId];
                var ph = existing.State.Phase;
                if (ph is not ("done" or "error" or "cancelled")) return existing.State;
                // Replaces only a finished run, so GetState and Cancel then refer to the new run. The
                // new run gets its own fresh CancellationTokenSource.
                _runs[ctx.TelescopeId] = run;
            }

            run.State = new BackfocusCheckState(ctx.TelescopeId, "autofocus", "Running autofocus…",
                null, null, new List<BackfocusSample>(), null, null);
        }
        onUpdate(run.State);

        // Runs in the background. Start returns at once with the "autofocus" state, and any
        // failure shows up through the Phase and Error fields.
        _ = Task.Run(() => ExecuteAsync(run, ctx, createFocuser, capture, onUpdate));
        return run.State;
    }

    private async Task ExecuteAsync(
        Run run, WorkshopRunContext ctx,
        Func<IFocuserOps> createFocuser, IFrameCaptureService capture,
        Action<BackfocusCheckState> onUpdate)
    {
        void Set(Func<BackfocusCheckState, BackfocusCheckState> mut)
        {
            run.State = mut(run.State);
            onUpdate(run.State);
        }

        var ct = run.Cts.Token;
        IFocuserOps? focuser = null;
        int? afPosition = null;
        try
        {
            // ── Autofocus ──
            focuser = createFocuser();
            var afPos = await focuser.AutofocusAsync(ct);
            afPosition = afPos;

            // Raw-capture dump for offline re-analysis: one timestamped dir per run with a run.json header,
            // then each analysed frame as FITS plus a manifest.jsonl line.
            if (run.CaptureDir is not null)
            {
                // A new subdirectory under the given root is made after autofocus, so each run's
                // frames are kept apart.
                run.CaptureDir = Path.Combine(run.CaptureDir, $"backfocus_{DateTime.UtcNow:yyyyMMdd_HHmmss}");
                Directory.CreateDirectory(run.CaptureDir);
                await File.WriteAllTextAsync(Path.Combine(run.CaptureDir, "run.json"),
                    JsonSerializer.Serialize(new
                    {
                        telescopeId = ctx.TelescopeId, telescopeName = ctx.TelescopeName,
                        afPosition = afPos, exposureMs = ExposureMs, slowStep = SlowStep,
                        sweepHalfSteps = SweepHalfSteps, startedUtc = DateTime.UtcNow,
                    }));
                _log.LogInformation("Backfocus check capturing raw frames to {Dir}", run.CaptureDir);
            }

            // With SweepHalfSteps 12 and SlowStep 10 the sweep covers af−120 to af+120: 25
            // positions, both ends included.
            int low = afPos - SweepHalfSteps * SlowStep;
            int high = afPos + SweepHalfSteps * SlowStep;
            Set(s => s with { Phase = "prep", Message = "Priming the focuser…", FocuserPosition = afPos, StartPosition = afPos });

            // Backlash prime: move BacklashPrime steps below the low end and ramp up to it.
            await focuser.MoveAsync(Math.Max(1, low - BacklashPrime), ct);
            await focuser.MoveAsync(low, ct);

            Set(s => s with { Phase = "sweeping", Message = "Sweeping focus and measuring field elongation…" });

            // ── One-way sweep: low → high in SlowStep steps (approach from the prime direction) ──
            int pos = low;
            while (pos <= high)
            {
                ct.ThrowIfCancellationRequested();
                // The prime already left the focuser at low, so the first point skips the move and
                // the settle delay.
                await MeasureAtAsync(focuser, capture, ctx, run, pos, moveFirst: pos != low, Set, ct);
                pos += SlowStep;
            }

            // ── Interpretation ──
            var result = BuildResult(run.State.Samples, low, high);
            Set(s => s with { Phase = "done", Message = "Backfocus check complete.", Result = result });
        }
        catch (OperationCanceledException)
        {
            Set(s => s with { Phase = "cancelled", Message = "Backfocus check cancelled." });
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Backfocus check failed");
            Set(s => s with { Phase = "error", Message = "Backfocus check failed.", Error = ex.Message });
        }
        finally
        {
            // Returns to the autofocus position even after a cancel or an error.
            // CancellationToken.None is used because the run's token may already be cancelled. A
            // failure here is swallowed so that disposal still runs.
            try { if (afPosition.HasValue && focuser is not null) await focuser.MoveAsync(afPosition.Value, CancellationToken.None); } catch { }
            if (focuser is not null) await focuser.DisposeAsync();
        }
    }

    /// <summary>Interpret the field profile over ±<see cref="SweepHalfSteps"/> steps around the autofocus
    /// focus. The magnitude is the peak-to-peak b between the most tangential and the most sagittal
    /// sample; the direction is provisional and only given when both peaks lie inside the sweep.</summary>
    internal static BackfocusResult BuildResult(IReadOnlyList<BackfocusSample> samples, int low, int high)
    {
        // Frames with no stars are excluded. Fewer than 5 usable frames gives no verdict.
        var valid = samples.Where(s => s.Stars > 0).OrderBy(s => s.Position).ToList();
        if (valid.Count < 5)
            return new BackfocusResult(0, 0, 0, 0, 0, "significant", "none", false,
                "Too few frames had enough stars to measure — try a richer star field or a longer exposure.");

        var talley = valid.MaxBy(s => s.B)!;                       // most tangential
        var salley = valid.MinBy(s => s.B)!;                       // most sagittal
        var sharpest = valid.MinBy(s => s.Fwhm)!;
        // This is never negative, because the maximum b is at least the minimum b. For example,
        // 0.41 − 0.05 gives 0.36, which counts as "significant".
        double amp = talley.B - salley.B;
        int foci = Math.Abs(talley.Position - salley.Position);

        if (amp < NailedAmplitude)
            return new BackfocusResult(talley.Position, salley.Position, sharpest.Position, foci,
                Math.Round(amp, 3), "nailed", "none", true,
                $"No measurable field astigmatism (peak-to-peak b {amp:F3}) — the backfocus is at or very near the optimum. Lock it.");

        // The bounds are strict: a peak exactly at low or high may lie beyond the sweep, so no
        // direction is given for it.
        bool inRange = talley.Position > low && talley.Position < high && salley.Position > low && salley.Position < high;
        string sev = amp >= SignificantAmplitude ? "significant" : "slight";

        // Tangential peak below the sagittal peak reads as too long (remove spacing), otherwise too short.
        bool sawToward = talley.Position < salley.Position;
        string rec = sawToward ? "remove" : "add";
        string interp;
        if (!inRange)
        {
            interp = $"Astigmatism present (peak-to-peak b {amp:F2}) but a focus ran off the end of the sweep — widen the range and re-run for a reliable direction; the magnitude is real.";
        }
        else
        {
            interp = $"Field astigmatism detected (peak-to-peak b {amp:F2}, foci {foci} EAF steps apart) — the spacing is off. " +
                     $"Provisional: {(sawToward ? "too LONG — remove" : "too SHORT — add")} spacing, then re-check and watch the split shrink.";
        }

        return new BackfocusResult(
            talley.Position, salley.Position, sharpest.Position, foci,
            Math.Round(amp, 3), sev, inRange ? rec : "none", false, interp);
    }

    /// <summary>One measurement point: move (if asked), settle, expose, analyse the field elongations.
    /// Records a sample; on insufficient stars the sample has stars=0 and is skipped by the interpreter.</summary>
    private async Task MeasureAtAsync(
        IFocuserOps focuser, IFrameCaptureService capture, WorkshopRunContext ctx, Run run,
        int pos, bool moveFirst, Action<Func<BackfocusCheckState, BackfocusCheckState>> set, CancellationToken ct)
    {
        if (moveFirst)
        {
            await focuser.MoveAsync(pos, ct);
            // Settle before exposing.
            await Task.Delay(700, ct);
        }

        set(s => s with { FocuserPosition = pos, Message = "Taking a measurement exposure…" });
        var (px, w, h) = await ExposeAsync(capture, ctx, run, set, ct);

        var m = FrameAnalysis.MeasureFieldB(px, w, h);
        var sample = m is { } x
            ? new BackfocusSample(pos, Math.Round(x.Item1, 4), Math.Round(x.Item2, 2), x.Item3)
            : new BackfocusSample(pos, 0, 0, 0);

        if (run.CaptureDir is not null)
        {
            try
            {
                // The frame index only grows when a dump is attempted, so the file numbers follow
                // the order of the measurements.
                var idx = run.FrameIdx++;
                var name = $"frame_{idx:D3}_pos{pos}.fits";
                await File.WriteAllBytesAsync(Path.Combine(run.CaptureDir, name),
                    WriteFits(px, w, h, ExposureMs / 1000.0, pos), CancellationToken.None);
                var manifestLine = JsonSerializer.Serialize(new
                {
                    idx, file = name, focuserPos = pos, b = sample.B, fwhm = sample.Fwhm, stars = sample.Stars,
                });
                await File.AppendAllTextAsync(Path.Combine(run.CaptureDir, "manifest.jsonl"),
                    manifestLine + "\n", CancellationToken.None);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Backfocus frame capture failed (run continues)"); }
        }

        set(s => s with { Samples = new List<BackfocusSample>(s.Samples) { sample },
            Message = sample.Stars > 0 ? "Measurement recorded." : "Frame had too few stars — skipped." });
    }

    /// <summary>Snap a frame and make sure it is not the previous frame served again: a repeated frame
    /// signature is refetched up to <see cref="MaxStaleRefetches"/> times before giving up.
    /// Returns the frame with its width and height.</summary>
    private async Task<(ushort[] Pixels, int W, int H)> ExposeAsync(
        IFrameCaptureService capture, WorkshopRunContext ctx, Run run,
        Action<Func<BackfocusCheckState, BackfocusCheckState>> set, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            var (px, w, h) = await capture.SnapAsync(
                ctx.ControllerId, ctx.TelescopeId, ctx.TelescopeName, ctx.Host, ctx.ApiPort, ExposureMs, ct);
            var sig = FrameSignature(px);
            // A repeated signature means the controller served the same frame again. The first
            // frame of a run is always accepted.
            if (run.LastFrameSig == 0UL || sig != run.LastFrameSig)
            {
                run.LastFrameSig = sig;
                return (px, w, h);
            }
            // Gives up after MaxStaleRefetches refetches, so at most 9 snaps per measurement.
            if (attempt >= MaxStaleRefetches)
                throw new InvalidOperationException(
                    "The controller keeps returning the previous frame, so new measurements would " +
                    "be meaningless. Restart the preview/exposure on the device (or power-cycle it) " +
                    "and run the backfocus check again.");
            set(s => s with { Message = $"Preview frame is stale — refetching ({attempt + 1}/{MaxStaleRefetches})…" });
            _log.LogInformation("Backfocus check: stale preview frame (attempt {N}) — refetching", attempt + 1);
            // Waits before refetching so the controller has time to produce a new frame.
            // Cancellation ends the wait.
            await Task.Delay(1500, ct);
        }
    }

    /// <summary>Minimal single-HDU FITS primary (16-bit int pixels, unsigned via BZERO=32768) for the
    /// backfocus raw-capture dump.</summary>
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
            string.Create(CultureInfo.InvariantCulture, $"EXPTIME = {expSec,20:F1}"),
            $"FOCUSPOS= {focuserPos,20}",
            "END",
        };
        // FITS headers are written as 80-byte cards in 2880-byte blocks; with 11 cards (880 bytes)
        // this rounds up to one 2880-byte block.
        int hdrLen = (cards.Count * 80 + 2879) / 2880 * 2880;
        // Two bytes per pixel, padded to the next 2880-byte block; for example a 100×100 frame is
        // 20000 bytes and pads to 20160. The long cast keeps w*h*2 from overflowing int on large
        // sensors.
        long dataLen = ((long)w * h * 2 + 2879) / 2880 * 2880;
        var output = new byte[hdrLen + dataLen];
        // Unused header space after END must be ASCII spaces, not zero bytes.
        for (int i = 0; i < hdrLen; i++) output[i] = (byte)' ';
        for (int i = 0; i < cards.Count; i++)
            System.Text.Encoding.ASCII.GetBytes(cards[i].PadRight(80)).CopyTo(output, i * 80);
        long off = hdrLen;
        // FITS stores big-endian signed 16-bit values, so each pixel is shifted by -32768 (0
        // becomes -32768, 65535 becomes 32767), and BZERO=32768 restores it on read. The data
        // padding after the last pixel stays zero.
        foreach (var v in px) { var signed = (short)(v - 32768); output[off++] = (byte)(signed >> 8); output[off++] = (byte)signed; }
        return output;
    }

    /// <summary>FNV-1a signature over a strided sample of the pixels. Identical signatures mean the
    /// controller served the same frame again.</summary>
    private static ulong FrameSignature(ushort[] px)
    {
        const ulong Offset = 14695981039346656037UL, Prime = 1099511628211UL;
        ulong sig = Offset;
        // Hashes about 4096 evenly spaced pixels whatever the sensor size; for 8,000,000 pixels
        // the step is 1953. Frames shorter than 4096 pixels use every pixel.
        var step = Math.Max(1, px.Length / 4096);
        for (int i = 0; i < px.Length; i += step) { sig ^= px[i]; sig *= Prime; }
        // A real hash of 0 would look like "no frame yet" and let a repeated frame through, so it
        // is remapped to 1.
        return sig == 0 ? 1UL : sig; // 0 is the sentinel for "no frame seen yet in this run"
    }
}
