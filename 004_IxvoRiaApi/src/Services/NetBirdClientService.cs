using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

/// <summary>State of the local NetBird client as <see cref="NetBirdClientService"/> runs it.</summary>
public enum NetBirdState
{
    /// <summary>NetBird is not the selected remote-access provider.</summary>
    Disabled,
    /// <summary>The netbird command-line client was not found.</summary>
    NotInstalled,
    /// <summary>No setup key is configured and the client is not connected yet.</summary>
    AwaitingSetupKey,
    Connecting,
    Running,
    Error,
}

/// <summary>Connection state of the local peer with a message to show; ManagementUrl and LastStartedAt are null when unknown.</summary>
public record NetBirdClientStatus(NetBirdState State, string Message, string? ManagementUrl, DateTimeOffset? LastStartedAt);

/// <summary>
/// Hosted service that keeps the local NetBird client connected while NetBird is the selected
/// remote-access provider: it runs <c>netbird up</c> with the saved setup key and management URL
/// (user settings, else IxvoRia:NetBirdManagementUrl, else NetBird Cloud), checks
/// <c>netbird status</c> every 30 s, and runs <c>netbird down</c> when another provider is chosen.
/// A config that just failed is not retried until it changes or a reconcile is requested.
/// </summary>
public class NetBirdClientService : BackgroundService
{
    private const string DefaultManagementUrl = "https://api.netbird.io";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ToolProvisioner _provisioner;
    private readonly IOptions<AppSettings> _settings;
    private readonly ILogger<NetBirdClientService> _log;
    private readonly SemaphoreSlim _reconcileSignal = new(0, 1);

    private NetBirdState _state = NetBirdState.Disabled;
    private string? _stateMessage;
    private string? _managementUrl;
    private DateTimeOffset? _startedAt;
    private string? _cli;
    private string? _lastSuccessfulConfigKey;
    private string? _lastFailedConfigKey;

    public NetBirdClientService(
        IServiceScopeFactory scopeFactory,
        ToolProvisioner provisioner,
        IOptions<AppSettings> settings,
        ILogger<NetBirdClientService> log)
    {
        _scopeFactory = scopeFactory;
        _provisioner = provisioner;
        _settings = settings;
        _log = log;
    }

    public NetBirdClientStatus GetStatus() =>
        new(_state, _stateMessage ?? string.Empty, _managementUrl, _startedAt);

    /// <summary>Asks for a reconcile now; clears the failure back-off so an unchanged config is tried again.</summary>
    public void RequestReconcile()
    {
        _lastFailedConfigKey = null;
        try { _reconcileSignal.Release(); }
        catch (SemaphoreFullException) { /* already queued */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await ReconcileAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "NetBird reconcile failed; will retry");
                SetState(NetBirdState.Error, ex.Message);
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            try { await _reconcileSignal.WaitAsync(cts.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* health tick */ }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var settings = await db.UserSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var provider = (settings?.RemoteAccessProvider ?? "none").ToLowerInvariant();

        if (provider != "netbird")
        {
            // Only a client this service brought up is taken down.
            if (_cli is not null && _lastSuccessfulConfigKey is not null)
                await RunCliAsync(_cli, ["down"], ct);
            _lastSuccessfulConfigKey = null;
            _lastFailedConfigKey = null;
            _managementUrl = null;
            SetState(NetBirdState.Disabled, null);
            return;
        }

        var cli = await LocateCliAsync(ct);
        if (cli is null)
        {
            SetState(NetBirdState.NotInstalled, RuntimeEnvironment.IsDesktop
                ? "Couldn't download the NetBird client. Check the internet connection — it retries automatically."
                : "NetBird not installed. Install the netbird client and restart IxvoRia.");
            return;
        }
        _cli = cli;

        var managementUrl = !string.IsNullOrWhiteSpace(settings?.NetBirdManagementUrl) ? settings!.NetBirdManagementUrl!.Trim()
            : !string.IsNullOrWhiteSpace(_settings.Value.NetBirdManagementUrl) ? _settings.Value.NetBirdManagementUrl!.Trim()
            : DefaultManagementUrl;
        var setupKey = settings?.NetBirdSetupKey?.Trim();
        var configKey = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{setupKey}|{managementUrl}")));
        _managementUrl = managementUrl;

        var connected = await IsConnectedAsync(cli, ct);
        if (connected && (_lastSuccessfulConfigKey == configKey || string.IsNullOrEmpty(setupKey)))
        {
            if (_state != NetBirdState.Running) SetState(NetBirdState.Running, null);
            return;
        }

        if (string.IsNullOrEmpty(setupKey))
        {
            SetState(NetBirdState.AwaitingSetupKey, "Add a NetBird setup key above so IxvoRia can join your network.");
            return;
        }

        if (_lastFailedConfigKey == configKey) return;

        SetState(NetBirdState.Connecting, "Connecting to NetBird…");
        _startedAt = DateTimeOffset.UtcNow;
        var (exit, output) = await RunCliAsync(cli,
            ["up", "--setup-key", setupKey, "--management-url", managementUrl,
             "--hostname", "ixvoria-" + SanitizeHostname(Environment.MachineName)], ct);
        if (exit != 0)
        {
            _lastFailedConfigKey = configKey;
            _lastSuccessfulConfigKey = null;
            SetState(NetBirdState.Error, $"netbird up failed: {output}. Click Reconfigure to retry once you've checked the setup key.");
            return;
        }

        _lastSuccessfulConfigKey = configKey;
        _lastFailedConfigKey = null;
        SetState(NetBirdState.Running, null);
    }

    private async Task<string?> LocateCliAsync(CancellationToken ct)
    {
        if (RuntimeEnvironment.IsDesktop)
            return _provisioner.NetBirdBinaryPath ?? await _provisioner.EnsureNetBirdAsync(ct);

        var configured = _settings.Value.NetBirdCliPath;
        if (!string.IsNullOrWhiteSpace(configured)) return File.Exists(configured) ? configured : null;
        return new[] { "/usr/bin/netbird", "/usr/local/bin/netbird" }.FirstOrDefault(File.Exists)
            ?? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, "netbird")).FirstOrDefault(File.Exists);
    }

    /// <summary>True when <c>netbird status</c> reports the management server as connected.</summary>
    private async Task<bool> IsConnectedAsync(string cli, CancellationToken ct)
    {
        var (exit, output) = await RunCliAsync(cli, ["status"], ct);
        return exit == 0 && Regex.IsMatch(output, @"Management:\s*Connected", RegexOptions.IgnoreCase);
    }

    private async Task<(int ExitCode, string Output)> RunCliAsync(string cli, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        var lines = new List<string>();
        try
        {
            var exit = await OptionalToolProcessRunner.RunProcessAsync(cli, arguments, null,
                line => { lines.Add(line); return Task.CompletedTask; },
                line => { lines.Add(line); return Task.CompletedTask; },
                TimeSpan.FromMinutes(2), ct, null);
            return (exit, string.Join('\n', lines).Trim());
        }
        catch (Exception ex) when (ex is TimeoutException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (-1, ex.Message);
        }
    }

    private void SetState(NetBirdState state, string? message)
    {
        _state = state;
        _stateMessage = message;
    }

    private static string SanitizeHostname(string input)
    {
        var s = new string(input.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return string.IsNullOrEmpty(s) ? "ixvoria" : s;
    }
}
