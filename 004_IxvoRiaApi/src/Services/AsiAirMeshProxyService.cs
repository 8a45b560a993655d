using System.Net;
using System.Net.Sockets;
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Keeps the AsiAir ports (4700 control / 4400 imaging) listening on
/// 0.0.0.0 and pipes every inbound connection to the telescope's current
/// AsiAir mesh endpoint, resolved from the remote-access-enabled telescope
/// controller's IP while a mesh provider (NetBird / Tailscale) is selected.
/// On <see cref="RequestReconcile"/> or a periodic poll it re-resolves the
/// endpoint and, if it changed, tears the listeners down and rebinds; while
/// no AsiAir is on the mesh it idles until one appears. Binding failure
/// (another service holds the port) is non-fatal: it is logged and the
/// remaining ports are still served.
/// </summary>
public class AsiAirMeshProxyService : BackgroundService
{
    private static readonly int[] Ports = [4700, 4400];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AsiAirMeshProxyService> _log;
    /// <summary>
    /// Max count 1 collapses any number of pending reconcile requests into one. Initial count 0
    /// makes the wait block until a request arrives or the poll timer fires.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly List<TcpListener> _listeners = [];
    private string? _targetIp;

    public AsiAirMeshProxyService(
        IServiceScopeFactory scopeFactory,
        ILogger<AsiAirMeshProxyService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    /// <summary>The AsiAir endpoint our listeners currently forward to, or null.</summary>
    public string? TargetIp => _targetIp;

    /// <summary>Re-resolve the AsiAir endpoint and rebind if it changed.</summary>
    public void RequestReconcile()
    {
        // A second Release while one is already pending throws SemaphoreFullException.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* one reconcile already queued — enough */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the heartbeat a chance to land before the first resolve.
        try { await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await ReconcileAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "AsiAir mesh proxy reconcile failed; will retry"); }

            // Rebind event, or a slow poll in case the DB snapshot lags a heartbeat.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The 30s cap turns the wait into a poll. The filters tell this timeout apart from
            // shutdown by checking stoppingToken.
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            try { await _signal.WaitAsync(cts.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* poll tick */ }
            catch (OperationCanceledException) { break; }
        }

        StopListeners();
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        string? target;
        // Uses a scope per reconcile, since the DbContext is scoped and this service is a
        // singleton.
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            var s = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            // A missing settings row counts as "none". Lower-casing makes the provider match
            // case-insensitive.
            var provider = (s?.RemoteAccessProvider ?? "none").ToLowerInvariant();
            target = null;
            if (provider is "netbird" or "tailscale")
            {
                var controllers = await db.TelescopeControllers.AsNoTracking()
                    .Where(c => c.IpAddress != null && c.RemoteAccessEnabled)
                    .OrderBy(c => c.Name)
                    .Select(c => new { c.Name, c.IpAddress })
                    .ToListAsync(ct);
                // Ordering by Name makes the alphabetically first controller win on every pass.
                if (controllers.Count > 1)
                    _log.LogWarning("AsiAir mesh proxy supports one telescope; using {Name} ({Ip}) and ignoring {Others} other(s)",
                        controllers[0].Name, controllers[0].IpAddress, controllers.Count - 1);
                target = controllers.FirstOrDefault()?.IpAddress;
            }
        }

        // An unchanged target, including null to null, leaves the current listeners alone.
        if (target == _targetIp) return;

        // Endpoint changed (or lost) — drop the old listeners first.
        StopListeners();
        _targetIp = target;
        if (target is null) return;

        // A failure on one port does not stop the others. A listener is added only after Start
        // succeeds, so the list holds bound listeners only.
        foreach (var port in Ports)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _listeners.Add(listener);
                // Runs without being awaited. It ends when StopListeners stops the listener.
                _ = AcceptLoopAsync(listener, port, target);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "AsiAir mesh proxy could not listen on TCP {Port}", port);
            }
        }

        // Lists only the ports that actually bound.
        if (_listeners.Count > 0)
            _log.LogInformation("AsiAir mesh proxy active → {Target} (TCP {Ports})",
                target, string.Join('/', _listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port)));
    }

    private async Task AcceptLoopAsync(TcpListener listener, int port, string target)
    {
        while (true)
        {
            TcpClient inbound;
            try { inbound = await listener.AcceptTcpClientAsync(); }
            catch { break; } // listener stopped (endpoint changed) — fall out quietly
            // Stopping the listener ends only this accept loop. Pairs already running keep their
            // captured target.
            _ = ProxyAsync(inbound, port, target);
        }
    }

    private async Task ProxyAsync(TcpClient client, int port, string target)
    {
        using var inbound = client;
        using var outbound = new TcpClient();
        try
        {
            inbound.NoDelay = true;
            // If the connect does not finish within 10s it is cancelled and lands in the catch,
            // logged at debug.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await outbound.ConnectAsync(target, port, connectCts.Token);
            outbound.Client.NoDelay = true;

            var inStream = inbound.GetStream();
            var outStream = outbound.GetStream();
            var copyIn = inStream.CopyToAsync(outStream);
            var copyOut = outStream.CopyToAsync(inStream);
            // Returning disposes both clients, which ends the copy still running.
            await Task.WhenAny(copyIn, copyOut);
            // Either direction ending tears the pair down.
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "AsiAir mesh proxy connection to {Target}:{Port} ended", target, port);
        }
    }

    private void StopListeners()
    {
        foreach (var l in _listeners)
        {
            try { l.Stop(); } catch { }
        }
        _listeners.Clear();
        // Clearing the target means any later non-null target will rebind.
        _targetIp = null;
    }
}
