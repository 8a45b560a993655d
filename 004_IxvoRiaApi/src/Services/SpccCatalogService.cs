using System.IO.Compression;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services;

/// <summary>
/// The choices for spectrophotometric colour calibration (SPCC).
/// </summary>
public interface ISpccCatalogService
{
    /// <summary>Sensor, filter, light-pollution-filter and white-reference names of the SPCC database.</summary>
    Task<SpccOptionsResponse> GetOptionsAsync(CancellationToken ct);
}

/// <summary>
/// Reads Siril's SPCC database (JSON files, each an object or array of objects with a
/// <c>type</c> and a <c>name</c>) from <c>spcc-database</c> in the system folder. When the folder is
/// empty it downloads the database archive once from <c>IxvoRia:SpccDatabaseUrl</c> (a zip), or the
/// public database when that setting is empty. Without a database the options say unavailable.
/// </summary>
public sealed class SpccCatalogService : ISpccCatalogService
{
    /// <summary>The public SPCC database archive, used when IxvoRia:SpccDatabaseUrl is empty.</summary>
    public const string DefaultDatabaseUrl = "https://gitlab.com/free-astro/siril-spcc-database/-/archive/main/siril-spcc-database-main.zip";

    private readonly IHttpClientFactory _http;
    private readonly ILogger<SpccCatalogService> _logger;
    private readonly string _databaseUrl;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SpccOptionsResponse? _cached;

    public SpccCatalogService(IHttpClientFactory http, IConfiguration configuration, ILogger<SpccCatalogService> logger)
        : this(http, configuration, logger, Path.Combine(AppSettings.DefaultSystemPath, "spcc-database")) { }

    /// <summary>Keeps the database in <paramref name="databaseDir"/> instead of the system folder.</summary>
    public SpccCatalogService(IHttpClientFactory http, IConfiguration configuration, ILogger<SpccCatalogService> logger, string databaseDir)
    {
        _http = http;
        _logger = logger;
        var configured = configuration[$"{AppSettings.SectionName}:SpccDatabaseUrl"];
        _databaseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultDatabaseUrl : configured;
        DatabaseDirectory = databaseDir;
    }

    /// <summary>Where the database's JSON files are kept.</summary>
    public string DatabaseDirectory { get; }

    public async Task<SpccOptionsResponse> GetOptionsAsync(CancellationToken ct)
    {
        if (_cached is not null) return _cached;
        await _gate.WaitAsync(ct);
        try
        {
            if (_cached is not null) return _cached;
            if (!HasDatabase()) await DownloadAsync(ct);
            var options = Read(DatabaseDirectory);
            // An unavailable answer is not cached, so a later call retries the download.
            if (options.Available) _cached = options;
            return options;
        }
        finally { _gate.Release(); }
    }

    private bool HasDatabase() =>
        Directory.Exists(DatabaseDirectory)
        && Directory.EnumerateFiles(DatabaseDirectory, "*.json", SearchOption.AllDirectories).Any();

    private async Task DownloadAsync(CancellationToken ct)
    {
        try
        {
            using var client = _http.CreateClient();
            using var response = await client.GetAsync(_databaseUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, ct);
            buffer.Position = 0;
            using var zip = new ZipArchive(buffer, ZipArchiveMode.Read);
            Directory.CreateDirectory(DatabaseDirectory);
            zip.ExtractToDirectory(DatabaseDirectory, overwriteFiles: true);
            _logger.LogInformation("SPCC database installed from {Url} into {Dir}", _databaseUrl, DatabaseDirectory);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "SPCC database could not be downloaded from {Url}", _databaseUrl);
        }
    }

    /// <summary>Sorts every named entry of the database's JSON files by its type.</summary>
    internal static SpccOptionsResponse Read(string directory)
    {
        var sensors = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var filters = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var lpfs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var whiteRefs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(directory))
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.AllDirectories))
            {
                JsonDocument doc;
                try { doc = JsonDocument.Parse(File.ReadAllText(file)); }
                catch (JsonException) { continue; }
                using (doc)
                {
                    var entries = doc.RootElement.ValueKind == JsonValueKind.Array
                        ? doc.RootElement.EnumerateArray().ToList()
                        : [doc.RootElement];
                    foreach (var entry in entries)
                    {
                        if (entry.ValueKind != JsonValueKind.Object) continue;
                        var type = entry.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
                        var name = entry.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()
                            : entry.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        var target = type.ToUpperInvariant() switch
                        {
                            var s when s.Contains("SENSOR") => sensors,
                            var s when s.Contains("LPF") => lpfs,
                            var s when s.Contains("FILTER") => filters,
                            var s when s.Contains("WB") || s.Contains("REF") => whiteRefs,
                            _ => null,
                        };
                        target?.Add(name);
                    }
                }
            }
        }
        return new SpccOptionsResponse(sensors.Count > 0 && whiteRefs.Count > 0,
            [.. sensors], [.. filters], [.. lpfs], [.. whiteRefs]);
    }
}
