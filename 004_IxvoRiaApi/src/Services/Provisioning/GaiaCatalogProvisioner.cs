using System.Net.Http.Headers;
using System.Security.Cryptography;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Hubs;
using ICSharpCode.SharpZipLib.BZip2;
using Microsoft.AspNetCore.SignalR;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Point-in-time state of the local Gaia astrometric catalogue, broadcast to
/// clients as the <c>StarCatalogChanged</c> hub event.
/// </summary>
/// <param name="Status">
/// One of <c>NotStarted</c>, <c>Downloading</c>, <c>Verifying</c>,
/// <c>Installing</c>, <c>Ready</c>, <c>Failed</c>.
/// </param>
public sealed record GaiaCatalogState(
    string Status,
    int Progress,
    string? Message,
    string? Path,
    long SizeBytes);

/// <summary>
/// Fetches and installs the local Gaia astrometric catalogue used for plate solving.
/// </summary>
public sealed class GaiaCatalogProvisioner
{
    private const string ArchiveUrl =
        "https://zenodo.org/records/14692304/files/siril_cat_healpix8_astro.dat.bz2";

    private const string ArchiveSha256 =
        "846ad4b12c50865df0cb8c5b23453f22eec78bbe9969e17d669ae19eb49d421f";

    private const long ArchiveBytes = 1_142_276_749;

    private const long DecompressedBytes = 1_600_000_000;

    private const string CatalogFileName = "siril_cat_healpix8_astro.dat";

