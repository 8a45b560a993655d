namespace IxvoRia.Api.DTOs;

/// <summary>
/// Response after creating a processed photo share: the share URL and metadata.
/// </summary>
public record ProcessedPhotoShareResponse(
    Guid Id,
    string Token,
    string ShareUrl,
    bool HasPassword,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool AllowFits,
    bool AllowHdPng,
    bool AllowFullPng
);

/// <summary>
/// Public info shown on the share landing page (no auth required).
/// </summary>
public record ProcessedSharePublicInfo(
    string FileName,
    string Description,
    bool RequiresPassword,
    long FileSizeBytes,
    int Width,
    int Height,
    bool AllowFits,
    bool AllowHdPng,
    bool AllowFullPng,
    DateTimeOffset CreatedAt
);
