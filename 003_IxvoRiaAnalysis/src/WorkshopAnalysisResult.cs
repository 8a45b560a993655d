/*
 * Records that carry one workshop analysis: per-check verdicts with optional fix and value,
 * pass/warn/fail totals, star counts, optional plate scale, base64 preview and elapsed seconds.
 */
using System.Collections.Generic;

namespace IxvoRia.Analysis;

public record WorkshopCheck(string Id, string Name, string Verdict, string Finding,
    string? Fix = null, string? Value = null);

public record WorkshopSummary(int Pass, int Warn, int Fail);

public record WorkshopAnalysisResult(List<string> Rig, List<string> FrameChips,
    int StarsDetected, int StarsMeasured, double? ScaleArcsecPerPx,
    List<WorkshopCheck> Checks, WorkshopSummary Summary,
    string? PreviewJpegB64, double ElapsedSec);