    /// <summary>
    /// Archive plus decompressed size: 1,142,276,749 + 1,600,000,000 = 2,742,276,749, with the
    /// remaining 200,000,000 as slack.
    /// </summary>
    private static readonly long RequiredFreeBytes = 2_942_276_749;

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The download runs over a gigabyte, so the default timeout would cut it off; cancellation
        // comes only from the token.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("IxvoRia/1.0 (+https://app.example)");
        return client;
    }

    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<GaiaCatalogProvisioner> _logger;
    /// <summary>IxvoRia:StarCatalogUrl, else <see cref="ArchiveUrl"/>; the SHA-256 pin applies either way.</summary>
    private readonly string _archiveUrl;
    private readonly object _gate = new();
    private GaiaCatalogState _state;

    public GaiaCatalogProvisioner(IHubContext<IxvoRiaHub> hub, ILogger<GaiaCatalogProvisioner> logger,
        Microsoft.Extensions.Options.IOptions<AppSettings> settings)
    {
        _hub = hub;
        _logger = logger;
        _archiveUrl = string.IsNullOrWhiteSpace(settings.Value.StarCatalogUrl) ? ArchiveUrl : settings.Value.StarCatalogUrl;
        Directory.CreateDirectory(CatalogDirectory);
        _state = Installed
            ? new GaiaCatalogState("Ready", 100, null, CatalogPath, FileLength(CatalogPath))
            : new GaiaCatalogState("NotStarted", 0, null, CatalogPath, 0);
    }

    public static string CatalogDirectory => Path.Combine(AppSettings.DefaultSystemPath, "catalogs", "gaia");

    public static string CatalogPath => Path.Combine(CatalogDirectory, CatalogFileName);

    private static string ArchivePath => CatalogPath + ".bz2";

    /// <summary>
    /// Size threshold rather than an exact size; the rename in DecompressAsync keeps a partly
    /// written catalogue from sitting at this path.
    /// </summary>
    public bool Installed => FileLength(CatalogPath) > 800_000_000;

    /// <summary>
    /// The installed catalogue's path, or <c>null</c> when the catalogue is not installed.
    /// </summary>
    public string? AstrometricCatalogPath => Installed ? CatalogPath : null;

    public GaiaCatalogState GetStatus()
    {
        lock (_gate)
        {
            return _state;
        }
    }

    /// <summary>
    /// Downloads, verifies and installs the catalogue. A no-op once
    /// <see cref="Installed"/>; an interrupted download resumes on the next call.
    /// </summary>
    public async Task EnsureInstalledAsync(CancellationToken ct = default)
    {
        if (Installed)
        {
            Set("Ready", 100, null);
            return;
        }

        try
        {
            GuardFreeSpace();

            await DownloadArchiveAsync(ct);

            Set("Verifying", 100, "Verifying download…");
            await VerifyAsync(ArchivePath, ArchiveSha256, ct);

            Set("Installing", 100, "Decompressing catalogue…");
            await DecompressAsync(ct);

            File.Delete(ArchivePath);
            Set("Ready", 100, null);
            _logger.LogInformation("Local Gaia astrometric catalogue installed at {Path} ({Size:N0} bytes)",
                CatalogPath, FileLength(CatalogPath));
        }
        catch (OperationCanceledException)
        {
            // Progress reflects bytes already on disk, so a later call resumes from there and
            // clients see the kept share.
            Set("NotStarted", Percent(FileLength(ArchivePath), ArchiveBytes), "Cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gaia catalogue provisioning failed");
            Set("Failed", 0, ex.Message);
            throw;
        }
    }

    private void GuardFreeSpace()
    {
        // Free space is checked on the drive holding the catalogue directory, not the process's
        // working drive.
        var root = Path.GetPathRoot(CatalogDirectory)!;
        var free = new DriveInfo(root).AvailableFreeSpace;

        // Both must fit at once; the archive is only deleted after decompression.
        var needed = RequiredFreeBytes - FileLength(ArchivePath);
        if (free >= needed) return;

        throw new InvalidOperationException(
            $"The star catalogue needs about {needed / 1e9:F1} GB free in {CatalogDirectory}, but only {free / 1e9:F1} GB is available.");
    }

    private async Task DownloadArchiveAsync(CancellationToken ct)
    {
        var existing = FileLength(ArchivePath);
        // A complete archive skips the network and goes straight to verification.
        if (existing >= ArchiveBytes) return;

        using var request = new HttpRequestMessage(HttpMethod.Get, _archiveUrl);
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
            _logger.LogInformation("Resuming star-catalogue download at {Offset:N0} of {Total:N0} bytes",
                existing, ArchiveBytes);
        }

        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Only a 206 response continues the partial file; a 200 carries the whole file from byte
        // zero.
        var append = existing > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (existing > 0 && !append)
        {
            // The host ignored the Range header and is sending the whole file from
            // the start; appending would corrupt it, so begin again.
            _logger.LogWarning("The catalogue host ignored the resume request; restarting the download");
            existing = 0;
        }
        Set("Downloading", Percent(existing, ArchiveBytes), null);

        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // Append keeps the resumed prefix; Create truncates any earlier partial file when starting
        // over.
        await using var destination = new FileStream(
            ArchivePath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        var written = existing;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            written += read;
            // Set throttles these per-chunk calls, so this loop does not broadcast once per 80 KB
            // read.
            Set("Downloading", Percent(written, ArchiveBytes), null);
        }
    }

    private static async Task VerifyAsync(string path, string expected, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        var actual = Convert.ToHexString(hash).ToLowerInvariant();
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            // A bad archive is useless on resume, so it is discarded; the next
            // attempt re-downloads rather than decompressing the same bad bytes.
            stream.Close();
            File.Delete(path);
            throw new InvalidOperationException("The downloaded star catalogue failed its checksum and was discarded.");
        }
    }

    private async Task DecompressAsync(CancellationToken ct)
    {
        // Decompress to a sibling and rename, so a crash mid-way never leaves a
        // truncated file that passes the size heuristic in Installed.
        var partial = CatalogPath + ".partial";
        // A leftover partial from an interrupted earlier run is discarded; decompression always
        // starts from the archive's start.
        if (File.Exists(partial)) File.Delete(partial);

        {
            await using var input = File.OpenRead(ArchivePath);
            await using var output = new FileStream(
                partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            // The decompressor is synchronous, so it runs on the thread pool; the token only stops
            // it from starting, not once under way.
            await Task.Run(() => BZip2.Decompress(input, output, isStreamOwner: false), ct);
        }

        // The catalogue appears at CatalogPath only once fully written.
        File.Move(partial, CatalogPath, overwrite: true);
    }

    private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static int Percent(long done, long total) =>
        total > 0 ? (int)Math.Clamp(done * 100 / total, 0L, 100L) : 0;

    private void Set(string status, int progress, string? message)
    {
        lock (_gate)
        {
            // Only consecutive Downloading updates are throttled; any status change always
            // broadcasts.
            if (status == "Downloading" && _state.Status == "Downloading")
            {
                // Clients get one tick per 2%.
                var step = progress - _state.Progress;
                // A negative step, as after a restarted download, and reaching 100 always
                // broadcast.
                if (step is >= 0 and < 2 && progress < 100) return;
            }
            _state = new GaiaCatalogState(status, progress, message, CatalogPath,
                status == "Ready" ? FileLength(CatalogPath) : 0);
        }

        // Fire-and-forget so that a slow or absent client never stalls the download; failures are
        // swallowed in BroadcastAsync.
        _ = BroadcastAsync();
    }

    private async Task BroadcastAsync()
    {
        try
        {
            // Sends the current state at send time, which may already be newer than the one set
            // just before.
            await _hub.Clients.Group("all").SendAsync("StarCatalogChanged", GetStatus());
        }
        catch
        {
            // A missing hub must not fail provisioning
        }
    }
}
