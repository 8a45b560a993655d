namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Telescope settings subset to echo back into the NINA astrometry endpoints.
/// FocalLength is needed by the solve/sync endpoints to compute plate scale.
/// </summary>
public sealed record NinaTelescopeSettings(
    double FocalLength);

/// <summary>Plate-solve-specific settings (binning + optional exposure time).</summary>
public sealed record NinaPlateSolveSettings(
    int Binning,
    double ExposureTime = 0d);

/// <summary>Observer location settings.</summary>
public sealed record NinaAstrometrySettings(
    double Latitude,
    double Longitude,
    double Elevation);

/// <summary>
/// Subset of camera info consumed by the operator-facing API: exposure state,
/// sensor geometry, gain, temperature and cooler status.
/// </summary>
public sealed record NinaCameraInfo(
    bool IsExposing,
    string? CameraState,
    int XSize,
    int YSize,
    double PixelSize,
    int Gain,
    double Temperature,
    string? SensorType,
    bool Connected,
    string? Name,
    string? DisplayName,
    bool CoolerOn = false,
    double TemperatureSetPoint = 0d,
    double CoolerPower = 0d);

/// <summary>
/// One row from the `graphstats` array.
/// </summary>
public sealed record NinaGuideStep(
    long Id,
    double RADistanceRaw,
    int RADuration,
    double DECDistanceRaw,
    int DECDuration,
    string? Dither);
