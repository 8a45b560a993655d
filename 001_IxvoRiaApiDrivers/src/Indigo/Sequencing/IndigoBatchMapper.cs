using IxvoRia.Api.Services;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// Maps the imager agent's batch property (<c>AGENT_IMAGER_BATCH</c>), its
/// progress report (<c>AGENT_IMAGER_STATS</c>), its process and pause switches
/// (<c>AGENT_IMAGER_PROCESS</c>/<c>AGENT_IMAGER_PAUSE</c>) and the frame's type
/// switches (<c>CCD_FRAME_TYPE</c>) onto IxvoRia's
/// <see cref="AutorunSnapshot"/>, so the UI renders plan and autorun progress
/// identically.
///
/// The agent reports no per-frame exposure progress, so
/// <see cref="AutorunSnapshot.ExposureCurrent"/>/<see cref="AutorunSnapshot.ExposureTotal"/>
/// stay zero and the frame counters carry the whole progress. The mapper is a
/// pure function over the current property snapshots.
/// </summary>
public static class IndigoBatchMapper
{
    /// <summary>
    /// The autorun state from the property vectors, or <c>null</c> when
    /// <paramref name="process"/> has not arrived yet. A vector whose state is
    /// <see cref="IndigoState.Busy"/> means the agent is exposing;
    /// <paramref name="stats"/> carries live progress and takes precedence
    /// over <paramref name="batch"/>'s requested count. While
    /// <paramref name="pause"/>'s <c>PAUSE</c> switch is on, the phase is
    /// reported as frame complete.
    ///
    /// <para><paramref name="frameType"/> supplies the frame-type label
    /// (<see cref="AutorunSnapshot.ImageType"/>). Without the vector it falls
    /// back to light.</para>
    /// </summary>
    public static AutorunSnapshot? Map(
        IndigoPropertyVector? batch,
        IndigoPropertyVector? stats,
        IndigoPropertyVector? process,
        IndigoPropertyVector? pause = null,
        IndigoPropertyVector? frameType = null)
    {
        // Null only before AGENT_IMAGER_PROCESS has arrived; once it is seen, an idle snapshot is
        // returned instead.
        if (process is null)
        {
            return null;
        }

        var running = process.State == IndigoState.Busy;
        var paused = pause?["PAUSE"]?.AsSwitch() == true;
        // Stats values are numbers cast to int, so fractional values are truncated; any missing
        // item counts as zero.
        var current = (int?)stats?["FRAME"]?.AsNumber() ?? 0;
        var total = (int?)stats?["FRAMES"]?.AsNumber() ?? 0;
        var batchNo = (int?)stats?["BATCH"]?.AsNumber() ?? 0;
        var batches = (int?)stats?["BATCHES"]?.AsNumber() ?? 0;

        // No stats to speak of: idle, but the frame-type label still comes
        // from CCD_FRAME_TYPE.
        if (!running && total == 0)
        {
            return Idle(FrameTypeOf(frameType));
        }

        // Reached only while running, since the idle case returned above.
        if (total == 0)
        {
            // The agent has not reported its run size yet: fall back to the
            // batch file's requested count.
            total = (int?)batch?["COUNT"]?.AsNumber() ?? 0;
        }

        return new AutorunSnapshot(
            IsRunning: running,
            // The process vector's SEQUENCE switch marks a plan run rather
            // than a plain autorun.
            Mode: process["SEQUENCE"]?.AsSwitch() == true ? "plan" : "autorun",
            FrameType: FrameTypeOf(frameType),
            TargetName: null,
            SequenceCurrent: batchNo,
            SequenceTotal: batches,
            FrameCurrent: current,
            FrameTotal: total,
            PlanCurrent: 0, // no per-frame exposure counter in INDIGO
            PlanTotal: 0,
            LastEventState: paused || !running || current >= total
                ? "frame_complete"
                : "frame_start");
    }

    /// <summary>
    /// Estimated seconds until the current batch finishes: the active frame's
    /// remaining exposure plus one (exposure + delay) slot per requested but
    /// unreported frame. Returns <c>null</c> when no batch is running.
    /// </summary>
    public static double? RemainingSeconds(
        IndigoPropertyVector? batch, IndigoPropertyVector? stats, IndigoPropertyVector? process)
    {
        // Any state other than Busy, including a missing process vector, yields no estimate.
        if (process?.State != IndigoState.Busy)
        {
            return null;
        }

        var exposure = stats?["EXPOSURE"]?.AsNumber() ?? 0.0;
        var frame = (int?)stats?["FRAME"]?.AsNumber() ?? 0;
        var total = (int?)stats?["FRAMES"]?.AsNumber() ?? 0;
        // A missing batch exposure or delay counts as zero, so the estimate can fall short rather
        // than fail.
        var slot = (batch?["EXPOSURE"]?.AsNumber() ?? 0.0) + (batch?["DELAY"]?.AsNumber() ?? 0.0);
        // Example: 30 s left on the active frame, 7 of 10 frames reported, 60 s exposure plus 5 s
        // delay gives 30 + 3 × 65 = 225 s.
        return exposure + Math.Max(0, total - frame) * slot;
    }

    private static AutorunSnapshot Idle(string imageType) => new(
        IsRunning: false,
        Mode: "autorun",
        FrameType: imageType,
        TargetName: null,
        SequenceCurrent: 0,
        SequenceTotal: 0,
        FrameCurrent: 0,
        FrameTotal: 0,
        PlanCurrent: 0,
        PlanTotal: 0,
        LastEventState: "frame_complete");

    /// <summary>
    /// The frame-type label for the switch that is on in
    /// <c>CCD_FRAME_TYPE</c>.
    /// </summary>
    private static string FrameTypeOf(IndigoPropertyVector? frameType)
    {
        if (frameType is null)
        {
            return "light";
        }

        // The first switch that is on decides the label; items after it are not looked at.
        foreach (var (item, switched) in frameType.Items)
        {
            if (!switched.AsSwitch())
            {
                continue;
            }

            return item switch
            {
                "BIAS" => "bias",
                "DARK" => "dark",
                "FLAT" or "DARKFLAT" => "flat",
                _ => "light",
            };
        }

        // With no switch on, or an unrecognised item, the label defaults to light.
        return "light";
    }
}
