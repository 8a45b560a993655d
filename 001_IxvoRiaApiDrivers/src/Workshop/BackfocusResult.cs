namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Final backfocus measurement: sagittal/tangential/best-focus positions,
/// magnitude, and direction with confidence.
/// </summary>
public record BackfocusResult(
    int SagittalPosition,
    int TangentialPosition,
    int BestFocusPosition,
    int SplitSteps,
    double Amplitude,
    string Magnitude,
    string Direction,
    bool DirectionConfident,
    string Verdict
);
