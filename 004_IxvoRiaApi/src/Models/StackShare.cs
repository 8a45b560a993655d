/*
 * Share link for a stack, with a token, an optional password hash, an unlock token, a creation
 * time and an optional expiry.
 */
namespace IxvoRia.Api.Models;

public class StackShare
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StackId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }
    public string UnlockToken { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }

    public Stack? Stack { get; set; }
}
