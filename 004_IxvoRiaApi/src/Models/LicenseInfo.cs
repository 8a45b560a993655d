/*
 * Stored license state: an installation id, signatures, an expiry kept as a string, a validity
 * flag and a telescope limit.
 */
namespace IxvoRia.Api.Models;

public class LicenseInfo
{
    /// <summary>
    /// Id defaults to 1, so every new instance targets the same single row key.
    /// </summary>
    public int Id { get; set; } = 1;
    public string? LicenseKey { get; set; }
    public string InstallationId { get; set; } = string.Empty;
    public string InstallationIdSignature { get; set; } = string.Empty;
    public string ExpiresAt { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public int TelescopeLimit { get; set; }
    public string? Kind { get; set; }
    public DateTimeOffset? LastValidatedAt { get; set; }
}
