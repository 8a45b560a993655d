using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

/// <summary>State of the whole-sky survey image; SizeBytes and CachedAt are null until it is cached.</summary>
public sealed record SkySurveyImageStatus(bool Available, bool Downloading, long? SizeBytes, DateTimeOffset? CachedAt, string? Error);

/// <summary>A cached survey cutout of one catalogue object.</summary>
public sealed record SkySurveyObjectImage(string Id, string Name, double RaDeg, double DecDeg, double FieldOfViewDeg,
    DateTimeOffset CachedAt, string FilePath);

/// <summary>
/// Keeps a local copy of the whole-sky survey image (<see cref="SkySurveyImageOptions.SourceUri"/>)
/// and of a survey cutout for every object in the deep-sky catalogue
/// (<see cref="SkySurveyImageOptions.CataloguePath"/>), downloading what is missing in the
/// background. IxvoRia:SkySurveyImageServiceUrl replaces the image service's address.
/// </summary>
public sealed class SkySurveyImageService : BackgroundService
{
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);

    private readonly IHttpClientFactory _httpFactory;
    private readonly SkySurveyImageOptions _options;
    private readonly ILogger<SkySurveyImageService> _logger;
    private readonly string _serviceUrl;
    private readonly ConcurrentDictionary<string, SkySurveyObjectImage> _objects = new(StringComparer.OrdinalIgnoreCase);

    private volatile bool _downloading;
    private volatile string? _error;
    private volatile bool _objectsDownloading;
    private volatile string? _objectsError;
    private int _objectsTotal;

    public SkySurveyImageService(IHttpClientFactory httpFactory, SkySurveyImageOptions options,
        IOptions<AppSettings> settings, ILogger<SkySurveyImageService> logger)
    {
        _httpFactory = httpFactory;
        _options = options;
        _logger = logger;
        var configured = settings.Value.SkySurveyImageServiceUrl;
        _serviceUrl = string.IsNullOrWhiteSpace(configured) ? options.SourceUri.GetLeftPart(UriPartial.Path) : configured.Trim();
    }

    public string ImagePath => Path.Combine(_options.CacheDirectory, SkySurveyImageOptions.FileName);

    private string ObjectDirectory => Path.Combine(_options.CacheDirectory, "objects");

    public SkySurveyImageStatus GetStatus()
    {
        var file = new FileInfo(ImagePath);
        return file.Exists
            ? new SkySurveyImageStatus(true, _downloading, file.Length, new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero), _error)
            : new SkySurveyImageStatus(false, _downloading, null, null, _error);
    }

    public SkySurveyObjectCacheStatus GetObjectCacheStatus() =>
        new(_objectsDownloading, _objects.Count, Volatile.Read(ref _objectsTotal), _objectsError);

    public IReadOnlyList<SkySurveyObjectImage> GetAvailableObjects() =>
        _objects.Values.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public bool TryGetObjectImage(string id, out SkySurveyObjectImage? image)
    {
        image = _objects.TryGetValue(id, out var found) && File.Exists(found.FilePath) ? found : null;
        return image is not null;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var complete = true;
            try
            {
                if (!File.Exists(ImagePath))
                {
                    _downloading = true;
                    await DownloadAsync(new Uri(_serviceUrl + _options.SourceUri.Query), ImagePath, stoppingToken);
                    _logger.LogInformation("Sky survey image cached at {Path}", ImagePath);
                }
                _error = null;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                complete = false;
                _error = "The sky survey image could not be downloaded: " + ex.Message;
                _logger.LogInformation("Sky survey image download failed: {Error}", ex.Message);
            }
            finally { _downloading = false; }

            try { complete &= await CacheObjectsAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }

            if (complete) return;
            try { await Task.Delay(RetryAfterFailure, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Downloads a cutout for every catalogue object not cached yet; stops at the first failure and returns false.</summary>
    private async Task<bool> CacheObjectsAsync(CancellationToken ct)
    {
        var (catalogue, catalogueError) = ReadCatalogue();
        Volatile.Write(ref _objectsTotal, catalogue.Count);
        Directory.CreateDirectory(ObjectDirectory);
        var hips = System.Web.HttpUtility.ParseQueryString(_options.SourceUri.Query)["hips"] ?? "CDS/P/DSS2/color";
        var lastError = catalogueError;
        _objectsDownloading = true;
        try
        {
            foreach (var (id, name, ra, dec, fov) in catalogue)
            {
                var path = Path.Combine(ObjectDirectory, SafeFileName(id) + ".jpg");
                if (!File.Exists(path))
                {
                    var query = string.Create(CultureInfo.InvariantCulture,
                        $"?hips={Uri.EscapeDataString(hips)}&width={SkySurveyImageOptions.CutoutSize}&height={SkySurveyImageOptions.CutoutSize}&ra={ra}&dec={dec}&fov={fov}&projection=TAN&format=jpg");
                    try { await DownloadAsync(new Uri(_serviceUrl + query), path, ct); }
                    catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
                    {
                        // The service is not answering: the rest waits for the next attempt.
                        lastError = $"{name}: {ex.Message}";
                        break;
                    }
                }
                _objects[id] = new SkySurveyObjectImage(id, name, ra, dec, fov,
                    new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero), path);
            }
        }
        finally { _objectsDownloading = false; }

        _objectsError = lastError is null ? null
            : catalogueError is not null ? catalogueError
            : "Some object images could not be downloaded (" + lastError + ")";
        return lastError is null;
    }

    /// <summary>
    /// The deep-sky catalogue: a JSON array of objects with id, name, ra and dec in degrees and an
    /// optional field of view (fov, degrees, default 1). A missing file is an empty catalogue.
    /// </summary>
    private (List<(string Id, string Name, double Ra, double Dec, double Fov)> Objects, string? Error) ReadCatalogue()
    {
        var result = new List<(string, string, double, double, double)>();
        if (string.IsNullOrEmpty(_options.CataloguePath) || !File.Exists(_options.CataloguePath)) return (result, null);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_options.CataloguePath));
            var items = document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement
                : document.RootElement.TryGetProperty("objects", out var list) ? list : default;
            if (items.ValueKind != JsonValueKind.Array) return (result, null);
            foreach (var item in items.EnumerateArray())
            {
                var id = Text(item, "id");
                if (string.IsNullOrWhiteSpace(id) || Number(item, "ra", "raDeg") is not { } ra || Number(item, "dec", "decDeg") is not { } dec)
                    continue;
                var fov = Number(item, "fov", "fieldOfViewDeg") is { } f and > 0 ? f : 1.0;
                result.Add((id, Text(item, "name") ?? id, ra, dec, fov));
            }
        }
        catch (JsonException ex)
        {
            return (result, "The deep-sky catalogue could not be read: " + ex.Message);
        }
        return (result, null);
    }

    private async Task DownloadAsync(Uri source, string destination, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial = destination + ".partial";
        using var client = _httpFactory.CreateClient("SkySurveyImage");
        using (var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var target = File.Create(partial);
            await response.Content.CopyToAsync(target, ct);
        }
        File.Move(partial, destination, overwrite: true);
    }

    private static string SafeFileName(string id) =>
        new(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double? Number(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number)
                return v.GetDouble();
        return null;
    }
}
