namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>One focus probe: a stepper position and the half-flux radius measured there.</summary>
public sealed record FocusSample(int Position, double Hfr);
