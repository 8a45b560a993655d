using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

public record RouteSyncStatus(
    RouteSyncState State,
    string? Message,
    int RoutedCount,
    List<RoutedTelescope> Telescopes,
    DateTimeOffset? LastSyncedAt);

public class NetBirdRouteSyncService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly NetBirdApiService _api;
    private readonly ILogger<NetBirdRouteSyncService> _log;
    private readonly Microsoft.Extensions.Options.IOptions<IxvoRia.Api.Configuration.AppSettings> _settings;

    // Routes we manage are identified by description prefix so we never
    // touch routes the user has hand-authored in the NetBird dashboard.
    private const string RoutePrefix = "IxvoRia auto:";

    // NetBird Cloud's management endpoint, used when the user hasn't
    // configured a management URL of their own.
    private const string DefaultCloudManagementUrl = "https://api.netbird.io";

    // Exit-node route: a default-route CIDR ("0.0.0.0/0") advertised via
    // this machine's NetBird peer. Only maintained in the "deep"
    // connection level, to support AsiAir auto-discovery over the VPN.
    private const string ExitNodeNetwork = "0.0.0.0/0";
    private const string ExitNodeNetworkId = "ixvoria-exit-node";
    private const string ExitNodeDescription = "IxvoRia auto: exit node (AsiAir auto-discovery)";

    /// <summary>
    /// Initial count 0, max 1: at most one pending reconcile request can be queued at a time.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private RouteSyncStatus _status = new(RouteSyncState.Idle, null, 0, new(), null);

    public NetBirdRouteSyncService(
        IServiceScopeFactory scopeFactory,
        NetBirdApiService api,
        NetBirdClientService netBird,
        ILogger<NetBirdRouteSyncService> log,
        Microsoft.Extensions.Options.IOptions<IxvoRia.Api.Configuration.AppSettings> settings)
    {
        _scopeFactory = scopeFactory;
        _api = api;
        _log = log;
        _settings = settings;
    }

    public RouteSyncStatus GetStatus() => _status;

    /// <summary>
    /// Signal the sync worker to reconcile on the next iteration. Safe to
    /// call from any caller (HTTP handler, event hook) — we coalesce
    /// repeated signals into one reconcile via a capacity-1 semaphore.
    /// </summary>
    public void RequestSync()
    {
        // Release on a full count-1 semaphore throws, which is how a second request before the
        // worker wakes collapses into the one already pending.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* already pending */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Startup delay so the rest of the app has a chance to come up
        // before the first reconcile.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any non-cancellation failure marks Error and keeps the worker looping rather than
            // ending the hosted service.
            try { await ReconcileAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "NetBird route sync failed; will retry");
                _status = _status with { State = RouteSyncState.Error, Message = ex.Message };
            }

            // Wait for either a trigger (telescope added/removed, settings
            // updated) or the 60s heartbeat.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The linked source ends the wait after 60s even with no signal, so a reconcile runs
            // at least once a minute; service shutdown cancels it too.
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            try { await _signal.WaitAsync(cts.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* heartbeat fired */ }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Only the first settings row is used; no row is treated as provider "none".
        var settings = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var provider = (settings?.RemoteAccessProvider ?? "none").ToLowerInvariant();
        // Any provider other than NetBird resets status to Idle and makes no API calls, leaving
        // existing routes in place.
        if (provider != "netbird")
        {
            _status = new RouteSyncStatus(RouteSyncState.Idle, null, 0, new(), DateTimeOffset.UtcNow);
            return;
        }

        // Route management needs the management API — no API token, no work.
        var apiToken = settings?.NetBirdApiToken?.Trim();
        if (string.IsNullOrEmpty(apiToken))
        {
            _status = new RouteSyncStatus(
                RouteSyncState.NoApiToken,
                "Add a NetBird API token to enable automatic route management.",
                0, new(), DateTimeOffset.UtcNow);
            return;
        }

        var managementUrl = string.IsNullOrWhiteSpace(settings?.NetBirdManagementUrl)
            ? (string.IsNullOrWhiteSpace(_settings.Value.NetBirdManagementUrl) ? DefaultCloudManagementUrl : _settings.Value.NetBirdManagementUrl.Trim())
            : settings!.NetBirdManagementUrl!.Trim();
        var hostname = Environment.MachineName;

        // With no peer record for this machine we can't safely create
        // routes pointing at "self", so wait for the next pass.
        var peers = await _api.GetPeersAsync(managementUrl, apiToken, ct);
        // Match order is exact hostname, then peer name, then hostname prefix; only connected
        // peers qualify, so a stale record with the same name is never chosen as self.
        var selfPeer = peers.FirstOrDefault(p => p.Connected && p.Hostname == hostname)
            ?? peers.FirstOrDefault(p => p.Connected && p.Name == hostname)
            ?? peers.FirstOrDefault(p => p.Connected && p.Hostname.StartsWith(hostname));
        if (selfPeer is null)
        {
            _status = new RouteSyncStatus(
                RouteSyncState.PeerNotFound,
                "IxvoRia hasn't registered as a NetBird peer yet — waiting…",
                0, new(), DateTimeOffset.UtcNow);
            return;
        }

        // Clean up disconnected peers of ours (hostname or name starting
        // with "ixvoria-") other than this machine's own peer.
        var orphans = peers
            .Where(p => !p.Connected
                     && p.Id != selfPeer.Id
                     && ((p.Hostname?.StartsWith("ixvoria-", StringComparison.OrdinalIgnoreCase) ?? false)
                      || (p.Name?.StartsWith("ixvoria-", StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToList();
        foreach (var orphan in orphans)
        {
            // Each delete fails independently; one failed removal is logged and the remaining
            // orphans are still processed.
            try
            {
                await _api.DeletePeerAsync(managementUrl, apiToken, orphan.Id, ct);
                _log.LogInformation("Removed orphaned NetBird peer {Name} (id={Id}, hostname={Hostname})",
                    orphan.Name, orphan.Id, orphan.Hostname);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Failed to remove orphaned peer {Id}", orphan.Id); }
        }

        var controllers = await db.TelescopeControllers
            .Where(c => c.IpAddress != null && c.RemoteAccessEnabled)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        // Fetching the route list is how we find the ones we own. Foreign
        // routes (anything not matching our prefix) are untouched.
        var existing = await _api.GetRoutesAsync(managementUrl, apiToken, ct);
        // Ownership is decided solely by the description prefix, so renaming a route's description
        // in the dashboard detaches it from this service.
        var ours = existing.Where(r => r.Description.StartsWith(RoutePrefix)).ToList();

        // Resolve which NetBird groups a route should distribute its CIDR to.
        // Without this, routes get created but never reach any peer.
        // Distributing to the "All" group covers the typical case.
        var groups = await _api.GetGroupsAsync(managementUrl, apiToken, ct);
        var allGroup = groups.FirstOrDefault(g => g.Name.Equals("All", StringComparison.OrdinalIgnoreCase));
        // With no group named "All" the array is empty and routes are still created, but with no
        // distribution groups.
        var groupIds = allGroup is not null ? new[] { allGroup.Id } : Array.Empty<string>();

        // ── Exit-node route reconcile ────────────────────────────────────
        // Only in Deep mode; in any other mode our exit-node route is removed.
        if (settings?.RemoteAccessConnectionLevel?.Equals("deep", StringComparison.OrdinalIgnoreCase) == true)
        {
            await EnsureExitNodeRouteAsync(managementUrl, apiToken, ours, selfPeer.Id, groupIds, ct);
        }
        else
        {
            await DeleteOurExitNodeRouteAsync(managementUrl, apiToken, ours, ct);
        }

        // This branch runs after the exit-node step, so deep mode keeps its exit route even when
        // no controllers remain.
        if (controllers.Count == 0)
        {
            // No telescopes left — drop our leftover routes and report idle.
            // In deep mode the exit-node route stays.
            var keepEmpty = settings?.RemoteAccessConnectionLevel?.Equals("deep", StringComparison.OrdinalIgnoreCase) == true
                ? new HashSet<string> { ExitNodeNetwork }
                : new HashSet<string>();
            await CleanupOurRoutesAsync(managementUrl, apiToken, keepEmpty, selfPeer.Id, ct);
            _status = new RouteSyncStatus(
                RouteSyncState.NoTelescopes,
                "No controllers with known IPs yet — add one to enable remote access.",
                0, new(), DateTimeOffset.UtcNow);
            return;
        }

        var status = new List<RoutedTelescope>(controllers.Count);
        foreach (var c in controllers)
        {
            var network = c.IpAddress + "/32";
            var matching = ours.FirstOrDefault(r => r.Network == network);
            // A route counts as healthy only when it exists, is enabled and points at this
            // machine's peer; anything else is deleted and recreated rather than patched.
            bool ok = matching is { Enabled: true } && matching.Peer == selfPeer.Id;

            if (!ok)
            {
                // Missing, disabled, or on the wrong peer — replace.
                if (matching is not null)
                {
                    // A failed delete is tolerated; the later cleanup pass tries again for
                    // anything not on this peer.
                    try { await _api.DeleteRouteAsync(managementUrl, apiToken, matching.Id, ct); }
                    catch (Exception ex) { _log.LogDebug(ex, "Failed to delete stale route {Id}", matching.Id); }
                }
                try
                {
                    await _api.CreateRouteAsync(managementUrl, apiToken, new CreateRouteArgs(
                        Description: $"{RoutePrefix} {c.Name}",
                        Network: network,
                        NetworkId: $"ixvoria-{Slugify(c.Name)}",
                        PeerId: selfPeer.Id,
                        GroupIds: groupIds
                    ), ct);
                    _log.LogInformation("Created NetBird route for controller {Name} → {Net}", c.Name, network);
                    // ok reflects whether the create call returned, and it feeds RouteConfigured
                    // in the status.
                    ok = true;
                }
                catch (Exception ex)
                {
                    // Keep going so the remaining controllers still get routes.
                    _log.LogWarning(ex, "Failed to create route for controller {Name}", c.Name);
                }
            }

            status.Add(new RoutedTelescope(c.Name, c.IpAddress!, ok));
        }

        // Remove any route we own that no controller wants anymore — otherwise
        // stale /32s linger after renames or IP changes.
        var keep = controllers.Select(c => (c.IpAddress + "/32")).ToHashSet();
        if (settings?.RemoteAccessConnectionLevel?.Equals("deep", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Without this, the cleanup pass would delete the exit-node route that was just
            // ensured.
            keep.Add(ExitNodeNetwork);
        }
        // Cleanup refetches routes, so routes created above are seen; any of ours on another peer
        // is removed even if its network is kept.
        await CleanupOurRoutesAsync(managementUrl, apiToken, keep, selfPeer.Id, ct);

        var routedCount = status.Count(s => s.RouteConfigured);
        // Status is Synced even when some creates failed; the message and RoutedCount below the
        // total signal partial success.
        _status = new RouteSyncStatus(
            RouteSyncState.Synced,
            routedCount == status.Count ? null : "Some routes failed to register; will retry.",
            routedCount,
            status,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Deletes every prefixed route whose network is not in keepNetworks or that is not on
    /// selfPeerId. All errors are logged at debug level and never propagate.
    /// </summary>
    private async Task CleanupOurRoutesAsync(string managementUrl, string apiToken, HashSet<string> keepNetworks, string selfPeerId, CancellationToken ct)
    {
        try
        {
            var routes = await _api.GetRoutesAsync(managementUrl, apiToken, ct);
            foreach (var r in routes.Where(r => r.Description.StartsWith(RoutePrefix)))
            {
                if (!keepNetworks.Contains(r.Network) || r.Peer != selfPeerId)
                {
                    try
                    {
                        await _api.DeleteRouteAsync(managementUrl, apiToken, r.Id, ct);
                        _log.LogInformation("Removed stale auto-route {Net}", r.Network);
                    }
                    catch (Exception ex) { _log.LogDebug(ex, "Failed to delete route {Id}", r.Id); }
                }
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "Cleanup pass failed (non-fatal)"); }
    }

    // ── Exit-node route helpers ──────────────────────────────────────────

    /// <summary>
    /// Idempotently ensure our auto-managed exit-node route exists on the
    /// self-peer. If such a route already exists, is enabled and is on the
    /// right peer, leave it alone. If not, delete any stale one and create
    /// a fresh one.
    /// </summary>
    private async Task EnsureExitNodeRouteAsync(
        string managementUrl,
        string apiToken,
        List<NetBirdRoute> ourExisting,
        string selfPeerId,
        string[] groupIds,
        CancellationToken ct)
    {
        // Only the already-fetched list is checked, so a route created elsewhere since that fetch
        // is not seen on this pass.
        var existing = ourExisting.FirstOrDefault(r => r.Network == ExitNodeNetwork);
        // An existing route that is disabled or on another peer counts as missing and gets
        // replaced.
        bool alreadyOurs = existing is { Enabled: true } && existing.Peer == selfPeerId;

        if (alreadyOurs)
        {
            // Already configured correctly — nothing to do on this tick.
            return;
        }

        // Either missing or misconfigured — remove any stale auto-exit-node
        // route so we never end up with duplicates pointing at old peers.
        if (existing is not null)
        {
            try { await _api.DeleteRouteAsync(managementUrl, apiToken, existing.Id, ct); }
            catch (Exception ex) { _log.LogDebug(ex, "Failed to delete stale exit-node route {Id}", existing.Id); }
        }

        try
        {
            await _api.CreateRouteAsync(managementUrl, apiToken, new CreateRouteArgs(
                Description: ExitNodeDescription,
                Network: ExitNodeNetwork,
                NetworkId: ExitNodeNetworkId,
                PeerId: selfPeerId,
                GroupIds: groupIds), ct);
            _log.LogInformation(
                "Created NetBird exit-node route ({Net}) via self-peer for AsiAir auto-discovery",
                ExitNodeNetwork);
        }
        catch (Exception ex)
        {
            // Log and return so the rest of the sync still completes.
            _log.LogWarning(ex, "Failed to create NetBird exit-node route — AsiAir Scan won't work over VPN");
        }
    }

    /// <summary>
    /// Remove our auto-managed exit-node route if it exists. Called when
    /// the connection level is not Deep so this machine isn't left
    /// advertising 0.0.0.0/0 when it isn't needed.
    /// </summary>
    private async Task DeleteOurExitNodeRouteAsync(
        string managementUrl,
        string apiToken,
        List<NetBirdRoute> ourExisting,
        CancellationToken ct)
    {
        var existing = ourExisting.FirstOrDefault(r => r.Network == ExitNodeNetwork);
        if (existing is null) return;

        try
        {
            await _api.DeleteRouteAsync(managementUrl, apiToken, existing.Id, ct);
            _log.LogInformation(
                "Removed NetBird exit-node route ({Net}) — connection level dropped to lightweight",
                ExitNodeNetwork);
        }
        catch (Exception ex) { _log.LogDebug(ex, "Failed to delete exit-node route {Id}", existing.Id); }
    }

    /// <summary>
    /// Lowercases, maps every non-letter/digit to '-', and trims leading and trailing dashes; e.g.
    /// "My Scope #2" becomes "my-scope--2". Inner dash runs are not collapsed, and a name with no
    /// letters or digits yields an empty string.
    /// </summary>
    private static string Slugify(string input)
    {
        var sb = new System.Text.StringBuilder(input.Length);
        var lower = input.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            var ch = lower[i];
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        }
        return sb.ToString().Trim('-');
    }
}
