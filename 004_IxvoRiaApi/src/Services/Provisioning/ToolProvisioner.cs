using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Provisions the native tools IxvoRia needs into the tools folder under the
/// data root. It is the single source of truth for the Siril status that
/// endpoints and the hub read.
///
/// What's pinned, because it ships to users' machines:
/// - <b>Siril</b> 1.4.4 — the arm64 .dmg on macOS, the Windows zip on Windows,
///   both SHA256-pinned. On macOS a "headless install" is just the .app copied
///   out of the disk image.
/// - <b>python</b> 3.12.13 — python-build-standalone aarch64-apple-darwin
///   install_only. A self-contained, relocatable interpreter that Siril's
///   python venv is built on.
/// - <b>NetBird</b> — the release archives from GitHub, SHA256-pinned per
///   platform.
/// - <b>Tailscale</b> — per-platform archives of the tailscaled + tailscale
///   binaries, SHA256-pinned per platform and hosted as IxvoRia release
///   artifacts.
/// </summary>
public class ToolProvisioner
{
    // Siril standalone — arm64 .dmg and Windows zip. The version is part of the
    // release filename, so it is pinned everywhere.
    private const string SirilVersion = "1.4.4";
    private const string SirilArm64Url =
        "https://free-astro.org/download/siril-1.4.4-arm64-3.dmg";
    private const string SirilArm64Sha256 =
        "9ac8a10566a209baebc4f28ac6c9cbd5e2c7c27f030e66812c2f32d7b6239507";
    private const string SirilWinUrl =
        "https://free-astro.org/download/siril-1.4.4-ucrt64_win.zip";
    private const string SirilWinSha256 =
        "ab276bedd3e805d523c535c1fe813fd68ad4f9dd1c1e5367278b6d027e53a6ee";

    // python-build-standalone (astral-sh), aarch64-apple-darwin install_only.
    // Release tag is a build date; the version inside is the interpreter.
    private const string PythonVersion = "3.12.13";
    private const string PythonArm64Url =
        "https://github.com/astral-sh/python-build-standalone/releases/download/" +
        "20260623/cpython-3.12.13+20260623-aarch64-apple-darwin-install_only.tar.gz";
    private const string PythonArm64Sha256 =
        "3724aa4dafb5f7b6c2cf98e89914e4248dc6bd2fe40407df4a2d73de99615f16";

    // NetBird — GitHub release archives, SHA256-pinned per platform.
    private const string NetBirdVersion = "0.74.6";

    // Tailscale — per-platform archives rehosted as immutable IxvoRia release
    // artifacts, SHA256-pinned per platform.
    private const string TailscaleVersion = "1.98.9";
    private const string TailscaleBaseUrl = "https://releases.example/ixvoria/tools/tailscale";

    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<ToolProvisioner> _logger;
    private readonly object _gate = new();
    /// <summary>IxvoRia:NetBirdDownloadUrl and IxvoRia:TailscaleDownloadUrl replace the release hosts; the SHA-256 pins still apply.</summary>
    private readonly string _netBirdReleases;
    private readonly string _tailscaleBaseUrl;

    private ToolState _siril;
    private string? _sirilCliPath;

    /// <summary>Tools live next to the backend databases.</summary>
    private static string ToolsRoot => Path.Combine(AppSettings.DefaultSystemPath, "tools");

    /// <summary>The managed python's bin dir.</summary>
    private static string PythonBinPath => Path.Combine(ToolsRoot, "python", "bin");

    public ToolProvisioner(IHubContext<IxvoRiaHub> hub, ILogger<ToolProvisioner> logger,
        Microsoft.Extensions.Options.IOptions<AppSettings> settings)
    {
        _hub = hub;
        _logger = logger;
        _netBirdReleases = (settings.Value.NetBirdDownloadUrl ?? "https://github.com/netbirdio/netbird/releases/download").TrimEnd('/');
        _tailscaleBaseUrl = (settings.Value.TailscaleDownloadUrl ?? TailscaleBaseUrl).TrimEnd('/');
        // The initial state comes from disk only; nothing is downloaded until EnsureInstalledAsync
        // runs.
        _siril = InitialSirilState();
    }

