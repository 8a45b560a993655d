using System.Text.Json.Serialization;

namespace IxvoRia.Api.DTOs;

/// <summary>Response shape of the license server's key redemption call.</summary>
public record LicenseServerResponse(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("isValid")] bool IsValid,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt,
    [property: JsonPropertyName("telescopeLimit")] int TelescopeLimit,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("kind")] string? Kind = null);
