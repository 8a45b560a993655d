/*
 * Record of one guide-star frame: a base64 PNG crop with size and origin, lock position, HFD,
 * optional FWHM, peak level and profile array.
 */
namespace IxvoRia.Api.DTOs;

public record GuideStarUpdateEvent(
    Guid TelescopeId,
    int Frame,
    string PngBase64,
    int Width,
    int Height,
    double HfdPx,
    double? HfdArcsec,
    int PeakAdu,
    double PeakPercent,
    double LockX,
    double LockY,
    int CropOriginX,
    int CropOriginY,
    double? FwhmPx,
    int[] Profile
);
