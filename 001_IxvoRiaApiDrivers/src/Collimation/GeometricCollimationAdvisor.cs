namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// The geometric collimation advisor. Each run gets an adaptive advisor that picks the screw and
/// direction from the measured offset, learns the rotation between image and screws from each
/// nudge, and sizes the throw from the measured error.
/// </summary>
public sealed class GeometricCollimationAdvisor : ICollimationAdvisor
{
    // Screw number and its position angle in degrees.
    internal static readonly (int Screw, double Angle)[] Screws = [(1, 90), (2, 330), (3, 210)];

    public int ScrewCount => Screws.Length;

    /// <summary>The run's stop tolerance.</summary>
    public double Tolerance => 0.03;

    /// <summary>
    /// A fresh run advisor. One advisor shared across overlapping runs would interleave their
    /// per-run state, so each run gets its own.
    /// </summary>
    public ICollimationRunAdvisor StartRun() => new AdaptiveRunAdvisor(Tolerance);
}

public sealed class AdaptiveRunAdvisor(double tolerance) : ICollimationRunAdvisor
{
    // Throws per round are capped; tighter while the screw-to-image mapping is still unknown.
    public const double MaxTurnsPerRound = 0.5;
    public const double MaxTurnsUncalibrated = 0.25;

    readonly double _tolerance = tolerance;
    double? _rotation;          // learned mapping, degrees
    (double X, double Y)? _lastError;
    CollimationInstruction? _lastInstruction;

    public double? RotationOffset => _rotation;

    public CollimationInstruction? Advise(CollimationMeasurement m)
    {
        var errorAngle = m.AngleDegrees * Math.PI / 180;
        var error = (X: m.Error * Math.Cos(errorAngle), Y: m.Error * Math.Sin(errorAngle));

        // Learn from the previous nudge: how far off the screw's own axis did the image move?
        if (_lastInstruction is not null && _lastError is { } before)
        {
            // Image movement between rounds, in the same units as the error.
            var delta = (X: error.X - before.X, Y: error.Y - before.Y);
            var mag = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            // Moves of 0.02 or less are treated as noise and teach nothing about the rotation.
            if (mag > 0.02)
            {
                var movedAt = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
                // A counter-clockwise turn moves the image the opposite way.
                if (!_lastInstruction.Clockwise) movedAt += 180;
                // The learned rotation is the signed angle from the screw's axis to the observed
                // movement, in the range -180 to 180.
                var mapped = SignedDelta(ScrewAngle(_lastInstruction.Screw), movedAt);
                // Blend (circular mean) so one noisy round cannot overturn a good estimate.
                _rotation = _rotation is null ? mapped : BlendAngles(_rotation.Value, mapped);
            }
        }

        // A small measured scatter raises the stop floor to twice that scatter.
        var stopThreshold = m.Sigma is { } sigma && sigma < 0.1
            ? Math.Max(_tolerance, 2 * sigma)
            : _tolerance;
        // At or below the threshold the run is done, and the last nudge is cleared so the next
        // call does not learn from it.
        if (m.Error <= stopThreshold)
        {
            _lastInstruction = null;
            _lastError = null;
            return null;
        }

        // The image should move opposite the error, e.g. an error at 0 degrees wants movement
        // toward 180.
        var wantedScrew = Math.Atan2(-error.Y, -error.X) * 180 / Math.PI;
        // Until a mapping is learned, assume the image is rotated by 180 degrees.
        var absolute = _rotation ?? 180;
        var screw = GeometricCollimationAdvisor.Screws[0].Screw;
        var clockwise = true;
        var best = double.MaxValue;
        foreach (var (candidateScrew, axisAngle) in GeometricCollimationAdvisor.Screws)
        {
            foreach (var isClockwise in new[] { true, false })
            {
                // Each screw and direction is tried, and the pair whose predicted movement lies
                // closest in angle to the wanted direction wins.
                var candidateAngle = SignedDelta(
                    axisAngle + absolute + (isClockwise ? 0 : 180), wantedScrew);
                if (Math.Abs(candidateAngle) < best)
                {
                    best = Math.Abs(candidateAngle);
                    screw = candidateScrew;
                    clockwise = isClockwise;
                }
            }
        }
        // Proportional throw: half the error, between the finest fraction and the cap.
        var cap = _rotation is null ? MaxTurnsUncalibrated : MaxTurnsPerRound;
        // Example: error 0.4 gives 0.2 turns, which snaps to 0.25 when calibrated and to 0.25
        // under the 0.25 uncalibrated cap; error 0.1 gives 0.05, which snaps to 0.0625.
        var instruction = new CollimationInstruction(screw, SnapTurns(Math.Clamp(m.Error * 0.5,
                                                                                 TurnFractions[^1], cap), cap), clockwise);
        _lastInstruction = instruction;
        _lastError = error;
        return instruction;
    }

    static double ScrewAngle(int screw)
    {
        foreach (var (s, angle) in GeometricCollimationAdvisor.Screws)
            if (s == screw) return angle;
        // An unknown screw falls back to 90 degrees, the angle of screw 1.
        return 90;
    }

    // Knob increments, in turns: far to near. A correction is one of these exactly.
    static readonly double[] TurnFractions = [0.5, 0.25, 0.125, 0.0625];

    // Snap a proposed throw to the nearest knob fraction that still fits the cap.
    static double SnapTurns(double turns, double cap) =>
        TurnFractions.Where(f => f <= cap + 1e-9).DefaultIfEmpty(TurnFractions[^1]).MinBy(f => Math.Abs(f - turns));

    // Circular mean of two mapping estimates (degrees in, degrees out).
    static double BlendAngles(double a, double b)
    {
        var ar = a * Math.PI / 180;
        var br = b * Math.PI / 180;
        // Averaging unit vectors handles wraparound: 350 and 10 blend to 0, not 180.
        return Math.Atan2((Math.Sin(ar) + Math.Sin(br)) / 2, (Math.Cos(ar) + Math.Cos(br)) / 2) * 180 / Math.PI;
    }

    static double Norm360(double a) => ((a % 360) + 360) % 360;
    /// <summary>
    /// Returns b minus a within -180 to 180; e.g. a 350, b 10 gives 20.
    /// </summary>
    static double SignedDelta(double a, double b) { var d = Norm360(b - a); return d > 180 ? d - 360 : d; }
}
