/*
 * Right ascension in hours, declination in degrees; epoch defaults to J2000.
 */
namespace IxvoRia.Api.Drivers.Sequencing;

public sealed record ObjectCoordinates(
    double RaHours,
    double DecDegrees,
    string Epoch = ObjectCoordinates.J2000)
{
    public const string J2000 = "J2000";
}
