namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Server-side fine centering over NUDGE. Measure the star, command one step along the measured
/// axis response that points most nearly at the frame centre, re-measure, and repeat until the
/// star is within the target radius. NUDGE and the centroid are all local software.
/// </summary>
/// <remarks>
/// The mount speed is MEASURED, not assumed: the axis response is calibrated within the cap, and
/// the calibration moves count towards the move budget, so no move demanded of the scope is ever
/// un-instrumented.
/// </remarks>
public static class StarCentering
{
    /// <summary>Default target fraction for a centering move.</summary>
    public const double GoalFraction = 1.0 / 3.0;

    /// <summary>Cap on how long a single direction is jogged — after 3 s without an effect the mount is broken, not slow.</summary>
    private const int ProbeMaxTapMs = 3000;

    /// <summary>Geometric escalation factor for the startup probe.</summary>
    private const int ProbeEscalation = 3;

    /// <summary>Safe-tap target as a fraction of the cap (the slew speed is unknown, so land well inside it).</summary>
    private const double SafeTapFraction = 0.6;

    /// <summary>
    /// Run the centering loop. Pure orchestration over three delegates, so the sequence is
    /// unit-testable without a mount, a driver, or an image.
    /// </summary>
    public static async Task<CenteringResult> RunAsync(
        Func<Task<StarShot?>> locate,
        Func<MoveDirection, int, Task<bool>> nudge,
        Action<double, double>? onProgress,
        int maxMoves,
        int tapMs,
        double maxTapFraction,
        double targetFraction,
        double zoneFraction,
        CenteringCalibration? calibration = null)
    {
        var first = await locate();
        // A null first shot means no star was found before any move, so zero moves are reported.
        if (first is null) return new CenteringResult(CenteringOutcome.StarLost, 0, 0, 0, calibration);
        var frameCx = first.Width / 2.0;
        var frameCy = first.Height / 2.0;
        // Example: target 1/3, zone 0.5, a 600x400 frame gives a target radius of 1/3 * 0.5 * 400
        // ≈ 66.7 px.
        var targetR = targetFraction * zoneFraction * Math.Min(first.Width, first.Height);
        var maxTapPx = maxTapFraction * Math.Min(first.Width, first.Height);
        // Already inside the target radius returns before any calibration, so a centred star never
        // moves the mount.
        if (Offset(first) <= targetR)
            return new CenteringResult(CenteringOutcome.AlreadyCentred, Offset(first), targetR, 0, calibration);

        var moves = 0;
        double nx = 0, ny = 0, ex = 0, ey = 0;
        StarShot current;
        // EITHER the calibration we keep from the last session (resume without re-waking the mount),
        // OR measure a fresh one.
        if (calibration is not null)
        {
            var c = calibration;
            (nx, ny, ex, ey) = (c.Nx, c.Ny, c.Ex, c.Ey);
            // A stored TapMs of zero (the record default) keeps the caller's tap.
            if (c.TapMs > 0) tapMs = c.TapMs;
            current = first;
        }
        else
        {
            // The mount's slew speed is not known upfront, and a fixed tap can do NOTHING — a short
            // tap of a slow stage shows no measurable change.
            // Instead: tap North, then East, and if the star did not measurably shift, tap again with a
            // LONGER tap (geometric escalation) until it does, up to a hard cap, and only then give up.
            // A drift for the calibration tap must dominate the MEASUREMENT noise or the recentre step
            // is a sub-noise diagonal. 0.5% of the frame is well above that, while staying a small
            // fraction of the safe disc.
            var minResp = 0.005 * Math.Min(first.Width, first.Height);
            var probeMs = tapMs;
            var baseline = first;
            while (true)
            {
                var beforeN = baseline;
                // A failed North or East nudge ends the run.
                if (!await nudge(MoveDirection.North, probeMs)) return new CenteringResult(CenteringOutcome.MountUnavailable, Offset(baseline), targetR, moves, null);
                moves++;
                var afterN = await locate();
                if (afterN is null) return new CenteringResult(CenteringOutcome.StarLost, Offset(beforeN), targetR, moves, null);
                // Each response is measured from the shot just before its own tap, so East is
                // measured from the post-North position.
                nx = afterN.Cx - beforeN.Cx; ny = afterN.Cy - beforeN.Cy;
                // A shift that escapes the safety cap means the tap is too long for this mount's speed.
                if (Math.Sqrt(nx * nx + ny * ny) > maxTapPx)
                    return new CenteringResult(CenteringOutcome.MountTooFast, Offset(afterN), targetR, moves, null);

                if (!await nudge(MoveDirection.East, probeMs)) return new CenteringResult(CenteringOutcome.MountUnavailable, Offset(afterN), targetR, moves, null);
                moves++;
                var afterE = await locate();
                if (afterE is null) return new CenteringResult(CenteringOutcome.StarLost, Offset(afterN), targetR, moves, null);
                ex = afterE.Cx - afterN.Cx; ey = afterE.Cy - afterN.Cy;
                if (Math.Sqrt(ex * ex + ey * ey) > maxTapPx)
                    return new CenteringResult(CenteringOutcome.MountTooFast, Offset(afterE), targetR, moves, null);

                // One responding axis is enough; the other may still be zero and is skipped when
                // picking a step direction.
                var responded = Math.Sqrt(nx * nx + ny * ny) >= minResp || Math.Sqrt(ex * ex + ey * ey) >= minResp;
                if (responded) { current = afterE; break; }
                // Escalation stops only after a probe at the cap itself has failed to move the
                // star.
                if (probeMs >= ProbeMaxTapMs)
                    return new CenteringResult(CenteringOutcome.MountUnresponsive, Offset(afterE), targetR, moves, null);
                // Example: a 200 ms tap escalates 200, 600, 1800, then 3000 (clamped), then gives
                // up.
                probeMs = Math.Min(probeMs * ProbeEscalation, ProbeMaxTapMs);
                baseline = afterE;
            }
            // The tap is stored alongside the responses, since they were measured at this tap
            // length and scale with it.
            tapMs = probeMs; // the tap that was PROVEN to move this mount — persisted for resume
        }
        // Reported upward so the caller can persist it: the next centering must resume from the
        // SAME axis response, not spend a move re-deriving what this one already paid for.
        var learned = new CenteringCalibration(nx, ny, ex, ey, tapMs);
        var stall = 0;
        var prevOffset = Offset(current);
        // Calibration moves already count towards maxMoves, so a run may end here with no
        // centering step taken.
        while (Offset(current) > targetR && moves < maxMoves)
        {
            var dx = frameCx - current.Cx; var dy = frameCy - current.Cy;
            var mag = Math.Sqrt(dx * dx + dy * dy);
            // A star on the exact centre pixel would give no direction; stop rather than divide by
            // zero.
            if (mag < 1e-6) break;
            // The axis direction whose measured response points most nearly at the frame centre (cos sim).
            var best = MoveDirection.North; var bestCos = double.NegativeInfinity;
            var bestAx = 0.0;
            foreach (var (dir, ax, ay) in Directions())
            {
                var am = Math.Sqrt(ax * ax + ay * ay);
                if (am < 1e-6) continue;
                var cos = (ax * dx + ay * dy) / (am * mag);
                if (cos > bestCos) { bestCos = cos; best = dir; bestAx = am; }
            }
            // Length the tap so the MEASURED shift along the step is about the needed distance,
            // capped at the safe tap and never shorter than the base tap.
            var stepLen = Math.Max(0, bestCos) * mag;
            var thisTap = tapMs;
            if (bestAx > 1e-6)
            {
                var safeShift = SafeTapFraction * maxTapPx;
                // Tap scales linearly with the wanted shift: needing 30 px from a 10 px response
                // at 500 ms gives 1500 ms.
                var desired = tapMs * (Math.Min(stepLen, safeShift) / bestAx);
                // The upper bound is the tap expected to produce the safe shift, but never below
                // the base tap, so Clamp's min never exceeds its max.
                var floor = Math.Max(tapMs, tapMs * (safeShift / bestAx));
                thisTap = (int)Math.Round(Math.Clamp(desired, tapMs, floor));
            }
            if (!await nudge(best, thisTap)) return new CenteringResult(CenteringOutcome.MountUnavailable, Offset(current), targetR, moves, learned);
            moves++;
            var after = await locate();
            if (after is null) return new CenteringResult(CenteringOutcome.StarLost, Offset(current), targetR, moves, learned);
            // Stop: a step that moves the star further than the safety cap means the mount is too fast.
            var moved = Math.Sqrt((after.Cx - current.Cx) * (after.Cx - current.Cx) + (after.Cy - current.Cy) * (after.Cy - current.Cy));
            if (moved > maxTapPx)
                return new CenteringResult(CenteringOutcome.MountTooFast, Offset(after), targetR, moves, learned);
            current = after;
            onProgress?.Invoke(Offset(current), targetR);
            // End on a measured no-progress run: three moves in a row that gain less than a pixel.
            var off = Offset(current);
            // A move counts as a stall unless it reduces the offset by more than one pixel; any
            // real gain resets the count.
            stall = off >= prevOffset - 1.0 ? stall + 1 : 0;
            prevOffset = off;
            if (stall >= 3) break;
        }

        // A stall or a zero-offset break also reports NotConverged when the star is still outside the
        // target.
        return new CenteringResult(Offset(current) <= targetR ? CenteringOutcome.Centred : CenteringOutcome.NotConverged,
            Offset(current), targetR, moves, learned);

        double Offset(StarShot s) => Math.Sqrt((s.Cx - frameCx) * (s.Cx - frameCx) + (s.Cy - frameCy) * (s.Cy - frameCy));

        (MoveDirection Dir, double Ax, double Ay)[] Directions() =>
        [
            (MoveDirection.North, nx, ny), (MoveDirection.South, -nx, -ny),
            (MoveDirection.East, ex, ey), (MoveDirection.West, -ex, -ey),
        ];
    }
}
