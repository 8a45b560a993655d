namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// The camera rotation a Project target requires, compared on the circle: 359.5° and 0.3° are
/// 0.8° apart.
/// </summary>
public static class ProjectCameraRotationConstraint
{
    /// <summary>Largest difference, in degrees, that still counts as aligned.</summary>
    public const double ToleranceDegrees = 1.0;

    /// <summary>The shorter way round between the two angles, 0 to 180 degrees.</summary>
    public static double Difference(double measuredDegrees, double requiredDegrees)
    {
        var difference = Math.Abs(measuredDegrees - requiredDegrees) % 360.0;
        return difference > 180.0 ? 360.0 - difference : difference;
    }

    public static bool Matches(double measuredDegrees, double requiredDegrees)
        => Difference(measuredDegrees, requiredDegrees) <= ToleranceDegrees;
}
