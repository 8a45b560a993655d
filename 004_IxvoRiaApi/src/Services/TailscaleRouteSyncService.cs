using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

public record TailscaleRoutedTelescope(string Name, string Ip, bool RouteConfigured);

public record TailscaleRouteSyncStatus(
    TailscaleRouteSyncState State,
    string? Message,
    int RoutedCount,
    List<TailscaleRoutedTelescope> Telescopes,
    DateTimeOffset? LastSyncedAt);

/// <summary>
/// Periodically keeps IxvoRia's Tailscale device using the right subnet routes
/// for its registered telescopes (one /32 per telescope), and removes its own
/// orphaned devices so the tailnet stays tidy.
/// </summary>
public class TailscaleRouteSyncService : BackgroundService
{
    private const string DaemonSocketPath = "/var/run/tailscale/tailscaled.sock";
    private const string OurDeviceHostnamePrefix = "ixvoria-";

    // Advertised in deep mode so IxvoRia's device also acts as an exit node.
    private static readonly string[] ExitNodeRoutes = ["0.0.0.0/0", "::/0"];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TailscaleApiService _api;
    private readonly TailscaleClientService _tailscale;
    private readonly ILogger<TailscaleRouteSyncService> _logger;
    /// <summary>
    /// Lets non-timer callers kick the sync without waiting for the periodic run.
    /// SemaphoreSlim(0,1) means at most one queued kick — further requests while
    /// a sync is already scheduled are simply dropped.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>
    /// Replaced whole rather than mutated, so GetStatus readers see either the old or the new
    /// snapshot, never a half-built one.
    /// </summary>
    private TailscaleRouteSyncStatus _status = new(
        TailscaleRouteSyncState.Idle, null, 0, [], null);

    public TailscaleRouteSyncService(
        IServiceScopeFactory scopeFactory,
        TailscaleApiService api,
        TailscaleClientService tailscale,
        ILogger<TailscaleRouteSyncService> log)
    {
        _scopeFactory = scopeFactory;
        _api = api;
        _tailscale = tailscale;
        _logger = log;
    }

    public TailscaleRouteSyncStatus GetStatus() => _status;

