/*
 * Serves the HTTP API that reads and changes the remote-access settings, which are kept on the
 * UserSettings row with Id 1 and on a per-telescope RemoteAccessEnabled flag. Reads merge the
 * saved settings with live state taken from the NetBird and Tailscale client and route-sync
 * services. Stored secrets are reported only as Has* booleans. Every write saves to the database
 * first and then calls the route-sync services and the discovery and mesh proxies to request a
 * sync or reconcile. Update ends by returning the same response that Get builds.
 */
using System.Linq.Expressions;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Configuration API for the remote-access subsystem. The settings live as
/// columns on the single UserSettings row (Id == 1).
/// </summary>
[ApiController]
[Route("api/remote-access")]
public class RemoteAccessController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly NetBirdClientService _netBird;
    private readonly NetBirdRouteSyncService _netBirdRouteSync;
    private readonly TailscaleClientService _tailscale;
    private readonly TailscaleRouteSyncService _tailscaleRouteSync;
    private readonly DiscoveryProxyService _discoveryProxy;
    private readonly AsiAirDiscoveryProxyService _asiairDiscoveryProxy;
    private readonly AsiAirMeshProxyService _asiairMeshProxy;
    private readonly ILogger<RemoteAccessController> _logger;

    public RemoteAccessController(
        IxvoRiaDbContext db,
        NetBirdClientService netBird,
        NetBirdRouteSyncService netBirdRouteSync,
        TailscaleClientService tailscale,
        TailscaleRouteSyncService tailscaleRouteSync,
        DiscoveryProxyService discoveryProxy,
        AsiAirDiscoveryProxyService asiairDiscoveryProxy,
        AsiAirMeshProxyService asiairMeshProxy,
        ILogger<RemoteAccessController> logger)
    {
        _db = db;
        _netBird = netBird;
        _netBirdRouteSync = netBirdRouteSync;
        _tailscale = tailscale;
        _tailscaleRouteSync = tailscaleRouteSync;
        _discoveryProxy = discoveryProxy;
        _asiairDiscoveryProxy = asiairDiscoveryProxy;
        _asiairMeshProxy = asiairMeshProxy;
        _logger = logger;
    }

    /// <summary>GET: config + provider status (no secrets).</summary>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // FindAsync returns null when the row has never been created, so every later settings
        // access uses ?. with a fallback ("none", "lightweight" or null). A fresh database still
        // gets a full response.
        var settings = await _db.UserSettings.FindAsync(1);
        var netBirdStatus = _netBird.GetStatus();
        var synced = _netBirdRouteSync.GetStatus();
        var tsStatus = _tailscale.GetStatus();
        var tsSynced = _tailscaleRouteSync.GetStatus();

        // Each service State is an enum rendered with ToString().ToLowerInvariant(). Providers
        // lists only netbird and tailscale, although Update also accepts "none".
        return Ok(new RemoteAccessConfigResponse(
            Supported: RuntimeEnvironment.SupportsRemoteAccess,
            Providers: new[] { "netbird", "tailscale" },
            RoutingSupported: RuntimeEnvironment.SupportsMeshRemoteAccess,
            Provider: settings?.RemoteAccessProvider ?? "none",
            ConnectionLevel: settings?.RemoteAccessConnectionLevel
                             ?? "lightweight",
            NetBird: new NetBirdConfigPart(
                ManagementUrl: settings?.NetBirdManagementUrl,
                HasSetupKey: !string.IsNullOrEmpty(settings?.NetBirdSetupKey),
                HasApiToken: !string.IsNullOrEmpty(settings?.NetBirdApiToken),
                Status: new NetBirdStatusPart(
                    State: netBirdStatus.State.ToString().ToLowerInvariant(),
                    Message: netBirdStatus.Message,
                    EffectiveManagementUrl: netBirdStatus.ManagementUrl,
                    StartedAt: netBirdStatus.LastStartedAt),
                RouteSync: new NetBirdRouteSyncPart(
                    State: synced.State.ToString().ToLowerInvariant(),
                    Message: synced.Message,
                    RoutedCount: synced.RoutedCount,
                    Telescopes: synced.Telescopes
                        .Select(t => new RoutedTelescopePart(t.Name, t.Ip, t.RouteConfigured))
                        .ToList(),
                    LastSyncedAt: synced.LastSyncedAt)),
            Tailscale: new TailscaleConfigPart(
                LoginServer: settings?.TailscaleLoginServer,
                Tailnet: settings?.TailscaleTailnet,
                HasAuthKey: !string.IsNullOrEmpty(settings?.TailscaleAuthKey),
                HasApiToken: !string.IsNullOrEmpty(settings?.TailscaleApiToken),
                Status: new TailscaleStatusPart(
                    State: tsStatus.State.ToString().ToLowerInvariant(),
                    Message: tsStatus.Message,
                    EffectiveLoginServer: tsStatus.LoginServer,
                    StartedAt: tsStatus.LastStartedAt),
                RouteSync: new TailscaleRouteSyncPart(
                    State: tsSynced.State.ToString().ToLowerInvariant(),
                    Message: tsSynced.Message,
                    RoutedCount: tsSynced.RoutedCount,
                    Telescopes: tsSynced.Telescopes
                        .Select(t => new RoutedTelescopePart(t.Name, t.Ip, t.RouteConfigured))
                        .ToList(),
                    LastSyncedAt: tsSynced.LastSyncedAt))));
    }

    /// <summary>GET: controllers with per-controller remote-access toggle.</summary>
    [HttpGet("telescopes")]
    public async Task<IActionResult> GetControllers()
    {
        // The Select runs inside the query, so only these five columns are read. Rows are sorted
        // by Name.
        var telescopes = await _db.TelescopeControllers
            .OrderBy(c => c.Name)
            .Select(c => new RemoteAccessControllerDto(c.Id, c.Name, c.IpAddress,
                c.RemoteAccessEnabled, c.IsOnline))
            .ToListAsync();
        return Ok(telescopes);
    }

    /// <summary>PUT: per-controller toggle; triggers route reconcile.</summary>
    [HttpPut("telescopes/{id:guid}")]
    public async Task<IActionResult> SetControllerRouting(Guid id,
        [FromBody] SetControllerRoutingRequest req)
    {
        var tel = await _db.TelescopeControllers.FindAsync(id);
        // The ":guid" route constraint means a non-GUID id never reaches this method. A
        // well-formed id with no row gets 404.
        if (tel == null) return NotFound();

        tel.RemoteAccessEnabled = req.Enabled;
        // The flag is saved before any sync or reconcile is requested.
        await _db.SaveChangesAsync();

        // Both providers' route sync and all three proxies are asked to act, whichever provider is
        // currently selected.
        _netBirdRouteSync.RequestSync();
        _tailscaleRouteSync.RequestSync();
        _discoveryProxy.RequestReconcile();
        _asiairDiscoveryProxy.RequestReconcile();
        _asiairMeshProxy.RequestReconcile();
        // The response is built from the tracked entity as it stands after the save.
        return Ok(new RemoteAccessControllerDto(tel.Id, tel.Name, tel.IpAddress,
            tel.RemoteAccessEnabled, tel.IsOnline));
    }

    /// <summary>
    /// PUT: provider selection + credentials; triggers reconcile of the
    /// providers, route sync and proxies.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> Update([FromBody] UpdateRemoteAccessRequest req)
    {
        // A null provider is treated as "none". The value is trimmed and lowercased, so " NetBird
        // " becomes "netbird" before it is checked and stored.
        var provider = (req.Provider ?? "none").Trim().ToLowerInvariant();
        if (provider != "none"
            && provider != "netbird"
            && provider != "tailscale")
        {
            // The error message echoes the normalized value, not the raw input.
            return BadRequest(new { error = $"Unsupported provider '{provider}'." });
        }

        var settings = await _db.UserSettings.FindAsync(1);
        // The first Update on an empty database creates the Id 1 row. The SaveChangesAsync further
        // down inserts it together with the other changes.
        if (settings == null)
        {
            settings = new UserSettings { Id = 1 };
            _db.UserSettings.Add(settings);
        }

        settings.RemoteAccessProvider = provider;

        // A missing or blank level leaves the stored level unchanged. An unrecognized value such
        // as "full" is silently stored as "lightweight" and is not rejected.
        if (!string.IsNullOrWhiteSpace(req.ConnectionLevel))
        {
            var level = req.ConnectionLevel.Trim().ToLowerInvariant();
            settings.RemoteAccessConnectionLevel =
                level is "lightweight"
                         or "deep"
                    ? level
                    : "lightweight";
        }

        // Only the selected provider's props are applied, so stale values
        // tucked away under the other provider survive a switch.
        if (provider == "netbird" && req.NetBird is not null)
        {
            // Whenever a NetBird block is sent, the URL is always overwritten. A blank URL becomes
            // null.
            settings.NetBirdManagementUrl =
                string.IsNullOrWhiteSpace(req.NetBird.ManagementUrl) ? null : req.NetBird.ManagementUrl.Trim();
            // ClearSetupKey takes precedence over any key in the request. When the flag is false
            // and the key is blank, the stored key is kept, so a client can resave other fields
            // without sending the secret again.
            if (req.NetBird.ClearSetupKey)
                settings.NetBirdSetupKey = null;
            else if (!string.IsNullOrWhiteSpace(req.NetBird.SetupKey))
                settings.NetBirdSetupKey = req.NetBird.SetupKey.Trim();
            // The API token follows the same clear-or-replace-or-keep rule as the setup key.
            if (req.NetBird.ClearApiToken)
                settings.NetBirdApiToken = null;
            else if (!string.IsNullOrWhiteSpace(req.NetBird.ApiToken))
                settings.NetBirdApiToken = req.NetBird.ApiToken.Trim();
        }

        if (provider == "tailscale" && req.Tailscale is not null)
        {
            // LoginServer and Tailnet are overwritten on every Tailscale block. Blank values
            // become null.
            settings.TailscaleLoginServer =
                string.IsNullOrWhiteSpace(req.Tailscale.LoginServer) ? null : req.Tailscale.LoginServer.Trim();
            settings.TailscaleTailnet =
                string.IsNullOrWhiteSpace(req.Tailscale.Tailnet) ? null : req.Tailscale.Tailnet.Trim();
            // Here too the clear flag wins, and a blank key leaves the stored one in place; the
            // API token at 197 follows the same rule.
            if (req.Tailscale.ClearAuthKey)
                settings.TailscaleAuthKey = null;
            else if (!string.IsNullOrWhiteSpace(req.Tailscale.AuthKey))
                settings.TailscaleAuthKey = req.Tailscale.AuthKey.Trim();
            if (req.Tailscale.ClearApiToken)
                settings.TailscaleApiToken = null;
            else if (!string.IsNullOrWhiteSpace(req.Tailscale.ApiToken))
                settings.TailscaleApiToken = req.Tailscale.ApiToken.Trim();
        }

        // One save commits the possible new row, the provider, the level and the credential
        // changes together.
        await _db.SaveChangesAsync();
        _logger.LogInformation("Remote access provider set to {Provider}", provider);

        // Every service is notified, not only the selected provider. Switching to "none" therefore
        // also reaches the provider that was just deselected.
        _netBird.RequestReconcile();
        _netBirdRouteSync.RequestSync();
        _tailscale.RequestReconcile();
        _tailscaleRouteSync.RequestSync();
        _discoveryProxy.RequestReconcile();
        _asiairDiscoveryProxy.RequestReconcile();
        _asiairMeshProxy.RequestReconcile();

        // After a fixed 250 ms pause, Get reads the services' status as it is at that moment and
        // returns the usual config response.
        await Task.Delay(250);
        return await Get();
    }
}

/// <summary>
/// Holds settings and status only. Credentials appear only as the Has* flags inside the provider
/// parts.
/// </summary>
public record RemoteAccessConfigResponse(
    bool Supported,
    string[] Providers,
    bool RoutingSupported,
    string Provider,
    string ConnectionLevel,
    NetBirdConfigPart NetBird,
    TailscaleConfigPart Tailscale);

/// <summary>
/// ManagementUrl is the saved value, which may be null. The live URL in use is reported separately
/// in Status.
/// </summary>
public record NetBirdConfigPart(
    string? ManagementUrl,
    bool HasSetupKey,
    bool HasApiToken,
    NetBirdStatusPart Status,
    NetBirdRouteSyncPart RouteSync);

/// <summary>
/// State is the lowercased enum name. StartedAt is null when the service reports no start time.
/// </summary>
public record NetBirdStatusPart(
    string State,
    string Message,
    string? EffectiveManagementUrl,
    DateTimeOffset? StartedAt);
