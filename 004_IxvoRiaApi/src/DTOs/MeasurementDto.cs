namespace IxvoRia.Api.DTOs;

/// <summary>
/// One focuser position paired with the HFR measured there — a focus trace sample.
/// A series of these (position, HFR) pairs forms the V-curve shown in the gallery.
/// </summary>
public record FocusSampleDto(int Position, double Hfr);

/// <summary>
/// A completed collimation cycle: how far the optical axis had drifted from the chip
/// centre (<paramref name="Error"/> px, <paramref name="AngleDegrees"/>), the star's HFR at
/// that frame (<paramref name="Hfr"/>), how the star centre was found (<paramref name="Method"/>:
/// <c>"shadow"</c> = shadow centroid, <c>"cog"</c> = Gaussian CoG), and — for shadow — its
/// measurement σ in pixels (<paramref name="Sigma"/>, null on the CoG path).
/// </summary>
public record CollimationMeasurementDto(double Error, double AngleDegrees, double Hfr,
    string Method = "shadow", double? Sigma = null);

/// <summary>
/// How to turn a collimation knob to cancel drift: which <paramref name="Screw"/>,
/// how much (<paramref name="Turns"/> of a full turn), and in which direction
/// (<paramref name="Clockwise"/>).
/// </summary>
public record CollimationInstructionDto(int Screw, double Turns, bool Clockwise);