    private ToolState InitialSirilState() => RuntimeEnvironment.Platform switch
    {
        PlatformKind.MacOS =>
            // Ready only on Apple Silicon with both the pinned Siril and the
            // managed python on disk.
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                && TryResolveInstalledSiril(out var cli)
                && File.Exists(Path.Combine(PythonBinPath, "python3"))
                ? (_sirilCliPath = cli, new ToolState("Siril", "Ready", 100, SirilVersion, null)).Item2
                : new ToolState("Siril", "NotStarted", 0, null, null),
        PlatformKind.Windows =>
            TryResolveInstalledSiril(out var cliWin)
                ? (_sirilCliPath = cliWin, new ToolState("Siril", "Ready", 100, SirilVersion, null)).Item2
                : new ToolState("Siril", "NotStarted", 0, null, null),
        _ => new ToolState("Siril", "Ready", 100, null, null),
    };

    /// <summary>The managed siril-cli inside the tools tree: the .app bundle's
    /// binary on macOS, <c>bin/siril-cli.exe</c> on Windows.</summary>
    private static string ManagedSirilCli => RuntimeEnvironment.Platform switch
    {
        PlatformKind.Windows => Path.Combine(
            ToolsRoot, "siril", "bin", "siril-cli.exe"),
        _ => Path.Combine(
            ToolsRoot, "siril", "Siril.app", "Contents", "MacOS", "siril-cli"),
    };

    /// <summary>True when the managed siril-cli exists and the version marker
    /// matches the pinned version.</summary>
    private static bool TryResolveInstalledSiril(out string cli)
    {
        cli = ManagedSirilCli;
        var marker = Path.Combine(ToolsRoot, "siril", ".version");
        try
        {
            // Any I/O error while reading the marker counts as not installed rather than
            // propagating.
            return File.Exists(cli)
                   && File.Exists(marker)
                   && File.ReadAllText(marker).Trim() == SirilVersion;
        }
        catch { return false; }
    }

    /// <summary>The provisioned siril-cli, or <c>null</c> when it isn't ready.</summary>
    public string? SirilCliPath => _sirilCliPath;

    /// <summary>Siril's python venv, in Siril's user config dir outside the
    /// signed bundle.</summary>
    private static string SirilVenvPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Application Support", "org.siril.Siril", "siril", "venv");

    /// <summary>
    /// Pre-build the venv with the MANAGED python. Siril builds it itself on
    /// first use with whatever <c>python3</c> it finds on PATH; building it here
    /// first makes it use ours. Non-fatal: a failure is only logged.
    /// </summary>
    private async Task EnsureSirilVenvAsync(CancellationToken ct)
    {
        var venv = SirilVenvPath;
        var cfg = Path.Combine(venv, "pyvenv.cfg");
        try
        {
            // This is a plain substring test against the pyvenv.cfg text. Any venv whose config
            // mentions the managed bin path is kept as is.
            if (File.Exists(cfg) && File.ReadAllText(cfg).Contains(PythonBinPath))
                return; // already pointing at ours

            Directory.CreateDirectory(Path.GetDirectoryName(venv)!);
            // A venv built on another python is replaced whole.
            if (Directory.Exists(venv))
                Directory.Delete(venv, true);

            var python = Path.Combine(PythonBinPath, "python3");
            // A failed or cancelled run here is caught below and only logged. Siril then still
            // reports Ready and builds its own venv later.
            await RunAsync(python, ["-m", "venv", venv], ct);
            _logger.LogInformation("Pre-built Siril's python venv with the managed python.");
        }
        catch (Exception e)
        {
            _logger.LogWarning("Could not pre-build Siril venv: {Message}", e.Message);
        }
    }

    /// <summary>Snapshot of every managed tool's state.</summary>
    public DependenciesStatus GetStatus()
    {
        var tools = new[] { _siril };
        return new DependenciesStatus(
            tools.Any(t => t.Status is "Downloading" or "Installing" or "NotStarted"),
            tools.All(t => t.Status == "Ready"),
            tools);
    }

    /// <summary>
    /// Ensures every managed tool is installed for the current platform.
    /// </summary>
    public async Task EnsureInstalledAsync(CancellationToken ct)
    {
        // macOS — python + the .dmg; Windows — the zip. Other platforms have
        // nothing to provision.
        switch (RuntimeEnvironment.Platform)
        {
            case PlatformKind.MacOS:
                await ProvisionSirilMacAsync(ct);
                break;
            case PlatformKind.Windows:
                await ProvisionSirilWindowsAsync(ct);
                break;
        }
    }

