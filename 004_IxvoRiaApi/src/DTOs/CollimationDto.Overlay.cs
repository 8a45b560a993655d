/*
 * Immutable positional records carry overlay geometry as coordinates, radii, segments and
 * rectangles, with value-based equality.
 */
namespace IxvoRia.Api.DTOs;

public record CollimationStarFitDto(double OuterX, double OuterY, double OuterRx, double OuterRy, double InnerX, double InnerY, double InnerRx, double InnerRy);

public record CollimationFieldLineDto(double X1, double Y1, double X2, double Y2, double Sx, double Sy);

public record CollimationFieldPointDto(double X, double Y);

/// <summary>
/// Reason is optional and defaults to null, so callers can omit it.
/// </summary>
public record CollimationPreviewBoxDto(double X, double Y, double W, double H, bool Chosen, bool Valid, bool Evaluated, string? Reason = null);

public record CollimationPreviewZoneDto(double X, double Y, double W, double H);
