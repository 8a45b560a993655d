/*
 * Immutable records carry request and response data for bucket settings, processed photos and
 * photo processing from a stack, plus option records whose parameters take defaults when left out.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record UpdateBucketSettingsRequest(
    bool IsManual,
    string Filter,
    double? ExposureSeconds,
    int? Temperature,
    int? Gain,
    string? Channel = null);

public record ProcessedPhotoResponse(
    Guid Id,
    Guid SpaceObjectId,
    string SpaceObjectName,
    string FileName,
    long FileSizeBytes,
    int Width,
    int Height,
    DateTimeOffset UploadedAt,
    string? Description,
    bool IsFeatured);

/// <summary>
/// Options can be omitted and is then null.
/// </summary>
public record ProcessPhotoFromStackRequest(
    Guid StackId,
    string Palette,
    ProcessingOptions? Options = null);

public record BackgroundExtractionOptions(int Degree = 4, bool UseRbf = false);

public record DenoiseOptions();

/// <summary>
/// Every parameter has a default, so new StretchOptions() gives Method "autostretch", AsinhStretch
/// 100 and GhsStretchAmount 500.
/// </summary>
public record StretchOptions(
    string Method = "autostretch",
    double AsinhStretch = 100,
    double AsinhBlackPoint = 0,
    bool Linked = false,
    double GhsShadowsClip = 0,
    double GhsStretchAmount = 500);
