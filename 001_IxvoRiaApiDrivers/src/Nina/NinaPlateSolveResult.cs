namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Result returned by the NINA plate-solve action.
/// </summary>
/// <param name="Success">
/// True when NINA reports the underlying API request succeeded AND the
/// embedded plate solver returned coordinates. False covers cancellation,
/// no frame, no solvable stars, or a plate-solver-side failure.
/// </param>
/// <param name="Coordinates">
/// Estimated astrometric RA / DEC at the camera reference pixel. Null when
/// the solver failed; populated on success.
/// </param>
public sealed record NinaPlateSolveResult(
    bool Success,
    NinaSolvedCoordinates? Coordinates);

/// <summary>
/// RA / DEC coordinates returned by a NINA plate solve.
/// </summary>
/// <param name="RADegrees">Right ascension in degrees (0-360).</param>
/// <param name="DECDegrees">Declination in degrees (-90 to 90).</param>
public sealed record NinaSolvedCoordinates(
    double RADegrees,
    double DECDegrees);
