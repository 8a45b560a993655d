/*
 * Immutable positional records group the nullable settings strings, boolean clear flags and
 * controller status fields as request and response shapes.
 */
namespace IxvoRia.Api.Controllers;

/// <summary>
/// Every string may be null, and both clear flags default to false when omitted.
/// </summary>
public record NetBirdUpdate(string? ManagementUrl, string? SetupKey, string? ApiToken,
    bool ClearSetupKey = false, bool ClearApiToken = false);
public record TailscaleUpdate(string? LoginServer, string? Tailnet, string? AuthKey, string? ApiToken,
    bool ClearAuthKey = false, bool ClearApiToken = false);
public record RemoteAccessControllerDto(Guid Id, string Name, string IpAddress, bool RemoteAccessEnabled, bool IsOnline);
public record SetControllerRoutingRequest(bool Enabled);
