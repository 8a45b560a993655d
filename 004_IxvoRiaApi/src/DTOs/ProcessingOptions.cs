/*
 * Gathers settings for individual processing steps into one immutable record, with each step's
 * options carried by its own separate nullable type.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Every parameter defaults to null, so a caller may pass any subset by name; BlurXTerminator and
/// NoiseXTerminator share one options type.
/// </summary>
public record ProcessingOptions(
    BackgroundExtractionOptions? BackgroundExtraction = null,
    DenoiseOptions? Denoise = null,
    StretchOptions? Stretch = null,
    ScnrOptions? Scnr = null,
    SaturationOptions? Saturation = null,
    ColorCalibrationOptions? ColorCalibration = null,
    UnclipStarsOptions? UnclipStars = null,
    GraxpertBackgroundExtractionOptions? GraxpertBackgroundExtraction = null,
    CropOptions? Crop = null,
    RcAstroToolOptions? BlurXTerminator = null,
    RcAstroToolOptions? NoiseXTerminator = null,
    SkyBackgroundNormalizationOptions? SkyBackgroundNormalization = null,
    HighlightProtectionOptions? HighlightProtection = null,
    BlackPointOptions? BlackPoint = null,
    Rotate180Options? Rotate180 = null,
    DustLaneOptions? DustLanes = null);
