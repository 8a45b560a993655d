/*
 * Field of view width and height in degrees, with the optics, sensor and camera details it belongs
 * to; rotation may be null.
 */
namespace IxvoRia.Api.DTOs;

public record TelescopeFieldOfViewDto(
    double WidthDegrees,
    double HeightDegrees,
    double FocalLengthMm,
    double PixelSizeMicrons,
    int SensorWidthPx,
    int SensorHeightPx,
    string CameraModel,
    double? CameraRotationDegrees);