    /// <summary>Windows Siril provisioning — downloads + SHA256-verifies the zip,
    /// unzips it into the tools tree and stamps the version marker.</summary>
    private async Task ProvisionSirilWindowsAsync(CancellationToken ct)
    {
        var sirilDir = Path.Combine(ToolsRoot, "siril");

        if (TryResolveInstalledSiril(out var cli))
        {
            _sirilCliPath = cli;
            SetSiril("Ready", 100, SirilVersion);
            return;
        }

        try
        {
            SetSiril("Downloading", 0, SirilVersion);
            // The temp file name carries only the version, so a leftover from an earlier run is
            // overwritten by File.Create.
            var zip = Path.Combine(Path.GetTempPath(), $"ixvoria-siril-{SirilVersion}.zip");
            await DownloadAsync(SirilWinUrl, zip, pct => SetSiril("Downloading", pct, SirilVersion), ct);

            await using (var fs = File.OpenRead(zip))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                if (hash != SirilWinSha256)
                    throw new InvalidOperationException($"Siril download checksum mismatch (got {hash}).");
            }

            SetSiril("Installing", 100, SirilVersion);
            // The archive unpacks to a top-level "siril/" — stage it, then
            // move it into place.
            var scratch = sirilDir + ".partial";
            // The zip holds a top-level "siril" folder, so only that subfolder is moved and the
            // scratch shell is deleted afterwards.
            if (Directory.Exists(scratch))
                Directory.Delete(scratch, true);
            if (Directory.Exists(sirilDir))
                Directory.Delete(sirilDir, true);

            Directory.CreateDirectory(ToolsRoot);
            // ExtractToDirectory throws if scratch already holds files, which is why any leftover
            // scratch is removed first.
            await Task.Run(() => ZipFile.ExtractToDirectory(zip, scratch), ct);

            Directory.Move(Path.Combine(scratch, "siril"), sirilDir);
            try { Directory.Delete(scratch, true); } catch { }

            cli = Path.Combine(sirilDir, "bin", "siril-cli.exe");
            if (!File.Exists(cli))
                throw new InvalidOperationException("siril-cli.exe was not found after install.");

            // As on macOS, the marker comes after the binary check so a partial tree never counts
            // as installed.
            await File.WriteAllTextAsync(Path.Combine(sirilDir, ".version"), SirilVersion, ct);
            try { File.Delete(zip); } catch { }

            _sirilCliPath = cli;
            SetSiril("Ready", 100, SirilVersion);
            _logger.LogInformation("Siril {Version} provisioned at {Path}", SirilVersion, cli);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Siril provisioning failed");
            // Failures are reported as status, not thrown. Callers of EnsureInstalledAsync see a
            // Failed state with the exception message instead.
            SetSiril("Failed", 0, SirilVersion, e.Message);
        }
    }

    /// <summary>macOS Siril provisioning — python + .dmg install (arm64 only).</summary>
    private async Task ProvisionSirilMacAsync(CancellationToken ct)
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
        {
            // Only the arm64 build is pinned so far.
            SetSiril("Unsupported", 0, null,
                "Automatic Siril install currently supports Apple Silicon only.");
            return;
        }

        var sirilDir = Path.Combine(ToolsRoot, "siril");
        var appPath = Path.Combine(sirilDir, "Siril.app");
        var cli = Path.Combine(appPath, "Contents", "MacOS", "siril-cli");
        var marker = Path.Combine(sirilDir, ".version");

        // Already installed — still ensure the python venv exists, so an
        // install an older build left without one heals on the next start.
        var pythonPresent = File.Exists(Path.Combine(PythonBinPath, "python3"));
        // An installed Siril without the managed python falls through to the install path. There
        // python is fetched, and the .dmg step is skipped because TryResolveInstalledSiril already
        // succeeds.
        if (TryResolveInstalledSiril(out var installed) && pythonPresent)
        {
            _sirilCliPath = installed;
            await EnsureSirilVenvAsync(ct);
            SetSiril("Ready", 100, SirilVersion);
            return;
        }

        try
        {
            SetSiril("Downloading", 0, SirilVersion);

            // Siril builds its script venv with whatever `python3` is on PATH,
            // so the managed python is provisioned first.
            if (!pythonPresent)
                await ProvisionPythonAsync(ct);

            // This re-check fills cli with the managed path, which is used at the end whether or
            // not the .dmg branch runs.
            if (!TryResolveInstalledSiril(out cli))
            {
                // Copy the .dmg's Siril.app into the tools tree.
                Directory.CreateDirectory(sirilDir);
                var dmg = Path.Combine(Path.GetTempPath(), $"ixvoria-siril-{SirilVersion}.dmg");
                await DownloadAsync(SirilArm64Url, dmg,
                    pct => SetSiril("Downloading", pct, SirilVersion), ct);

                await using (var fs = File.OpenRead(dmg))
                {
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                    if (hash != SirilArm64Sha256)
                        throw new InvalidOperationException($"Siril download checksum mismatch (got {hash}).");
                }

                SetSiril("Installing", 100, SirilVersion);
                var mount = await MountAsync(dmg, ct);
                try
                {
                    // ditto preserves the bundle's signature and symlinks.
                    // Stage the copy and move it into place so an interrupted
                    // install doesn't leave a half-copied bundle behind.
                    var source = Path.Combine(mount, "Siril.app");
                    var staged = appPath + ".partial";
                    // Directory.Move fails if the destination exists, so both the stale staging
                    // copy and the old bundle are removed first.
                    if (Directory.Exists(staged))
                        Directory.Delete(staged, true);
                    if (Directory.Exists(appPath))
                        Directory.Delete(appPath, true);
                    await RunAsync("ditto", [source, staged], ct);
                    Directory.Move(staged, appPath);
                }
                finally
                {
                    // The image is detached even when the copy fails. A failed detach is ignored
                    // so it cannot hide the copy's own error.
                    await DetachAsync(mount, ct);
                }

                // The bundle comes off a downloaded .dmg, so Gatekeeper
                // quarantines it; strip that flag recursively so it launches.
                await RunAsync("xattr", ["-dr", "com.apple.quarantine", appPath], ct);

                if (!File.Exists(cli))
                    throw new InvalidOperationException("siril-cli was not found after install.");

                // The version marker is written last. An install interrupted before this point is
                // not recognised as ready on the next start and is redone.
                await File.WriteAllTextAsync(marker, SirilVersion, ct);
                try { File.Delete(dmg); } catch { }
            }

            await EnsureSirilVenvAsync(ct);
            _sirilCliPath = cli;
            SetSiril("Ready", 100, SirilVersion);
            _logger.LogInformation("Siril {Version} provisioned at {Path}", SirilVersion, cli);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Siril provisioning failed");
            SetSiril("Failed", 0, SirilVersion, e.Message);
        }
    }

    /// <summary>Downloads, verifies and unpacks the pinned standalone python
    /// into <c>tools/python</c>.</summary>
    private async Task ProvisionPythonAsync(CancellationToken ct)
    {
        var pythonRoot = Path.Combine(ToolsRoot, "python");
        var tarball = Path.Combine(Path.GetTempPath(), $"ixvoria-python-{PythonVersion}.tar.gz");
        await DownloadAsync(PythonArm64Url, tarball,
            pct => SetSiril("Downloading", pct, SirilVersion), ct);

        await using (var fs = File.OpenRead(tarball))
        {
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
            if (hash != PythonArm64Sha256)
                throw new InvalidOperationException($"Python download checksum mismatch (got {hash}).");
        }

        // Unpack into a scratch directory, then move it into place.
        var staged = pythonRoot + ".partial";
        if (Directory.Exists(staged))
            Directory.Delete(staged, true);
        // The old python is deleted before the new tree is ready. A failure after this leaves no
        // managed python, and the next run treats it as absent.
        if (Directory.Exists(pythonRoot))
            Directory.Delete(pythonRoot, true);
        Directory.CreateDirectory(staged);

        // --strip-components=1 drops the archive's single top-level directory, so bin/python3
        // lands directly under tools/python.
        await RunAsync("tar", ["-xzf", tarball, "-C", staged, "--strip-components=1"], ct);
        Directory.Move(staged, pythonRoot);
        try { File.Delete(tarball); } catch { }

        if (!File.Exists(Path.Combine(pythonRoot, "bin", "python3")))
            throw new InvalidOperationException("python3 was not found after extraction.");
    }

    private static string NetBirdDir => Path.Combine(ToolsRoot, "netbird");

    /// <summary>
    /// The provisioned netbird binary, or <c>null</c> when it isn't installed
    /// yet. Does NOT install — <see cref="EnsureNetBirdAsync"/> does.
    /// </summary>
    public string? NetBirdBinaryPath
    {
        get
        {
            var bin = Path.Combine(NetBirdDir,
                OperatingSystem.IsWindows() ? "netbird.exe" : "netbird");
            var marker = Path.Combine(NetBirdDir, ".version");
            try
            {
                // A missing or mismatched .version marker makes the binary count as not installed,
                // so a version bump in the constant forces a reinstall.
                return File.Exists(bin)
                       && File.Exists(marker)
                       && File.ReadAllText(marker).Trim() == NetBirdVersion
                    ? bin
                    : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Ensures the pinned netbird binary is installed, SHA256-verified and
    /// extracted into <c>tools/netbird</c>; returns its path, or <c>null</c>
    /// on an unsupported platform / a failed install.
    /// </summary>
    public async Task<string?> EnsureNetBirdAsync(CancellationToken ct)
    {
        var existing = NetBirdBinaryPath;
        if (existing != null)
            return existing;

        // Pick the release archive for this OS and architecture.
        var rid = RuntimeEnvironment.Platform == PlatformKind.Windows
            ? RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64"
            : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        if (!NetBirdAssets.TryGetValue(rid, out var asset))
            return null;

        try
        {
            _logger.LogInformation("Provisioning NetBird {Version} ({Rid})…", NetBirdVersion, rid);

            var url = $"{_netBirdReleases}/v{NetBirdVersion}/{asset.File}";
            var tarball = Path.Combine(Path.GetTempPath(), $"ixvoria-{asset.File}");
            // NetBird and Tailscale report no progress and do not touch the Siril status.
            await DownloadAsync(url, tarball, _ => { }, ct);

            await using (var fs = File.OpenRead(tarball))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                if (hash != asset.Sha256)
                    throw new InvalidOperationException($"NetBird download checksum mismatch (got {hash}).");
            }

            // Extract into a scratch directory and move it into place, so a
            // half-extracted tree is never left at the final path.
            var scratch = NetBirdDir + ".partial";
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            if (Directory.Exists(NetBirdDir)) Directory.Delete(NetBirdDir, true);
            Directory.CreateDirectory(scratch);

            // The archive is reopened from disk after hashing, so the verified file is the one
            // that gets extracted.
            await using (var fs = File.OpenRead(tarball))
            await using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                await TarFile.ExtractToDirectoryAsync(gz, scratch, overwriteFiles: true, ct);

            Directory.Move(scratch, NetBirdDir);

            var bin = Path.Combine(NetBirdDir, OperatingSystem.IsWindows() ? "netbird.exe" : "netbird");
            if (!File.Exists(bin))
                throw new InvalidOperationException("netbird binary was not found after extraction.");

            // Make sure the binary is executable (0755).
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(bin, UnixFileMode.UserRead | UnixFileMode.UserWrite |
                                          UnixFileMode.UserExecute | UnixFileMode.GroupRead |
                                          UnixFileMode.GroupExecute | UnixFileMode.OtherRead |
                                          UnixFileMode.OtherExecute);

            await File.WriteAllTextAsync(Path.Combine(NetBirdDir, ".version"), NetBirdVersion, ct);
            try { File.Delete(tarball); } catch { }

            _logger.LogInformation("NetBird {Version} provisioned at {Path}", NetBirdVersion, bin);
            return bin;
        }
        catch (Exception e)
        {
            // Unlike Siril, a failure here is returned as null and logged only; no status is
            // broadcast.
            _logger.LogError(e, "NetBird provisioning failed");
            return null;
        }
    }

    // Per-platform release archive + SHA256.
    private static readonly Dictionary<string, (string File, string Sha256)> NetBirdAssets = new()
    {
        ["osx-arm64"] = ("netbird_0.74.6_darwin_arm64.tar.gz", "1b5bfeeffd165f0f11fb5a450b9cc6c0a2d18decd8fae16b6489eaa68a1fba10"),
        ["osx-x64"] = ("netbird_0.74.6_darwin_amd64.tar.gz",  "e73e9471b822492ece94a7e0c877b492f4d8f6946dec1ebee5c0a9fd4533dc6b"),
        ["win-x64"] = ("netbird_0.74.6_windows_amd64_signed.tar.gz",  "bbfc47500bddc5d8952566d7de66cd2228b63d10cfd4ae7289d1c9fa54d9a37b"),
        ["win-arm64"] = ("netbird_0.74.6_windows_arm64_signed.tar.gz", "f627bfadb40dc2a2873c02c1425ce98111b9359113efaf0cec557c518bf8f6d1")
    };

    private static string TailscaleDir => Path.Combine(ToolsRoot, "tailscale");

    /// <summary>
    /// The provisioned tailscaled + tailscale binaries, or <c>null</c> when either
    /// isn't installed yet. Does NOT install — <see cref="EnsureTailscaleAsync"/> does.
    /// </summary>
    public (string Daemon, string Cli)? TailscaleBinaryPaths
    {
        get
        {
            var ext = OperatingSystem.IsWindows() ? ".exe" : "";
            var daemon = Path.Combine(TailscaleDir, $"tailscaled{ext}");
            var cli = Path.Combine(TailscaleDir, $"tailscale{ext}");
            var marker = Path.Combine(TailscaleDir, ".version");
            try
            {
                // Both binaries and a matching marker are required; having only one of them reads
                // as not installed.
                return File.Exists(daemon) && File.Exists(cli)
                       && File.Exists(marker)
                       && File.ReadAllText(marker).Trim() == TailscaleVersion
                    ? (daemon, cli) : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Ensures the pinned tailscaled + tailscale are installed, SHA256-verified and
    /// extracted into <c>tools/tailscale</c>; returns their paths, or <c>null</c> on
    /// an unsupported platform / a failed install.
    /// </summary>
    public async Task<(string Daemon, string Cli)?> EnsureTailscaleAsync(CancellationToken ct)
    {
        var existing = TailscaleBinaryPaths;
        if (existing != null)
            return existing;

        // Pick the rehosted archive for this OS and architecture.
        var rid = RuntimeEnvironment.Platform == PlatformKind.Windows
            ? RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64"
            : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        if (!TailscaleSha256.TryGetValue(rid, out var sha))
            return null;

        try
        {
            _logger.LogInformation("Provisioning Tailscale {Version} ({Rid})…", TailscaleVersion, rid);

            // The URL and the hash key share the same rid, so a new platform needs both a hosted
            // archive and an entry in TailscaleSha256.
            var url = $"{_tailscaleBaseUrl}/{TailscaleVersion}/tailscale_{TailscaleVersion}_{rid}.tar.gz";
            var tarball = Path.Combine(Path.GetTempPath(), $"ixvoria-tailscale-{TailscaleVersion}-{rid}.tar.gz");
            await DownloadAsync(url, tarball, _ => { }, ct);

            await using (var fs = File.OpenRead(tarball))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                if (hash != sha)
                    throw new InvalidOperationException($"Tailscale download checksum mismatch (got {hash}).");
            }

            // Extract into a scratch directory and move it into place; the
            // binaries land flat in tools/tailscale.
            var scratch = TailscaleDir + ".partial";
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            if (Directory.Exists(TailscaleDir)) Directory.Delete(TailscaleDir, true);
            Directory.CreateDirectory(scratch);

            await using (var fs = File.OpenRead(tarball))
            await using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                await TarFile.ExtractToDirectoryAsync(gz, scratch, overwriteFiles: true, ct);

            Directory.Move(scratch, TailscaleDir);

            var ext = OperatingSystem.IsWindows() ? ".exe" : "";
            var daemon = Path.Combine(TailscaleDir, $"tailscaled{ext}");
            var cli = Path.Combine(TailscaleDir, $"tailscale{ext}");
            if (!File.Exists(daemon) || !File.Exists(cli))
                throw new InvalidOperationException("tailscaled/tailscale were not found after extraction.");

            // Both binaries get 0755 so the daemon and the CLI can each be launched directly.
            if (!OperatingSystem.IsWindows())
            {
                var exec = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                           UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                           UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
                File.SetUnixFileMode(daemon, exec);
                File.SetUnixFileMode(cli, exec);
            }

            await File.WriteAllTextAsync(Path.Combine(TailscaleDir, ".version"), TailscaleVersion, ct);
            try { File.Delete(tarball); } catch { }

            _logger.LogInformation("Tailscale {Version} provisioned at {Path}", TailscaleVersion, TailscaleDir);
            return (daemon, cli);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Tailscale provisioning failed");
            return null;
        }
    }

    // SHA256s of the rehosted per-platform tailscale_<ver>_<rid>.tar.gz archives.
    private static readonly Dictionary<string, string> TailscaleSha256 = new()
    {
        ["osx-arm64"] = "b971473bc4330f2d36c589d18be09bd1c7adc8f254160c7003f667362ea0040e",
        ["osx-x64"]   = "1c4147f62f621ea39772ce6f10876eb6fb956bc8888fa2eadf7bd6ad94f2b74c",
        ["win-x64"]   = "5201f2c2236afd0536ee3b2a3b87a258422eaad9ef2c6144a5c15a3b082af76d",
        ["win-arm64"] = "9514be237aacba5c6dc81ddeab6d96d00c6b0393d124e64e918372775840f560",
    };

    /// <summary>
    /// Updates the Siril status record and pushes it to every connected client.
    /// </summary>
    private void SetSiril(string status, int progress, string? version, string? message = null)
    {
        lock (_gate)
        {
            // Collapse progress chatter — otherwise every percent of a multi-hundred-
            // MB download bounces off SignalR to every client — into ~50 updates.
            if (status == "Downloading" && _siril.Status == "Downloading"
                && progress - _siril.Progress is >= 0 and < 2 && progress < 100)
                return;

            _siril = new ToolState("Siril", status, progress, version, message);
        }

        // The broadcast runs outside the lock and is not awaited, so hub I/O never holds _gate and
        // callers never wait on clients. GetStatus reads _siril again when the send runs, so a
        // client may receive a newer state than the one set here.
        _ = BroadcastAsync();
    }

    private async Task BroadcastAsync()
    {
        try
        {
            // Every client in the "all" group gets the full status snapshot, not just the changed
            // field. A send failure is ignored.
            await _hub.Clients.Group("all").SendAsync("DependenciesChanged", GetStatus());
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// One client is shared by every download. Its 10-minute timeout bounds each request made
    /// through it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Streams a download to disk, reporting 0–100 as bytes arrive.</summary>
    private static async Task DownloadAsync(string url, string dest, Action<int> onProgress,
        CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Without a Content-Length header the total is 0 and no progress is reported at all.
        // Otherwise the percentage is integer-divided in long, so 50 MB of a 200 MB file reports
        // 25.
        var total = resp.Content.Headers.ContentLength ?? 0;

        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(dest);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            // Progress is only reported while bytes arrive; an empty body reports nothing.
            if (total > 0)
                onProgress((int)(read * 100 / total));
        }
    }

    /// <summary>Mounts a .dmg and returns its mount point.</summary>
    private static async Task<string> MountAsync(string dmg, CancellationToken ct)
    {
        var output = await RunAsync("hdiutil", ["attach", "-nobrowse", "-readonly", dmg], ct);
        // A multi-partition image lists several tab-separated columns per row;
        // take the last /Volumes/ token of the last row that has one.
        var mount = output.Split('\n')
            .Select(l => l.Trim())
            .Select(l =>
            {
                // Each row keeps only the text from its last "/Volumes/" onward; rows without one
                // become empty. LastOrDefault then takes the final mount point, so a row reading
                // "/dev/disk4s1 <tab> Apple_HFS <tab> /Volumes/Siril" yields "/Volumes/Siril".
                var i = l.LastIndexOf("/Volumes/", StringComparison.Ordinal);
                return l[(i >= 0 ? i : l.Length)..];
            })
            .LastOrDefault(l => l.StartsWith("/Volumes/", StringComparison.Ordinal));
        // Output with no /Volumes/ row fails the install here, before any existing bundle is
        // deleted.
        if (string.IsNullOrEmpty(mount))
            throw new InvalidOperationException("Could not determine the mounted DMG volume.");

        return mount;
    }

    private static async Task DetachAsync(string mount, CancellationToken ct)
    {
        // A detach failure is swallowed so cleanup never masks the result of the install.
        try { await RunAsync("hdiutil", ["detach", mount], ct); }
        catch { /* best-effort */ }
    }

    private static async Task<string> RunAsync(string file, string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi)!;
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        // Any nonzero exit throws with the tool's stderr, which is how hdiutil, ditto, xattr, tar
        // and venv failures reach the provisioning catch blocks.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)} failed ({proc.ExitCode}): {stderr}");

        return stdout;
    }
}
