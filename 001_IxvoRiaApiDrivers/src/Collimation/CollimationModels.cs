/*
 * Immutable records carry collimation preview results and adjustment instructions; the frame
 * preview groups full and star images, candidate boxes and optional overlays.
 */
using System.Collections.Generic;

namespace IxvoRia.Api.Drivers.Collimation;

public sealed record CollimationPreviewBox(double X, double Y, double W, double H, bool Chosen, bool Valid, bool Evaluated, string? Reason = null);
public sealed record CollimationPreviewZone(double X, double Y, double W, double H);

/// <summary>
/// Optional members default to null and the raw dimensions to zero, so a preview can be built
/// without raw pixel data.
/// </summary>
public sealed record CollimationFramePreview(
    CollimationPreview Full,
    CollimationPreview Star,
    IReadOnlyList<CollimationPreviewBox> Boxes,
    CollimationPreviewZone? CenterZone = null,
    CollimationPreview? StarBreak = null,
    FieldLinesInfo? FieldLines = null,
    CollimationStarFitOverlay? StarFit = null,
    ushort[]? RawPixels = null,
    int RawWidth = 0,
    int RawHeight = 0);

public sealed record CollimationStarFitOverlay(
    double OuterX, double OuterY, double OuterRx, double OuterRy,
    double InnerX, double InnerY, double InnerRx, double InnerRy);

public sealed record CollimationInstruction(int Screw, double Turns, bool Clockwise);
