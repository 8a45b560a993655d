/*
 * Total polar alignment error in arcminutes; azimuth and altitude parts are optional.
 */
namespace IxvoRia.Api.Drivers.Sequencing;

public sealed record PolarAlignmentMeasurement(
    double TotalErrorArcminutes,
    double? AzimuthErrorArcminutes = null,
    double? AltitudeErrorArcminutes = null);
