namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>Subpixel donut geometry — the outer ring and the shadow of the secondary.</summary>
public sealed record DonutFit(double OuterCx, double OuterCy, double OuterR,
    double InnerCx, double InnerCy, double InnerR,
    double Error,              // offset of the inner center from the outer one, as a fraction of the outer radius
    double AngleDegrees,       // direction of that offset, 0..360°, y axis pointing up
    double Sigma,              // uncertainty of Error, fraction of R
    int OuterSpokes, int InnerSpokes, double FitRms,
    bool Saturated);
