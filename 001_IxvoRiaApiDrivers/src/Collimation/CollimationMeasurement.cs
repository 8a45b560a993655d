namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// What a star test observed, in the units the advisor reasons in.
/// </summary>
public sealed record CollimationMeasurement(double Error, double AngleDegrees, double Hfr,
                                            string Method = "shadow", double? Sigma = null);
