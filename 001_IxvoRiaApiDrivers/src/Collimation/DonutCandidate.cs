namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Ring geometry extracted from a donut: the faint and bright peaks, the
/// angle of the asymmetry and its error.
/// </summary>
public sealed record RingBreakInfo(
    double FaintPeak,
    double BrightPeak,
    double AngleDegrees,
    double Error);

/// <summary>
/// One donut candidate found during analysis: its bounding box, whether it
/// passed, the reason it was rejected, and its measurement, ring break and fit.
/// </summary>
public sealed record DonutCandidate(
    int X,
    int Y,
    int W,
    int H,
    bool Valid,
    string? RejectReason,
    CollimationMeasurement? Measurement,
    RingBreakInfo? Break = null,
    DonutFit? Fit = null);

/// <summary>The full donut-analysis result.</summary>
public sealed record DonutAnalysis(
    CollimationMeasurement? Measurement,
    string? FailureReason,
    IReadOnlyList<DonutCandidate> Candidates,
    DonutCandidate? Chosen,
    DonutCandidate? CropTarget,
    FieldLinesInfo? FieldLines = null);
