using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

/// <summary>
/// Hosted background service that runs Tailscale in "client" mode and connects
/// to whatever control plane the operator has configured. Supports both:
///
/// • Self-hosted Headscale or vanilla Tailscale — pass <c>login_server</c>
///   explicitly (saved on the user_settings row). Auth uses the standard
///   <c>tailscale_auth_key</c>.
///
/// • Official tailscale.com SaaS — leave login_server blank. Auth uses an
///   OAuth client: the service mints fresh single-use auth keys via the
///   Tailscale REST API on each fresh registration, then <c>tailscale up</c>
///   with that key. Needed on-host only on first registration after the
///   state row drops out (host rebuild, fresh image, manual reset) — every
///   subsequent restart reads the persistent state and never calls the
///   control plane interactively.
/// </summary>
public class TailscaleClientService : BackgroundService
{
    private const string DefaultLoginServer = "https://login.tailscale.com";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TailscaleApiService _api;
    private readonly ToolProvisioner _provisioner;
    private readonly ILogger<TailscaleClientService> _log;
    private readonly IOptions<AppSettings> _settings;

    private Process? _daemon;
    private string? _activeLoginServer;
    private DateTimeOffset? _startedAt;

    private TailscaleState _state = TailscaleState.Disabled;
    private string? _stateMessage;

    /// <summary>
    /// The config key (hash of login_server + auth_key + api_token) we've
    /// successfully reconciled to. Lets ReconcileAsync return fast when
    /// nothing has changed instead of tearing down + rebuilding.
    /// </summary>
    private string? _lastSuccessfulConfigKey;

    /// <summary>
    /// Hash of the last config we attempted to start with but failed. Lets
    /// the service back off — without this, every 30s reconcile would see
    /// the saved state file, decide no fresh registration was needed, and
    /// then retry the daemon with the exact config that just failed,
    /// producing a daemon-start/kill loop. The hash key means the user
    /// changing any field (paste a new OAuth secret, switch providers,
    /// etc.) busts the cache and a fresh attempt happens immediately.
    /// </summary>
    private string? _lastFailedConfigKey;

    // Always under ~/IxvoRia on desktop — survives MSIX updates and is
    // visible to the user. tailscaled requires an absolute path; ~/IxvoRia
    // is what the rest of the app uses for "system" data.
    private static string DesktopDir => Path.Combine(AppSettings.DefaultSystemPath, "tailscale");

    private static string DaemonStatePath
    {
        get
        {
            if (!RuntimeEnvironment.IsDesktop) return "/var/lib/tailscale/tailscaled.state";
            return Path.Combine(DesktopDir, "tailscaled.state");
        }
    }

    private static string DaemonSocketPath
    {
        get
        {
            if (!RuntimeEnvironment.IsDesktop) return "/var/run/tailscale/tailscaled.sock";
            if (OperatingSystem.IsWindows()) return @"\\.\pipe\ixvoria-tailscaled";
            // macOS / Linux: live alongside the state file in the writable
            // ~/IxvoRia area so the runtime never has to mkdir into a
            // sandbox-blocked /var/run/.
            return Path.Combine(DesktopDir, "tailscaled.sock");
        }
    }

    // Counting semaphore (cap=1): Release() while count==0 lets one pending
    // WaitAsync return immediately; multiple releases coalesce to one wake.
    private readonly SemaphoreSlim _reconcileSignal = new(0, 1);

    public TailscaleClientService(
        IServiceScopeFactory scopeFactory,
        TailscaleApiService api,
        ToolProvisioner provisioner,
        ILogger<TailscaleClientService> log,
        IOptions<AppSettings> settings)
    {
        _scopeFactory = scopeFactory;
        _api = api;
        _provisioner = provisioner;
        _log = log;
        _settings = settings;
    }

    /// <summary>
    /// This is a snapshot of fields written from the loop, the bring-up task and the Exited
    /// handler, so successive calls may disagree.
    /// </summary>
    public TailscaleClientStatus GetStatus() =>
        new(_state, _stateMessage, _activeLoginServer, _startedAt);

    /// <summary>
    /// True when this service has successfully brought tailscaled up and is
    /// running it now.
    /// </summary>
    public bool IsRunning => _state == TailscaleState.Running && _daemon is { HasExited: false };

    /// <summary>
    /// Path to the bundled (or discovered) <c>tailscale</c> CLI, populated
    /// once the binaries have been located.
    /// </summary>
    public string? TailscaleCli { get; private set; }

