/*
 * Per-photo metadata: filter, exposure range and integration time, camera and optics values, sky
 * coordinates, sensor size, field radius and rotation.
 */
namespace IxvoRia.Api.Models;

public class PhotoMetadata
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PhotoId { get; set; }
    public string? Filter { get; set; }
    /// <summary>
    /// The non-nullable exposure fields read 0 rather than null when unset.
    /// </summary>
    public double MinExposureSeconds { get; set; }
    public double MaxExposureSeconds { get; set; }
    public double IntegrationTimeSeconds { get; set; }
    public int? Gain { get; set; }
    public string? BayerPattern { get; set; }
    public int? FocalLengthMm { get; set; }
    public string? CameraModel { get; set; }
    public double? PixelSizeMicrons { get; set; }
    /// <summary>
    /// Nullable sky position in degrees; null means no position is known.
    /// </summary>
    public double? RaDegrees { get; set; }
    public double? DecDegrees { get; set; }
    public int? SensorWidthPx { get; set; }
    public int? SensorHeightPx { get; set; }
    public double? FovRadiusDegrees { get; set; }
    public double? CameraRotationDegrees { get; set; }

    public Photo? Photo { get; set; }
}
