/*
 * Share link for one photo, with a token, an optional password hash, a separate unlock token, a
 * creation time and an optional expiry.
 */
namespace IxvoRia.Api.Models;

public class PhotoShare
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PhotoId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }
    public string UnlockToken { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }

    public Photo? Photo { get; set; }
}