    /// <summary>
    /// Wake up the loop immediately. Safe to call from any thread; drops the call
    /// if a sync is already queued.
    /// </summary>
    public void RequestSync()
    {
        // Release on a full (0,1) semaphore throws SemaphoreFullException; swallowing it folds
        // repeated requests into the one already pending.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* a sync is already pending */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // First pass after a short delay so the rest of app + settings DB load first.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any failure other than shutdown is logged and reported as Error, then the loop still
            // waits and retries, so one bad pass never stops the service.
            try { await ReconcileAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Tailscale route sync failed; will retry");
                _status = _status with { State = TailscaleRouteSyncState.Error, Message = ex.Message };
            }

            // Wait for either a sync request, or 60s to elapse.
            // RequestSync() releases the semaphore; timeout just runs the loop.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The linked source ends the wait after 60s or on shutdown; the two catches below tell
            // these apart by checking stoppingToken.
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            try { await _signal.WaitAsync(cts.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* timeout */ }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Each pass exits early at the first unmet precondition (provider, token, own device,
    /// telescopes) and always leaves a status stamped with the pass time.
    /// </summary>
    private async Task ReconcileAsync(CancellationToken ct)
    {
        // The DbContext is scoped while this service is a singleton, so each pass creates and
        // disposes its own scope.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var settings = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // Missing settings count as "none", so nothing is touched until Tailscale is chosen.
        var provider = (settings?.RemoteAccessProvider ?? "none").ToLowerInvariant();

        if (provider != "tailscale")
        {
            _status = new TailscaleRouteSyncStatus(
                TailscaleRouteSyncState.Idle, null, 0, [], DateTimeOffset.UtcNow);
            return;
        }

        var apiToken = settings?.TailscaleApiToken?.Trim();
        if (string.IsNullOrEmpty(apiToken))
        {
            _status = new TailscaleRouteSyncStatus(
                TailscaleRouteSyncState.NoApiToken,
                "Add a Tailscale API token to enable automatic route management.",
                0, [], DateTimeOffset.UtcNow);
            return;
        }

        // "-" is passed when no tailnet is configured.
        var tailnet = string.IsNullOrWhiteSpace(settings?.TailscaleTailnet)
            ? "-"
            : settings!.TailscaleTailnet!.Trim();

        var controllers = await db.TelescopeControllers
            .Where(c => c.IpAddress != null && c.RemoteAccessEnabled)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        // One /32 subnet route per telescope. Deep mode additionally advertises
        // 0.0.0.0/0 + ::/0 as an exit node.
        var deepMode = string.Equals(settings?.RemoteAccessConnectionLevel, "deep", StringComparison.OrdinalIgnoreCase);
        var desiredRoutes = controllers
            .Select(c => $"{c.IpAddress}/32")
            .Concat(deepMode ? ExitNodeRoutes : Enumerable.Empty<string>())
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToArray();

        // Tell the local daemon directly via `tailscale set`, so the advertisement
        // is updated even if the API calls below fail.
        if (_tailscale.IsRunning && _tailscale.TailscaleCli is not null)
        {
            // Failure here is only logged, so the API steps below still run.
            try
            {
                await SetAdvertisedRoutesAsync(_tailscale.TailscaleCli, desiredRoutes, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to update advertised routes via `tailscale set`");
            }
        }

        var devices = await _api.GetDevicesAsync(apiToken, tailnet, ct);

        // IxvoRia's device — prefer the one registered with this exact hostname,
        // fall back to any ixvoria-* device containing this machine's name.
        var ourHostname = OurDeviceHostnamePrefix + SanitizeHostname(Environment.MachineName);
        var sanitizedMachine = SanitizeHostname(Environment.MachineName);
        // The exact-hostname match is tried first; the prefix-plus-contains fallback only applies
        // when no device has the exact name.
        var selfDevice = PickFreshest(devices
                             .Where(d => string.Equals(d.Hostname, ourHostname, StringComparison.OrdinalIgnoreCase)))
                         ?? PickFreshest(devices
                             .Where(d => d.Hostname?.StartsWith(OurDeviceHostnamePrefix, StringComparison.OrdinalIgnoreCase) == true
                                         && d.Hostname.Contains(sanitizedMachine, StringComparison.OrdinalIgnoreCase)));

        // Stops before deleting orphans, since without a known self device every ixvoria- device
        // would look like one.
        if (selfDevice is null)
        {
            _status = new TailscaleRouteSyncStatus(
                TailscaleRouteSyncState.DeviceNotFound,
                "IxvoRia hasn't registered with Tailscale yet — waiting…",
                0, [], DateTimeOffset.UtcNow);
            return;
        }

        // Drop any other IxvoRia devices that haven't been seen for >5 min.
        var now = DateTimeOffset.UtcNow;
        // A device with no LastSeen at all counts as an orphan; the 5-minute margin spares a
        // second instance that is still online.
        var orphans = devices
            .Where(d => d.Id != selfDevice.Id
                        && d.Hostname?.StartsWith(OurDeviceHostnamePrefix, StringComparison.OrdinalIgnoreCase) == true
                        && (d.LastSeen is null || now - d.LastSeen.Value > TimeSpan.FromMinutes(5)))
            .ToList();
        foreach (var orphan in orphans)
        {
            try
            {
                await _api.DeleteDeviceAsync(apiToken, orphan.Id, ct);
                _logger.LogInformation("Removed orphaned Tailscale device {Hostname} (id={Id})",
                    orphan.Hostname, orphan.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to remove orphaned Tailscale device {Id}", orphan.Id);
            }
        }

        // Routes are set to the exit-node pair or to an empty list, so stale telescope routes are
        // removed; a failure here is only logged at debug level.
        if (controllers.Count == 0)
        {
            // In deep mode the exit-node routes stay on the device; only the
            // per-telescope routes are cleared here.
            var clearRoutes = deepMode ? ExitNodeRoutes : Array.Empty<string>();
            try { await _api.SetDeviceRoutesAsync(apiToken, selfDevice.Id, clearRoutes, ct); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to set routes on device {Id}", selfDevice.Id); }

            _status = new TailscaleRouteSyncStatus(
                TailscaleRouteSyncState.NoTelescopes,
                "No controllers with known IPs yet — add one to enable remote access.",
                0, [], DateTimeOffset.UtcNow);
            return;
        }

        // Enable the desired routes on the IxvoRia device (plus 0.0.0.0/0 + ::/0
        // as exit node in deep mode).
        try { await _api.SetDeviceRoutesAsync(apiToken, selfDevice.Id, desiredRoutes, ct); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enable Tailscale subnet routes");
            // Every telescope is reported as not configured, because the enable call did not
            // succeed.
            _status = new TailscaleRouteSyncStatus(
                TailscaleRouteSyncState.Error, ex.Message, 0,
                controllers.Select(c => new TailscaleRoutedTelescope(c.Name, c.IpAddress!, false)).ToList(),
                DateTimeOffset.UtcNow);
            return;
        }

        TailscaleDeviceRoutes? routes;
        // If routes can't be read back, the desired set is assumed enabled, so the status may show
        // all routes configured without confirmation.
        try { routes = await _api.GetDeviceRoutesAsync(apiToken, selfDevice.Id, ct); }
        catch { routes = new TailscaleDeviceRoutes { EnabledRoutes = desiredRoutes, AdvertisedRoutes = desiredRoutes }; }

        // The membership test ignores case and uses the same "/32" form as desiredRoutes, so only
        // exact per-telescope entries match.
        var enabledSet = new HashSet<string>(routes.EnabledRoutes, StringComparer.OrdinalIgnoreCase);
        var status = controllers.Select(c =>
        {
            var cidr = $"{c.IpAddress}/32";
            return new TailscaleRoutedTelescope(c.Name, c.IpAddress!, enabledSet.Contains(cidr));
        }).ToList();

        var configured = status.Count(s => s.RouteConfigured);
        // State is Synced even when some routes are off; Message is null only when every telescope
        // has its route enabled.
        _status = new TailscaleRouteSyncStatus(
            TailscaleRouteSyncState.Synced,
            configured == status.Count ? null : "Some routes haven't been enabled yet; will retry.",
            configured, status, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Passes the whole route list as one --advertise-routes value; an empty list gives
    /// "--advertise-routes=".
    /// </summary>
    private async Task SetAdvertisedRoutesAsync(string cliBinary, string[] routes, CancellationToken ct)
    {
        var args = new System.Diagnostics.ProcessStartInfo
        {
            FileName = cliBinary,
            ArgumentList = { $"--socket={DaemonSocketPath}", "set", "--advertise-routes=" + string.Join(",", routes) },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = System.Diagnostics.Process.Start(args) ?? throw new InvalidOperationException("Failed to start tailscale set");
        // Both pipes are read while waiting for exit, so a full stderr or stdout buffer can't
        // stall the process.
        var stdoutTask = p.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"tailscale set exited with {p.ExitCode}: {stderr.Trim()}");
        if (!string.IsNullOrWhiteSpace(stdout))
            _logger.LogDebug("[tailscale set] {Out}", stdout.Trim());
    }

    /// <summary>
    /// Lowercases and turns every non-letter/digit into '-', then trims dashes: "My_PC.local"
    /// becomes "my-pc-local"; a name left empty falls back to "ixvoria".
    /// </summary>
    private static string SanitizeHostname(string input)
    {
        var sb = new System.Text.StringBuilder(input.Length);
        foreach (var c in input.ToLowerInvariant())
        {
            sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        }
        var result = sb.ToString().Trim('-');
        return string.IsNullOrEmpty(result) ? "ixvoria" : result;
    }

    /// When multiple devices share a hostname, prefer the one with the most recent
    /// LastSeen timestamp so we always reference the live node.
    internal static TailscaleDevice? PickFreshest(IEnumerable<TailscaleDevice> candidates)
        => candidates.OrderByDescending(d => d.LastSeen ?? DateTimeOffset.MinValue).FirstOrDefault();
}
