/*
 * Share link for a processed photo, with a token, an optional password hash, an unlock token, an
 * optional expiry and per-format download flags.
 */
namespace IxvoRia.Api.Models;

public class ProcessedPhotoShare
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcessedPhotoId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }
    public string UnlockToken { get; set; } = string.Empty;
    /// <summary>
    /// Only the HD PNG is allowed by default; FITS and the full-resolution PNG must be enabled
    /// explicitly.
    /// </summary>
    public bool AllowHdPng { get; set; } = true;
    public bool AllowFits { get; set; }
    public bool AllowFullPng { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }

    public ProcessedPhoto? ProcessedPhoto { get; set; }
}
