namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// A star's centroid and its extent, in pixels.
/// </summary>
public sealed record StarShot(double Cx, double Cy, int Width, int Height);
