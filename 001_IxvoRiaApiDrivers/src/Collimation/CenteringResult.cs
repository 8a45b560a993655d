/*
 * Holds a centering run's outcome, final offset, target radius, moves used and learned
 * calibration.
 */
namespace IxvoRia.Api.Drivers.Collimation;

public sealed record CenteringResult(
    CenteringOutcome Outcome,
    double FinalOffsetPx,
    double TargetPx,
    int Moves,
    CenteringCalibration? Calibration);
