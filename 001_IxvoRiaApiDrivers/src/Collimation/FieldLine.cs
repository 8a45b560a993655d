namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// A linear feature detected in the background field, given by two endpoints
/// (<see cref="X1"/>, <see cref="Y1"/>) and (<see cref="X2"/>, <see cref="Y2"/>)
/// and a direction (<see cref="Sx"/>, <see cref="Sy"/>).
/// </summary>
public sealed record FieldLine(double X1, double Y1, double X2, double Y2, double Sx, double Sy);

/// <summary>
/// Aggregate field-line result: the detected lines and a reference point
/// (<see cref="Ix"/>, <see cref="Iy"/>).
/// </summary>
public sealed record FieldLinesInfo(IReadOnlyList<FieldLine> Lines, double Ix, double Iy);