    public void RequestReconcile()
    {
        // An explicit request clears the failure cache, so a Reconfigure click retries even an
        // unchanged config that the back-off would otherwise skip.
        _lastFailedConfigKey = null;
        SignalReconcile();
    }

    private void SignalReconcile()
    {
        // The semaphore's max count is 1, so a second Release before the loop wakes throws.
        // Swallowing it coalesces repeated requests into one reconcile.
        try { _reconcileSignal.Release(); }
        catch (SemaphoreFullException) { /* already queued */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The short start delay gives the host time to finish starting before the first settings
        // read. Cancellation here means shutdown, so return without touching the daemon.
        try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Swallow individual reconcile failures so the loop keeps ticking —
        // otherwise a flaky control plane would permanently kill the
        // service until we restart IxvoRia.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await ReconcileAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Tailscale reconcile failed; will retry");
                SetState(TailscaleState.Error, ex.Message);
            }

            // Wake on RequestReconcile() (user clicked Reconfigure) or
            // every 30s as a health tick: detects exited tailscaled,
            // recreated state dir, OAuth token expiry. Poll errors abort
            // the wait empty — outer loop will reconcile.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                // Consumes one queued signal. A request made during the reconcile just finished is
                // therefore still seen, and triggers one more pass at once.
                await _reconcileSignal.WaitAsync(cts.Token);
                continue;                              // explicit resync
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                continue;                              // 30s tick — loop back
            }
            catch (OperationCanceledException) { break; }  // shutting down
        }

        // Stop tailscaled on the way out so no daemon outlives the host process.
        await StopDaemonAsync();
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        var settings = await ReadSettingsAsync(ct);
        // A missing settings row reads as "none", so Tailscale stays disabled until a provider is
        // saved.
        var provider = (settings.RemoteAccessProvider ?? "none").ToLowerInvariant();

        if (provider != "tailscale")
        {
            if (_daemon is not null) await StopDaemonAsync();
            // Clear the config cache so re-enabling Tailscale starts
            // fresh — otherwise a previous failure key could linger and
            // block the user's retry.
            _lastSuccessfulConfigKey = null;
            _lastFailedConfigKey = null;
            SetState(TailscaleState.Disabled, null);
            return;
        }

        string daemonBinary;
        string cliBinary;
        if (RuntimeEnvironment.IsDesktop)
        {
            // First-run on desktop pulls the real tailscale package. Surface
            // the state so the settings page can show "downloading…" while
            // ToolProvisioner does its ~25 MB job.
            var existing = _provisioner.TailscaleBinaryPaths;
            if (existing is null)
            {
                SetState(TailscaleState.Connecting, "Downloading the Tailscale client (~25 MB)…");
                existing = await _provisioner.EnsureTailscaleAsync(ct);
            }

            if (existing is null)
            {
                if (_daemon is not null) await StopDaemonAsync();
                SetState(TailscaleState.Error,
                    "Couldn't download the Tailscale client. Check the internet connection — it retries automatically.");
                return;
            }

            (daemonBinary, cliBinary) = existing.Value;
        }
        else
        {
            daemonBinary = FindBinary(_settings.Value.TailscaledPath ?? "tailscaled", "/usr/sbin/tailscaled", "/usr/local/sbin/tailscaled");
            cliBinary    = FindBinary(_settings.Value.TailscaleCliPath ?? "tailscale",  "/usr/bin/tailscale",   "/usr/local/bin/tailscale");

            if (daemonBinary is null || cliBinary is null)
            {
                if (_daemon is not null) await StopDaemonAsync();
                SetState(TailscaleState.NotInstalled,
                    "Tailscale not installed. Install tailscale (https://tailscale.com/download/linux) and restart IxvoRia.");
                return;
            }
        }

        // Published before auth resolution, so callers see the CLI path even while the state is
        // AwaitingAuthKey or Error.
        TailscaleCli = cliBinary;

        // Resolve auth method. Three cases:
        //   1. tailscale_auth_key set manually → use it (overrides everything).
        //   2. OAuth client + daemon state already exists → daemon presents the
        //      already-registered identity on restart; no key needed.
        //   3. OAuth client + no daemon state → we need to MINT an auth key
        //      for the next `tailscale up`.
        var loginServer = string.IsNullOrWhiteSpace(settings.TailscaleLoginServer)
            ? (string.IsNullOrWhiteSpace(_settings.Value.TailscaleLoginServer) ? DefaultLoginServer : _settings.Value.TailscaleLoginServer.Trim())
            : settings.TailscaleLoginServer.Trim();
        var apiToken     = settings.TailscaleApiToken?.Trim();
        var tailnet      = string.IsNullOrWhiteSpace(settings.TailscaleTailnet)
            ? "-"  // current tailnet, for tokens that were issued for one
            : settings.TailscaleTailnet.Trim();
        var overrideKey  = settings.TailscaleAuthKey?.Trim();

        string? authKeyForStartup = null;
        // The state file decides whether a key is needed at all. With state present, the daemon
        // reuses its saved identity and authKeyForStartup stays null.
        var stateExists = File.Exists(DaemonStatePath);

        if (!stateExists)
        {
            // A manually entered auth key takes priority over the OAuth client and skips the
            // tailnet checks and key minting.
            if (!string.IsNullOrEmpty(overrideKey))
            {
                authKeyForStartup = overrideKey;
            }
            else if (!string.IsNullOrEmpty(apiToken))
            {
                try
                {
                    var hostname = "ixvoria-" + SanitizeHostname(Environment.MachineName);
                    // Refuse to start if another online IxvoRia device is
                    // already on the tailnet under a *different* hostname.
                    // Two IxvoRias racing to advertise the same routes
                    // would confuse routing and black-hole traffic. Loud
                    // failure here is far better than silent black-holing.
                    await EnsureSoleIxvoRiaInstanceAsync(apiToken, tailnet, hostname, ct);

                    // First-time setup: make sure tag:ixvoria has an owner.
                    // No-op if the operator already owns it (the common
                    // case). On Headscale, tag isn't pre-declared in the
                    // ACL policy, so this is what stops `tailscale up` from
                    // immediately failing with "requested tags not valid".
                    await _api.EnsureTagOwnerAsync(apiToken, tailnet, "tag:ixvoria", ct);

                    var description = "IxvoRia " + SanitizeHostname(Environment.MachineName);
                    authKeyForStartup = await _api.CreateAuthKeyAsync(apiToken, tailnet, description, ct);
                    _log.LogInformation("Minted Tailscale auth key for fresh daemon registration");
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Failed to prepare Tailscale registration");
                    SetState(TailscaleState.Error, BuildPrepFailureMessage(ex));

                    // Mark this exact config as a known bad. Stops the
                    // reconcile-driven retry loop from re-trying with the
                    // same broken secret every 30 s. Cleared automatically
                    // when the operator pastes a fresh secret (different
                    // hash key).
                    _lastFailedConfigKey = ComputeConfigKey(apiToken, overrideKey, loginServer);

                    return;
                }
            }
            else
            {
                if (_daemon is not null) await StopDaemonAsync();
                SetState(TailscaleState.AwaitingAuthKey,
                    "Add your Tailscale OAuth client secret above so IxvoRia can link this device to your tailnet.");
                return;
            }
        }

        // This includes the no-state case with a just-minted key. The minted key is not part of
        // the hash, so the key is stable across mints.
        var configKey = ComputeConfigKey(apiToken, overrideKey, loginServer);
        // A manual key saved after the daemon came up on other settings replaces the saved
        // identity, so it is passed even with state present.
        if (stateExists && !string.IsNullOrEmpty(overrideKey)
            && _lastSuccessfulConfigKey is not null && _lastSuccessfulConfigKey != configKey)
            authKeyForStartup = overrideKey;

        // Skip rebuilding the daemon if nothing has changed AND the daemon
        // is currently up. Without this, every 30s health poll would
        // fall through to "tailscaled not running, restart it" and tear
        // down our tunnel whenever the process briefly hiccups.
        //
        // CRITICAL: don't tear the daemon down while it's coming up.
        // The 30 s loop ticker fires StopDaemon while our background
        // bring-up task is still awaiting WaitForSocketAsync /
        // RunUpAsync — the daemon is alive, the key matches,
        // but State isn't Running yet. Tearing them down here caused
        // the infinite kill-restart loop because the next tick re-saw
        // "still not Running" and stopped it again. Let the in-flight
        // bring-up own its terminal state transition.
        if (_state == TailscaleState.Connecting
            && _daemon is { HasExited: false })
        {
            return;
        }
        // A live daemon on an unchanged config is kept. The Running state is only re-asserted, for
        // example after a transient Error message.
        if (_daemon is { HasExited: false } && _lastSuccessfulConfigKey == configKey)
        {
            if (_state != TailscaleState.Running) SetState(TailscaleState.Running, null);
            return;
        }

        // Skip the retry if this exact config just failed. Without this
        // we'd see the daemon-restart-crash loop: every 30s reconcile
        // finds the state file, no OAuth registration needed, decides to
        // restart tailscaled, the daemon spawns, up fails again, repeat
        // forever. Hash key means a paste-new-secret / change-provider flow
        // immediately busts this and triggers a fresh attempt.
        if (_daemon is { HasExited: false } && _lastFailedConfigKey == configKey)
        {
            return;
        }

        // Any exited or mismatched daemon is torn down before a new one starts, so only one
        // tailscaled ever owns the state file and socket.
        if (_daemon is not null) await StopDaemonAsync();

        StartDaemon(daemonBinary);
        _activeLoginServer = loginServer;
        _startedAt = DateTimeOffset.UtcNow;
        SetState(TailscaleState.Connecting, "Starting Tailscale daemon…");

        // The bring-up runs off the reconcile loop so a slow `tailscale up` never blocks the 30 s
        // health tick. State stays Connecting meanwhile, which the Connecting guard above relies
        // on to leave the daemon alone.
        _ = Task.Run(async () =>
        {
            try
            {
                await WaitForSocketAsync(ct);
                await RunUpAsync(cliBinary, authKeyForStartup, loginServer, ct);
                // Record success before promoting to Running, so the next tick's config-key match
                // keeps the daemon instead of rebuilding it.
                _lastSuccessfulConfigKey = configKey;
                _lastFailedConfigKey = null;

                // Don't stomp on a state transition that happened while
                // `tailscale up` was running. If the daemon crashed or got
                // stopped in the meantime, `_state` will already be
                // Error / Disabled — overwriting it with `Running` would
                // flip the UI back to a healthy-looking lie. Only promote
                // to Running when the daemon is still up *and* we're still
                // in our `Connecting` state.
                if (_daemon is { HasExited: false } && _state == TailscaleState.Connecting)
                {
                    SetState(TailscaleState.Running, null);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "tailscale up failed");
                var humanMsg = $"tailscale up failed: {ex.Message}. Click Reconfigure to retry once you've checked the OAuth client.";
                SetState(TailscaleState.Error, humanMsg);

                // Cache the failed config key so reconcile-driven retries
                // back off until the user changes something. Without this,
                // the next 30s reconcile tick restarts the daemon with the
                // same broken config and the kill-restart loop returns.
                _lastFailedConfigKey = configKey;
                _lastSuccessfulConfigKey = null;

                // Most up failures with a temp authkey happen when the
                // saved tailscaled state has a different identity than
                // the now-minted key (e.g. after a headscale re-open or
                // OAuth rotation). Wipe the saved identity so the next
                // reconcile mints a fresh prebuilt key for a clean
                // re-registration.
                TryDeleteDaemonState();
            }
        }, ct);
    }
    /// <summary>
    /// Combined hash of the three reconcile-relevant fields. If any of
    /// these change (paste a new secret, switch login server, etc.), the
    /// reconcile loop will rebuild the daemon with the new config. Until
    /// then a daemon that's still running healthily is left alone.
    /// </summary>
    private static string ComputeConfigKey(string? apiToken, string? overrideKey, string loginServer)
    {
        // The "|" separators keep field boundaries distinct. For example, token "ab" with key "c"
        // hashes "ab|c|…" while token "a" with key "bc" hashes "a|bc|…". Nulls hash as empty
        // strings.
        var bytes = System.Text.Encoding.UTF8.GetBytes($"{apiToken ?? ""}|{overrideKey ?? ""}|{loginServer}");
        // The hash is uppercase hex SHA-256, 64 characters. Only equality matters.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Looks for IxvoRia devices on the tailnet (tagged tag:ixvoria or
    /// named ixvoria-*). An online one under a different hostname is a
    /// second install and aborts registration; the others are pruned so the
    /// new registration can take their slot.
    /// </summary>
    private async Task EnsureSoleIxvoRiaInstanceAsync(string apiToken, string tailnet, string ourHostname, CancellationToken ct)
    {
        List<TailscaleDevice> all;
        // A listing failure skips the whole check, including pruning, rather than blocking
        // registration.
        try { all = await _api.GetDevicesAsync(apiToken, tailnet, ct); }
        catch (Exception ex)
        {
            // If we can't list, we can't safely prune either — log and
            // proceed. Throwing here would block first-time setup
            // when the device API has a transient hiccup.
            _log.LogWarning(ex, "Could not list tailnet devices for single-instance check; proceeding");
            return;
        }

        // A device counts as IxvoRia's if it has the tag or either name starts with
        // "ixvoria-", case-insensitively.
        var onlyOurs = all.Where(d =>
            (d.Tags is not null && d.Tags.Contains("tag:ixvoria"))
            || d.Hostname?.StartsWith("ixvoria-", StringComparison.OrdinalIgnoreCase) == true
            || d.Name?.StartsWith("ixvoria-", StringComparison.OrdinalIgnoreCase) == true)
            .ToList();

        foreach (var candidate in onlyOurs)
        {
            // Match by complete hostname OR MagicDNS first label so a
            // shortened hostname still counts as "this host".
            var sameHost =
                string.Equals(candidate.Hostname, ourHostname, StringComparison.OrdinalIgnoreCase)
                || (candidate.Name?.StartsWith(ourHostname + ".", StringComparison.OrdinalIgnoreCase) ?? false);

            // We can't see another instance's local state, so the
            // strongest signal we have is "there's an ixvoria-* device
            // on the tailnet that isn't us and IS online right now" —
            // that's almost certainly another IxvoRia running on a
            // different host.
            if (!sameHost && candidate.ConnectedToControl)
            {
                throw new IxvoRiaInstanceConflictException(candidate.Hostname ?? candidate.Name ?? candidate.Id);
            }

            // Same hostname (or device that's offline): prune so the new
            // registration can take that slot.
            try
            {
                _log.LogInformation(
                    "Pruning offline IxvoRia device {Hostname} ({Id}) — same-host={Same}",
                    candidate.Hostname, candidate.Id, sameHost);
                // This runs for this host's own old entries, online or not, and for any offline
                // instance.
                await _api.DeleteDeviceAsync(apiToken, candidate.Id, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to prune offline IxvoRia device {Id}; continuing with registration", candidate.Id);
            }
        }
    }

    private static string BuildPrepFailureMessage(Exception ex)
    {
        if (ex is IxvoRiaInstanceConflictException conflict)
        {
            return $"Another IxvoRia is currently online on this tailnet ('{conflict.ConflictingHostname}'). "
                + "Stop that instance — or remove it from the Tailscale admin console — before configuring Tailscale here. "
                + "Two IxvoRias on the same tailnet would race each other for the same routes and one of them "
                + "would silently black-hole your remote-access traffic.";
        }

        var msg = ex.Message;
        // Classification rests on the text of the exception message, so a status code that appears
        // only in the body is still caught. "invalid_client" is matched case-insensitively.
        if (msg.Contains("401", StringComparison.Ordinal) || msg.Contains("invalid_client", StringComparison.OrdinalIgnoreCase))
        {
            return "Tailscale rejected the OAuth client secret. Re-generate one in Settings → OAuth clients and paste the new secret.";
        }
        if (msg.Contains("403", StringComparison.Ordinal))
        {
            // IxvoRia needs the combined "all" permission because in
            // addition to minting auth keys it also reads/writes the
            // tailnet ACL policy (so we can add tag:ixvoria to
            // tagOwners).
            return "Your OAuth client doesn't have enough access. Re-generate it with the 'all' scope "
                 + "(single button in Tailscale's admin) and paste the new secret. IxvoRia needs "
                 + "to read/update the policy and mint a tagged auth key on your behalf.";
        }
        return "Couldn't link this device to your tailnet: " + msg;
    }

    private void StartDaemon(string binary)
    {
        _log.LogInformation("Starting tailscaled");

        // Make sure the parent dir for the socket exists. --socket= takes
        // an explicit path so we're compatible with non-root users on
        // desktop.
        if (!OperatingSystem.IsWindows())
        {
            // On Windows the socket is a named pipe, so there is no directory to create.
            try { Directory.CreateDirectory(Path.GetDirectoryName(DaemonSocketPath)!); }
            catch { /* will fail loudly below */ }
        }

        // Directory errors are ignored here. A missing directory shows up as a tailscaled start
        // failure or exit instead.
        try { Directory.CreateDirectory(Path.GetDirectoryName(DaemonStatePath)!); }
        catch { /* will fail loudly below */ }

        // Inside a container /dev/net/tun may be missing, so tailscaled
        // can't allocate tailscale0. If the device is missing, create it
        // via mknod.
        if (!RuntimeEnvironment.IsDesktop)
        {
            // Only server installs use a kernel TUN. Desktop uses userspace networking, so the
            // device node isn't needed there.
            EnsureTunDevice();
        }

        // The state and socket paths match those used by RunUpAsync and the state-file checks, so
        // all three see the same daemon.
        var psi = new ProcessStartInfo
        {
            FileName = binary,
            ArgumentList =
            {
                "--state=" + DaemonStatePath,
                "--socket=" + DaemonSocketPath,
                // Userspace networking on desktop avoids needing elevated
                // privileges to create a TUN device and change routes.
                RuntimeEnvironment.IsDesktop ? "--tun=userspace-networking" : "--tun=tailscale0",
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // No env vars: the auth key and login server are passed to
        // `tailscale up` instead (where they're stable flags).

        _daemon = Process.Start(psi);
        if (_daemon is null)
        {
            SetState(TailscaleState.Error, "Failed to start tailscaled process.");
            return;
        }

        // Both redirected pipes must be drained, or a full pipe buffer can stall tailscaled.
        _ = StreamAsync(_daemon.StandardOutput, LogLevel.Information);
        _ = StreamAsync(_daemon.StandardError,  LogLevel.Warning);

        // Always watch for unexpected exits. Otherwise the Settings page
        // would claim Running forever after the daemon dies behind our
        // back. Flip the local state to Error and ask for a reconcile.
        _daemon.EnableRaisingEvents = true;
        _daemon.Exited += (_, _) =>
        {
            _log.LogWarning("tailscaled exited (code={Code})", _daemon?.ExitCode);
            SetState(TailscaleState.Error, $"tailscaled exited with code {_daemon?.ExitCode}");
            // This goes through RequestReconcile, which clears the failure cache, so an exit
            // always leads to a restart attempt on the next pass.
            RequestReconcile();
        };
    }

    /// <summary>
    /// Called when <c>tailscale up</c> fails — the saved identity is most
    /// likely stale (rotated key, control-plane DB reset, host-name change).
    /// Nuking the state file lets the next reconcile mint a fresh authkey,
    /// register a clean identity, and self-heal. The trade is the existing
    /// tailnet IP might flip once, which is acceptable for a clean re-setup.
    /// </summary>
    private void TryDeleteDaemonState()
    {
        try
        {
            if (File.Exists(DaemonStatePath))
            {
                File.Delete(DaemonStatePath);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Couldn't delete tailscaled state file");
        }
    }

    /// <summary>
    /// Linux docker containers and bare minimal kernels don't always have a
    /// /dev/net/tun node even when the driver is loaded. Create it ourselves
    /// with the standard tun char-device numbers (10:200).
    /// </summary>
    private void EnsureTunDevice()
    {
        // An existing node is never recreated.
        if (File.Exists("/dev/net/tun")) return;

        try
        {
            Directory.CreateDirectory("/dev/net");
            var psi = new ProcessStartInfo
            {
                FileName  = "mknod",
                ArgumentList = { "/dev/net/tun", "c", "10", "200" },
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };
            using var p = Process.Start(psi);
            if (p is null) { _log.LogWarning("Failed to spawn mknod for /dev/net/tun"); return; }
            // The wait is bounded at 3 s. ExitCode is then read even if mknod is still running.
            p.WaitForExit(3000);
            if (p.ExitCode != 0) { _log.LogWarning("mknod /dev/net/tun returned {Code}: {Err}", p.ExitCode, p.StandardError.ReadToEnd().Trim()); return; }
            try { File.SetUnixFileMode("/dev/net/tun", UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch { /* mode setting is cosmetic for tun */ }
            _log.LogInformation("Created /dev/net/tun for tailscaled");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Couldn't create /dev/net/tun — tailscaled will fail to start");
        }
    }

    private async Task WaitForSocketAsync(CancellationToken ct)
    {
        // Up to 5 s for the socket file to appear.
        for (var i = 0; i < 20; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(DaemonSocketPath)) return;
            try { await Task.Delay(250, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunUpAsync(string cliBinary, string? authKey, string loginServer, CancellationToken ct)
    {
        var args = new List<string>
        {
            "--socket=" + DaemonSocketPath,
            "up",
            "--hostname=ixvoria-" + SanitizeHostname(Environment.MachineName),
            "--accept-dns=false",
            "--accept-routes=false",
            // Tag this device as IxvoRia-owned. The OAuth client that
            // minted our auth key has tag:ixvoria in its tag list.
            "--advertise-tags=tag:ixvoria",
            "--reset",
        };

        // With a saved state no key is passed, and the daemon re-presents its registered identity.
        if (!string.IsNullOrEmpty(authKey))
        {
            args.Add("--authkey=" + authKey);
        }

        if (!string.Equals(loginServer, DefaultLoginServer, StringComparison.OrdinalIgnoreCase))
        {
            args.Add("--login-server=" + loginServer);
        }

        var psi = new ProcessStartInfo
        {
            FileName = cliBinary,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        _log.LogInformation("Running tailscale up → {LoginServer}", loginServer);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start tailscale up");
        // Both reads start before the wait for exit, so a child filling one pipe cannot deadlock
        // against WaitForExitAsync.
        var stdoutTask = p.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);

        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        if (!string.IsNullOrWhiteSpace(stdout)) _log.LogInformation("[tailscale] {Out}", stdout.Trim());
        if (!string.IsNullOrWhiteSpace(stderr)) _log.LogWarning("[tailscale] {Err}", stderr.Trim());

        if (p.ExitCode != 0)
        {
            // The exception message carries stderr, which becomes part of the Error text shown in
            // the UI.
            throw new InvalidOperationException($"tailscale up exited with code {p.ExitCode}: {stderr.Trim()}");
        }
    }

    private async Task StopDaemonAsync()
    {
        var p = _daemon;
        // The fields are cleared before awaiting, so reconcile and IsRunning see no daemon while
        // the old one is still shutting down.
        _daemon = null;
        _activeLoginServer = null;
        if (p is null) return;

        try
        {
            if (!p.HasExited)
            {
                _log.LogInformation("Stopping tailscaled");
                // Killing the entire tree also ends any child processes. The wait is capped at 5
                // s, and a timeout is only logged.
                p.Kill(entireProcessTree: true);

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await p.WaitForExitAsync(timeout.Token);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Error while stopping tailscaled");
        }
        finally
        {
            try { p.Dispose(); } catch { }
        }
    }

    private async Task StreamAsync(StreamReader reader, LogLevel level)
    {
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                _log.Log(level, "[tailscaled] {Line}", line);
            }
        }
        catch { /* process exit */ }
    }

    private async Task<UserSettingsSnapshot> ReadSettingsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // Only the first settings row is read, without tracking. The scope is per call because the
        // DbContext is scoped while this service is a singleton.
        var row = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        return new UserSettingsSnapshot(
            RemoteAccessProvider: row?.RemoteAccessProvider ?? "none",
            TailscaleLoginServer: row?.TailscaleLoginServer,
            TailscaleTailnet:     row?.TailscaleTailnet,
            TailscaleAuthKey:     row?.TailscaleAuthKey,
            TailscaleApiToken:    row?.TailscaleApiToken);
    }

    private void SetState(TailscaleState state, string? message)
    {
        // Unchanged state and message are left as they are.
        if (_state == state && _stateMessage == message) return;
        _state = state;
        _stateMessage = message;
    }

    private static string? FindBinary(params string[] candidates)
    {
        foreach (var c in candidates)
        {
            try
            {
                var psi = new ProcessStartInfo(c, "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    UseShellExecute        = false,
                };
                // A candidate counts as found only if `--version` exits with code 0 within 3 s.
                // Start failures such as a missing file are caught and the next path is tried.
                using var p = Process.Start(psi);
                if (p is null) continue;
                p.WaitForExit(3000);
                if (p.ExitCode == 0) return c;
            }
            catch { /* not here */ }
        }
        return null;
    }

    private static string SanitizeHostname(string input)
    {
        var sb = new System.Text.StringBuilder(input.Length);
        foreach (var ch in input.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        var s = sb.ToString().Trim('-');
        // If nothing remains after trimming dashes, for example a name of "--", the fallback is
        // "ixvoria", giving hostname "ixvoria-ixvoria".
        return string.IsNullOrEmpty(s) ? "ixvoria" : s;
    }

    private record UserSettingsSnapshot(
        string RemoteAccessProvider,
        string? TailscaleLoginServer,
        string? TailscaleTailnet,
        string? TailscaleAuthKey,
        string? TailscaleApiToken);
}
