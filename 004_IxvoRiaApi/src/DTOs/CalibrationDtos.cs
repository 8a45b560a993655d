/*
 * Declares an immutable positional record holding calibration photo settings, photo counts,
 * capture time range and optional master and channel details.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>
/// TelescopeId and Channel default to null, so constructor calls may leave them out; every other
/// parameter must be supplied.
/// </summary>
public record CalibrationBookmark(
    Guid Id,
    string PhotoType,
    string? Filter,
    double ExposureSeconds,
    int? Temperature,
    int? Gain,
    int TotalPhotos,
    int DownloadedPhotos,
    string TelescopeName,
    DateTimeOffset? FirstCapturedAt,
    DateTimeOffset? LastCapturedAt,
    Guid? FirstPhotoId,
    MasterInfo? Master,
    Guid? TelescopeId = null,
    ChannelInfo? Channel = null);
