using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Relays ASIAIR discovery (the <c>scan_air</c> UDP probe on port 4720) to remote telescopes through the backend.
/// ASIAIR only answers discovery on its own LAN, and broadcast probes can't reach telescopes behind the remote
/// tunnel. So the backend listens for the probe, forwards it to each remote-access-enabled telescope, and sends
/// every reply back to the client that sent the probe. All gated on the server-wide deep connection level and
/// remote-access-enabled telescopes.
/// </summary>
public class AsiAirDiscoveryProxyService : BackgroundService
{
    private const int AsiAirPort = 4720;
    private static readonly TimeSpan TelescopeReplyTimeout = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AsiAirDiscoveryProxyService> _log;
    /// <summary>
    /// The max count of 1 merges repeated reconcile requests into a single wakeup. Extra releases
    /// throw SemaphoreFullException, which RequestReconcile swallows.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(initialCount: 0, maxCount: 1);

    /// <summary>
    /// Wakes the proxy to re-check <c>ConnectionLevel</c> immediately instead of waiting up to
    /// 2 minutes for the next iteration.
    /// </summary>
    public void RequestReconcile()
    {
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* already signalled, nothing to do */ }
    }

    public AsiAirDiscoveryProxyService(IServiceScopeFactory scopeFactory, ILogger<AsiAirDiscoveryProxyService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Initial delay before the first reconcile.
        try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Lifecycle is reconciled against the deep-mode flag. The listener socket is bound iff deep
        // mode is on; the flag is re-checked every 2 minutes or as soon as RequestReconcile is called.
        Socket? listener = null;
        CancellationTokenSource? listenCts = null;
        Task? listenTask = null;

        while (!stoppingToken.IsCancellationRequested)
        {
            bool deep;
            try { deep = await IsDeepModeAsync(stoppingToken); }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Couldn't read connection level; assuming lightweight");
                // A failed read counts as lightweight, so a database error also stops a running
                // listener.
                deep = false;
            }

            if (deep && listener is null)
            {
                try
                {
                    listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Bind(new IPEndPoint(IPAddress.Any, AsiAirPort));
                    listenCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    listenTask = RunListenerAsync(listener, listenCts.Token);
                    _log.LogInformation("AsiAir discovery proxy listening on UDP {Port}", AsiAirPort);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "AsiAir discovery proxy failed to bind UDP {Port}", AsiAirPort);
                    // Leaving listener null makes the next pass retry the bind.
                    try { listener?.Dispose(); } catch { }
                    listener = null;
                }
            }
            else if (!deep && listener is not null)
            {
                _log.LogInformation("AsiAir discovery proxy stopping (lightweight mode)");
                // Cancelling before closing lets the pending ReceiveFromAsync end through
                // cancellation rather than on a disposed socket.
                try { listenCts?.Cancel(); } catch { }
                try { listener.Close(); listener.Dispose(); } catch { }
                if (listenTask is not null)
                {
                    // Wait at most 2 seconds for the loop to exit. Its cancellation exception is
                    // expected and ignored.
                    try { await listenTask.WaitAsync(TimeSpan.FromSeconds(2), stoppingToken); } catch { }
                }
                listener = null;
                listenTask = null;
                listenCts?.Dispose();
                listenCts = null;
            }

            // Wait for a reconcile request or the 2-minute timeout, whichever comes first.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            waitCts.CancelAfter(TimeSpan.FromMinutes(2));
            try { await _signal.WaitAsync(waitCts.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
            catch (OperationCanceledException) { break; }
        }

        try { listenCts?.Cancel(); } catch { }
        try { listener?.Dispose(); } catch { }
    }

    private async Task<bool> IsDeepModeAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // Only the first UserSettings row is read. A missing row or a null level means not deep,
        // and "Deep" in any casing counts.
        var settings = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        return string.Equals(settings?.RemoteAccessConnectionLevel, "deep", StringComparison.OrdinalIgnoreCase);
    }

    private async Task RunListenerAsync(Socket socket, CancellationToken ct)
    {
        var buf = new byte[4096];
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                // The endpoint argument only fixes the address family. IPAddress.Any:0 accepts
                // datagrams from any sender.
                result = await socket.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "AsiAir discovery proxy receive failed; continuing");
                // Other receive errors are logged and the loop keeps running, so one bad datagram
                // doesn't stop the listener.
                continue;
            }

            var from = (IPEndPoint)result.RemoteEndPoint;
            // The payload is copied because buf is reused by the next receive while the handler
            // task is still reading it.
            var payload = buf.AsSpan(0, result.ReceivedBytes).ToArray();
            // One task per probe so scope-query/forward latency doesn't delay the loop.
            _ = Task.Run(() => HandleProbeAsync(socket, payload, from, ct), ct);
        }
    }

    private async Task HandleProbeAsync(Socket replySocket, byte[] payload, IPEndPoint from, CancellationToken ct)
    {
        try
        {
            string? method = null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("method", out var m)) method = m.GetString();
            }
            catch { return; }
            if (!string.Equals(method, "scan_air", StringComparison.Ordinal)) return;

            _log.LogDebug("AsiAir discovery: scan_air from {From}", from);
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // Only telescopes with remote access enabled are probed.
            var telescopes = await db.TelescopeControllers
                .Where(c => c.IpAddress != null && c.RemoteAccessEnabled)
                .Select(c => new { c.Name, c.IpAddress })
                .ToListAsync(ct);
            // When no telescope has remote access enabled, the probe gets no reply at all.
            if (telescopes.Count == 0) return;

            foreach (var telescope in telescopes)
            {
                try
                {
                    // Telescopes are probed one after another, so each silent one adds up to 2
                    // seconds. With three silent telescopes ahead of a live one, that reply is
                    // relayed about 6 seconds late.
                    var reply = await ForwardAsync(telescope!.IpAddress!, payload, ct);
                    if (reply is null)
                    {
                        _log.LogDebug("AsiAir discovery: {Name} ({Ip}) didn't reply to scan_air", telescope.Name, telescope.IpAddress);
                        continue;
                    }
                    using var relay = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    relay.Bind(new IPEndPoint(IPAddress.Any, 0));
                    await relay.SendToAsync(reply, SocketFlags.None, from, ct);
                    _log.LogInformation("AsiAir discovery: relayed {Bytes}B scan_air reply from {Name} ({Ip}) to {From}",
                        reply.Length, telescope.Name, telescope.IpAddress, from);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { _log.LogDebug(ex, "AsiAir discovery: relay for {Telescope} failed", telescope.IpAddress); }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "AsiAir discovery: probe handler crashed");
        }
    }

    /// <summary>Sends <paramref name="payload"/> to <paramref name="ip"/>:4720 from an ephemeral socket and waits
    /// up to <see cref="TelescopeReplyTimeout"/> for a reply (returned), or returns null.</summary>
    private static async Task<byte[]?> ForwardAsync(string ip, byte[] payload, CancellationToken ct)
    {
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        sock.Bind(new IPEndPoint(IPAddress.Any, 0));
        // IPAddress.Parse throws on anything that isn't an IP literal. The per-telescope catch
        // then skips only that telescope.
        await sock.SendToAsync(payload, SocketFlags.None, new IPEndPoint(IPAddress.Parse(ip), AsiAirPort), ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TelescopeReplyTimeout);
        try
        {
            var buf = new byte[4096];
            var reply = await sock.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cts.Token);
            // Only the first reply datagram from the telescope is returned.
            return buf.AsSpan(0, reply.ReceivedBytes).ToArray();
        }
        catch (OperationCanceledException) { return null; }
    }
}
