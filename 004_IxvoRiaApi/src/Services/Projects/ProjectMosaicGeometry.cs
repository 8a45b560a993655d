/*
 * Computes sky coordinates for every panel of a rectangular mosaic centred on a target. Generate
 * validates grid size, overlap and frame size, then places panels on a flat grid spaced by the
 * frame size reduced by the overlap. It rotates each grid offset and projects it onto the sphere,
 * giving RA in hours and Dec in degrees. Panels are returned row by row.
 */
namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Row 0 is the top row (north before rotation), and PanelIndex counts from 1.
/// </summary>
public sealed record ProjectMosaicPanelGeometry(
    int PanelIndex,
    int Row,
    int Column,
    double RaHours,
    double DecDegrees);

public static class ProjectMosaicGeometry
{
    public static IReadOnlyList<ProjectMosaicPanelGeometry> Generate(
        double centerRaHours,
        double centerDecDegrees,
        int columns,
        int rows,
        double overlapPercent,
        double frameWidthDegrees,
        double frameHeightDegrees,
        double rotationDegrees)
    {
        // Each dimension must be 1 to 10, which caps the grid at 100 panels.
        if (columns is < 1 or > 10 || rows is < 1 or > 10 || (long)columns * rows > 100)
            throw new ArgumentOutOfRangeException(nameof(columns), "Mosaics support at most 10 by 10 panels.");
        // Overlap must be a finite percentage from 0 to 50.
        if (!double.IsFinite(overlapPercent) || overlapPercent is < 0 or > 50)
            throw new ArgumentOutOfRangeException(nameof(overlapPercent));
        if (!double.IsFinite(frameWidthDegrees) ||
            !double.IsFinite(frameHeightDegrees) ||
            frameWidthDegrees <= 0 || frameHeightDegrees <= 0 ||
            frameWidthDegrees >= 180 || frameHeightDegrees >= 180)
            throw new ArgumentOutOfRangeException(nameof(frameWidthDegrees));

        // With a 1.0° frame width and 20% overlap, the horizontal step is 0.8°.
        var stepX = DegreesToRadians(frameWidthDegrees * (1 - overlapPercent / 100));
        var stepY = DegreesToRadians(frameHeightDegrees * (1 - overlapPercent / 100));
        var rotation = DegreesToRadians(rotationDegrees);
        var centerRa = DegreesToRadians(centerRaHours * 15);
        var centerDec = DegreesToRadians(centerDecDegrees);
        var panels = new List<ProjectMosaicPanelGeometry>(columns * rows);

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Offsets are centred on the grid: 3 columns give -1, 0 and +1 steps, and 2
                // columns give -0.5 and +0.5.
                var xOffset = (column - (columns - 1) / 2.0) * stepX;
                var yOffset = ((rows - 1) / 2.0 - row) * stepY;
                var eastRotated = xOffset * Math.Cos(rotation) - yOffset * Math.Sin(rotation);
                var northRotated = xOffset * Math.Sin(rotation) + yOffset * Math.Cos(rotation);
                // x is negated, so columns run from east to west: column 0 of a 3-wide grid has x
                // = -step and therefore an east offset of +step.
                var eastOffset = -eastRotated;
                var northOffset = northRotated;
                // The offset is turned into an angular distance and a bearing from north. The two
                // statements after this apply the spherical destination-point formulas to get Dec
                // and RA.
                var distance = Math.Sqrt(eastOffset * eastOffset + northOffset * northOffset);
                var bearing = Math.Atan2(eastOffset, northOffset);
                var dec = Math.Asin(
                    Math.Sin(centerDec) * Math.Cos(distance) +
                    Math.Cos(centerDec) * Math.Sin(distance) * Math.Cos(bearing));
                var ra = centerRa + Math.Atan2(
                    Math.Sin(bearing) * Math.Sin(distance) * Math.Cos(centerDec),
                    Math.Cos(distance) - Math.Sin(centerDec) * Math.Sin(dec));
                // Wraps RA into [0, 360); for example, -5° becomes 355° before it is divided by 15
                // to give hours.
                var raDegrees = ((RadiansToDegrees(ra) % 360) + 360) % 360;

                // With 3 columns, row 1 and column 2 give panel index 6.
                panels.Add(new ProjectMosaicPanelGeometry(
                    (row * columns) + column + 1,
                    row,
                    column,
                    raDegrees / 15,
                    RadiansToDegrees(dec)));
            }
        }

        return panels;
    }

    private static double DegreesToRadians(double value) => value * Math.PI / 180;
    private static double RadiansToDegrees(double value) => value * 180 / Math.PI;
}
