namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// What a focus run found: the best position, its half-flux radius, and every sample measured.
/// </summary>
public sealed record AutofocusResult(int BestFocusPosition, double BestHfr, IReadOnlyList<FocusSample> Samples);
