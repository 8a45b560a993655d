using System.Diagnostics;
using System.Runtime.InteropServices;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Background service that lets a Seestar's discovery and device traffic reach the
/// linked controller from VPN peers in Deep mode.
///
/// In Deep mode iptables DNAT rules redirect the device ports arriving on the VPN
/// interfaces to the linked controller's address, and the UDP 4720 discovery beacon
/// is redirected to the local port. Outside Deep mode the rules are removed.
///
/// The service re-checks the database every 2 minutes while idle and is also signalled
/// on link/unlink so changes are applied immediately.
/// </summary>
public class DiscoveryProxyService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DiscoveryProxyService> _log;
    /// <summary>
    /// Holds at most one pending wake-up; several link or unlink signals before the loop waits
    /// collapse into a single reconcile.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    private static readonly string[] VpnInterfaces = ["wt0", "tailscale0"];

    /// <summary>Prefix of the per-interface NAT chains the proxy installs.</summary>
    private const string ChainPrefix = "IXVORIA-DISC";

    /// <summary>
    /// One DNAT rule per port/protocol. The UDP 4720 discovery beacon is handled by a
    /// separate REDIRECT rule.
    /// </summary>
    private static readonly (string Proto, int Port)[] Ports =
    [
        ("tcp", 4400), ("tcp", 4700),   // device/image services → controller
        ("tcp", 445)                    // native Seestar-app file sync → controller
    ];

    /// <summary>Source range masqueraded on eth0 in Deep mode.</summary>
    private const string VpnCgnatCidr = "100.64.0.0/10";

    private static readonly string[] ForwardingSysctls =
        ["/proc/sys/net/ipv4/ip_forward", "/proc/sys/net/ipv6/conf/all/forwarding"];

    // Sysctl paths already enabled (or already warned about), and whether the
    // MASQUERADE rule is currently installed.
    private readonly HashSet<string> _forwardingEnabled = [];
    private bool _masqueradeInstalled;

    // Last target IP applied per interface (null = none).
    private readonly Dictionary<string, string?> _currentTarget = [];

    public DiscoveryProxyService(IServiceScopeFactory scopeFactory, ILogger<DiscoveryProxyService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
        foreach (var c in VpnInterfaces) _currentTarget[c] = null;
    }

    /// <summary>Call this when a link or unlink operation completes.</summary>
    public void RequestReconcile()
    {
        // A second release while one is already pending throws SemaphoreFullException, which is
        // swallowed because one reconcile covers both requests.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* already pending */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Startup delay lets iptables / kernel settle (matters most on a Pi).
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any failure other than shutdown is only logged at debug level, so one bad iptables
            // call never stops the loop; the next signal or sweep retries.
            try { await ReconcileAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogDebug(ex, "Discovery proxy reconcile failed"); }

            // A fresh linked source each pass, so the two-minute timeout never carries over from
            // an earlier wait and shutdown still cancels the wait.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            cts.CancelAfter(TimeSpan.FromMinutes(2)); // 2-min idle re-sweep
            try
            {
                await _signal.WaitAsync(cts.Token);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* time expired */ }
            catch (OperationCanceledException) { break; }
        }

        // Best-effort cleanup on shutdown so a reconfigured container doesn't inherit stale DNAT.
        foreach (var c in VpnInterfaces)
            try { await RemoveChainAsync(c, CancellationToken.None); } catch { /* best-effort */ }
        // Runs with deepMode false, which takes the MASQUERADE rule out only when this instance
        // recorded it as installed.
        try { await SyncMasqueradeAsync(false, CancellationToken.None); } catch { /* best-effort */ }
    }

    // ── Host routing (VPN → eth0 MASQUERADE) ────────────────────────────────

    /// <summary>
    /// Keeps the VPN→eth0 MASQUERADE rule in step with the active mode: installed (with
    /// IP forwarding enabled) in Deep mode, removed in lightweight mode.
    /// </summary>
    private async Task SyncMasqueradeAsync(bool deepMode, CancellationToken ct)
    {
        // The rule state is cached in _masqueradeInstalled, so in steady state no iptables process
        // is started for it on each sweep.
        if (deepMode == _masqueradeInstalled) return;

        if (deepMode)
        {
            // Forwarding is enabled before the rule goes in, because masquerading VPN traffic out
            // of eth0 has no effect while the kernel does not forward.
            await EnsureIpForwardingAsync(ct);
            // Inserted at the top of POSTROUTING so it applies ahead of other rules there.
            if (!await RunAsync("iptables", ["-t", "nat", "-C", "POSTROUTING", "-o", "eth0",
                    "-s", VpnCgnatCidr, "-j", "MASQUERADE"], true, ct))
            {
                // The -C check just before makes this insert happen at most once, so repeated
                // sweeps do not stack duplicate rules.
                if (!await RunAsync("iptables", ["-t", "nat", "-I", "POSTROUTING", "1", "-o", "eth0",
                    "-s", VpnCgnatCidr, "-j", "MASQUERADE"], false, ct))
                    return;
                _log.LogInformation("Discovery proxy: installed VPN→eth0 MASQUERADE for {Cidr}", VpnCgnatCidr);
            }
            _masqueradeInstalled = true;
        }
        else
        {
            // Deletes up to five copies, stopping at the first failed delete, which means no
            // matching rule remains; the bound stops the loop from running forever if iptables
            // keeps succeeding.
            for (var i = 0; i < 5; i++)
                if (!await RunAsync("iptables", ["-t", "nat", "-D", "POSTROUTING", "-o", "eth0",
                        "-s", VpnCgnatCidr, "-j", "MASQUERADE"], true, ct)) break;
            // Marked removed even if a delete failed, so the next Deep-mode sweep checks with -C
            // and inserts the rule again.
            _masqueradeInstalled = false;
            _log.LogInformation("Discovery proxy: removed VPN→eth0 MASQUERADE (lightweight mode)");
        }
    }

    // ── Reconciliation ───────────────────────────────────────────────────────

    private async Task ReconcileAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Read the link state from the database.
        // Proxy only in Deep mode.
        var ls = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // Anything other than "deep" in any letter case, including a missing settings row, counts
        // as lightweight mode.
        var deepMode = string.Equals(ls?.RemoteAccessConnectionLevel, "deep",
            StringComparison.OrdinalIgnoreCase);
        // The lowest Id wins when several controllers qualify, so the target stays the same from
        // one sweep to the next.
        var targetController = await db.TelescopeControllers
            .Where(c => c.IpAddress != null && c.RemoteAccessEnabled)
            .OrderBy(c => c.Id)
            .FirstOrDefaultAsync(ct);
        // Leaving Deep mode gives a null target, so every chain is removed below while the
        // controller row stays untouched.
        var target = deepMode ? targetController?.IpAddress : null;

        // Called on every sweep, so the host routing follows the mode even when no VPN interface
        // is present.
        await SyncMasqueradeAsync(deepMode, ct);

        // _currentTarget records which target each interface's chain currently points at,
        // so a chain is only rebuilt when the target changes.
        foreach (var iface in VpnInterfaces)
        {
            // An interface that has gone away drops its chain and its record, so the DNAT is
            // rebuilt when the interface comes back.
            if (!await HasInterfaceAsync(iface, ct))
            {
                if (_currentTarget[iface] is not null)
                {
                    _log.LogInformation("Discovery proxy: {Iface} disappeared — removing DNAT", iface);
                    // Errors are ignored here because the rules that point at a vanished interface
                    // may no longer be reachable.
                    try { await RemoveChainAsync(iface, ct); } catch { }
                    _currentTarget[iface] = null;
                }
                continue;
            }

            if (target is null)
            {
                if (_currentTarget[iface] is not null)
                {
                    _log.LogInformation("Discovery proxy: no controllers — removing DNAT on {Iface}", iface);
                    await RemoveChainAsync(iface, ct);
                    _currentTarget[iface] = null;
                }
                continue;
            }

            // The record only changes after EnsureChainAsync returns; if it throws, the next sweep
            // rebuilds the chain.
            if (_currentTarget[iface] != target)
            {
                _log.LogInformation("Discovery proxy: routing {Iface} discovery traffic to {Target}", iface, target);
                await EnsureChainAsync(iface, target, ct);
                _currentTarget[iface] = target;
            }
        }
    }

    /// <summary>
    /// Enables IPv4 and IPv6 forwarding, which Deep-mode routing needs. Best-effort:
    /// a failure is logged once per path and existing behaviour stays.
    /// </summary>
    private async Task EnsureIpForwardingAsync(CancellationToken ct)
    {
        foreach (var path in ForwardingSysctls)
        {
            // Holds both paths that were enabled and paths that failed, so a failing path is
            // neither retried nor warned about again.
            if (_forwardingEnabled.Contains(path)) continue;
            try
            {
                var cur = (await File.ReadAllTextAsync(path, ct)).Trim();
                // An already-enabled path is left as it is, so this only writes when forwarding is
                // off.
                if (cur == "1") { _forwardingEnabled.Add(path); continue; }
                await File.WriteAllTextAsync(path, "1\n", ct);
                _forwardingEnabled.Add(path);
                _log.LogInformation("Discovery proxy: enabled {Path}", path);
            }
            catch (Exception ex)
            {
                // Only warn once per path. Add returns false when the path was already recorded.
                if (_forwardingEnabled.Add(path))
                    _log.LogWarning(ex, "Discovery proxy: could not enable {Path} — Deep-mode "
                        + "routing will not work until the host/container enables IP forwarding",
                        path);
            }
        }
    }

    /// <summary>
    /// Gives one chain per interface, for example "wt0" becomes IXVORIA-DISC-WT0.
    /// </summary>
    private static string ChainName(string iface) => $"IXVORIA-DISC-{iface.ToUpperInvariant()}";

    /// <summary>
    /// Creates (or flushes) the interface's NAT chain, fills it with DNAT rules to the
    /// target and the beacon REDIRECT, and links it at the top of PREROUTING unless it
    /// is linked already.
    /// </summary>
    private async Task EnsureChainAsync(string iface, string targetIp, CancellationToken ct)
    {
        var chain    = ChainName(iface);

        // Creating the chain fails once it exists, so the error is ignored; the flush after it
        // then clears any old rules.
        await RunAsync("iptables", ["-t", "nat", "-N", chain], ignoreErrors: true, ct: ct);
        await IptablesOrThrowAsync(["-t", "nat", "-F", chain], $"Could not flush {chain}", ct);

        foreach (var (proto, port) in Ports)
        {
            await IptablesOrThrowAsync(["-t", "nat", "-A", chain,
                "-i", iface, "-p", proto, "--dport", port.ToString(), "-j", "DNAT",
                "--to-destination", targetIp], $"Could not add DNAT rule to {chain}", ct);
        }

        // The UDP 4720 discovery beacon is redirected to the local port rather than forwarded.
        await IptablesOrThrowAsync(["-t", "nat", "-A", chain,
            "-i", iface, "-p", "udp", "--dport", "4720",
            "-j", "REDIRECT", "--to-ports", "4720"], $"Could not add REDIRECT rule to {chain}", ct);

        // The jump is only added when missing; on a retarget the chain is flushed and refilled in
        // place, so PREROUTING keeps a single jump.
        if (!await RunAsync("iptables", ["-t", "nat", "-C", "PREROUTING", "-i", iface,
                "-j", chain], ignoreErrors: true, ct: ct))
            await IptablesOrThrowAsync(["-t", "nat", "-I", "PREROUTING", "1", "-i", iface,
                "-j", chain], $"Could not link {chain} into PREROUTING", ct);
    }

    /// <summary>
    /// Runs one chain-setup command; a failure throws, so the target is not recorded as applied
    /// and the next sweep rebuilds the chain.
    /// </summary>
    private async Task IptablesOrThrowAsync(string[] args, string failure, CancellationToken ct)
    {
        if (!await RunAsync("iptables", args, ignoreErrors: false, ct: ct))
            throw new InvalidOperationException(failure);
    }

    /// <summary>
    /// Unlinks, flushes and deletes the interface's chain; each step tolerates the chain
    /// being absent.
    /// </summary>
    private async Task RemoveChainAsync(string iface, CancellationToken ct)
    {
        var chain = ChainName(iface);
        // The jump must be removed before the chain, because iptables refuses to delete a chain
        // that is still referenced.
        await RunAsync("iptables", ["-t", "nat", "-D", "PREROUTING", "-i", iface,
            "-j", chain], ignoreErrors: true, ct: ct);
        await RunAsync("iptables", ["-t", "nat", "-F", chain], ignoreErrors: true, ct: ct);
        await RunAsync("iptables", ["-t", "nat", "-X", chain], ignoreErrors: true, ct: ct);
    }

    private static async Task<bool> HasInterfaceAsync(string iface, CancellationToken ct)
    {
        // sysfs lists every network interface, so this works without the `ip` tool.
        try { return await Task.Run(() => Directory.Exists($"/sys/class/net/{iface}"), ct); }
        catch { return false; }
    }

    private async Task<bool> RunAsync(string file, string[] args, bool ignoreErrors, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        try
        {
            using var p = Process.Start(psi);
            // Returns false here as well, so callers treat a process that never started the same
            // way as a failed command.
            if (p is null) { if (!ignoreErrors) _log.LogWarning("Failed to start {Cmd}", file); return false; }
            await p.WaitForExitAsync(ct);
            if (p.ExitCode != 0 && !ignoreErrors)
            {
                // Standard error is only read for a failing command that is logged; when errors
                // are ignored it is never read.
                var err = await p.StandardError.ReadToEndAsync(ct);
                _log.LogWarning("{Cmd} {Args} failed ({Code}): {Err}", file, string.Join(' ', args), p.ExitCode, err.Trim());
            }
            return p.ExitCode == 0;
        }
        catch (Exception ex) when (ignoreErrors)
        {
            _log.LogDebug(ex, "Suppressed error running {Cmd}", file);
            return false;
        }
    }
}
