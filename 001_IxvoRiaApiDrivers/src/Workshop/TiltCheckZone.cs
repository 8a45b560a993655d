using IxvoRia.Analysis;

namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Live measurement of one tilt-check zone: current and best FWHM, the focuser position of the
/// best FWHM, an optional JPEG preview (base64) and the stars measured in the zone.
/// </summary>
public record TiltCheckZone(
    string Name, double? CurrentFwhm = null, double? BestFwhm = null, int? BestPosition = null,
    string? PreviewJpegB64 = null, List<ZoneFocusMeasure.ZoneStar>? Stars = null);
