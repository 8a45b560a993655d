using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Files the frames an INDIGO live connection has already downloaded and staged
/// (<see cref="IndigoImageItem"/>) into the library, ending at the same rows the SMB scan
/// produces. One worker per controller drains that controller's queue in arrival order. The
/// queue owns each staged file: it is moved into the library or deleted.
/// </summary>
public sealed class IndigoImageSyncService : BackgroundService, IIndigoImageIngestQueue
{
    /// <summary>The frame types a session holds; anything else (a preview, a focus frame) is dropped.</summary>
    private static readonly HashSet<string> IngestibleTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LIGHT", "DARK", "FLAT", "BIAS"
    };

    private readonly AppSettings _settings;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPhotoIngestionService _ingestionService;
    private readonly FileDownloadService _fileDownloader;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<IndigoImageSyncService> _logger;
    private readonly ConcurrentDictionary<Guid, Channel<IndigoImageItem>> _queues = new();
    private readonly ConcurrentDictionary<Guid, Task> _workers = new();
    private CancellationToken _stopping = CancellationToken.None;

    public IndigoImageSyncService(
        IServiceScopeFactory scopeFactory,
        IPhotoIngestionService ingestionService,
        FileDownloadService fileDownloader,
        IStoragePathResolver pathResolver,
        IOptions<AppSettings> settings,
        ILogger<IndigoImageSyncService> logger)
    {
        _scopeFactory = scopeFactory;
        _ingestionService = ingestionService;
        _fileDownloader = fileDownloader;
        _pathResolver = pathResolver;
        _settings = settings.Value;
        _logger = logger;
    }

    public void Enqueue(IndigoImageItem item)
    {
        var channel = _queues.GetOrAdd(item.ControllerId,
            _ => System.Threading.Channels.Channel.CreateUnbounded<IndigoImageItem>(new UnboundedChannelOptions { SingleReader = true }));
        if (!channel.Writer.TryWrite(item))
        {
            _logger.LogWarning("INDIGO ingest queue for controller {Controller} rejected an item", item.ControllerId);
            TryDelete(item.StagedPath);
            return;
        }

        _workers.GetOrAdd(item.ControllerId, _ => Task.Run(() => DrainAsync(item.ControllerId, channel, _stopping)));
    }

    /// <summary>Hands the host's stopping token to the per-controller workers started later.</summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        return Task.CompletedTask;
    }

    private async Task DrainAsync(Guid controllerId, Channel<IndigoImageItem> channel, CancellationToken ct)
    {
        await foreach (var item in channel.Reader.ReadAllAsync(ct))
        {
            try
            {
                await IngestAsync(item, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "INDIGO ingest failed for controller {Controller}", controllerId);
            }
            finally
            {
                // Moved into the library on success; whatever is left here is dropped.
                if (File.Exists(item.StagedPath))
                    TryDelete(item.StagedPath);
            }
        }
    }

    private async Task IngestAsync(IndigoImageItem item, CancellationToken ct)
    {
        if (!_settings.AutoSyncEnabled)
        {
            _logger.LogDebug("INDIGO ingest skipped: auto-sync disabled");
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // A controller with a share delivers its frames through the share scan instead.
        if (await db.TelescopeControllers.AsNoTracking()
                .Where(c => c.Id == item.ControllerId).Select(c => c.SmbShareConfigured).FirstOrDefaultAsync(ct))
        {
            _logger.LogDebug("INDIGO ingest skipped: controller {Controller} has an SMB share", item.ControllerId);
            return;
        }

        List<FitsReader.FitsHeader> headers;
        try
        {
            headers = FitsReader.ReadHeadersOnly(item.StagedPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "INDIGO ingest skipped: the staged frame is not readable FITS");
            return;
        }

        string? header(string key) => FitsReader.FindHeader(headers, key)?.Value;

        var imageType = NormalizeImageType(header("IMAGETYP") ?? header("FRAME"));
        if (imageType is null || !IngestibleTypes.Contains(imageType))
        {
            _logger.LogDebug("INDIGO ingest skipped: frame type {Type} is not part of a session", imageType);
            return;
        }

        var photoType = imageType switch
        {
            "DARK" => PhotoType.Dark,
            "FLAT" => PhotoType.Flat,
            "BIAS" => PhotoType.Bias,
            _ => PhotoType.Light,
        };
        var captureDate = ParseDate(header("DATE-OBS")) ?? item.AnnouncedAt.UtcDateTime;
        var targetName = header("OBJECT") ?? "Unknown";
        var fileName = $"indigo_{captureDate:yyyyMMdd_HHmmss_fff}_{photoType}.fits";
        var sourcePath = $"indigo://{item.ControllerId}/{fileName}";
        if (await db.Photos.IgnoreQueryFilters().AnyAsync(p => p.SourcePath == sourcePath, ct))
        {
            _logger.LogDebug("INDIGO ingest skipped: {SourcePath} already ingested", sourcePath);
            return;
        }

        var photo = await _ingestionService.IngestPhotoAsync(
            sourcePath, fileName, item.Size, item.ControllerId, targetName, photoType, captureDate,
            null, DownloadStatus.Downloaded,
            item.TelescopeId == Guid.Empty ? null : item.TelescopeId,
            null,
            PhotoFingerprint.Compute(fileName, headers),
            new KnownCaptureMetadata(
                header("FILTER"),
                ParseDouble(header("EXPTIME")) ?? ParseDouble(header("EXPOSURE")),
                ParseDouble(header("GAIN")) is { } g ? (int)g : null,
                ParseDouble(header("CCD-TEMP")) is { } t ? (int)t : null),
            ct);
        if (photo is null)
        {
            _logger.LogDebug("INDIGO ingest skipped by dedup: {FileName}", fileName);
            return;
        }

        var saved = await db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.TelescopeController)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == photo.Id, ct);
        if (saved is null)
        {
            _logger.LogWarning("INDIGO ingest: photo {Id} disappeared after ingestion", photo.Id);
            return;
        }

        var finalPath = await _fileDownloader.EnsureUniqueLocalPathAsync(db, saved, _fileDownloader.BuildLocalPath(saved), ct);
        var absolutePath = _pathResolver.ToAbsolute(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        if (File.Exists(absolutePath))
            File.Delete(absolutePath);
        File.Move(item.StagedPath, absolutePath);
        await _fileDownloader.MarkDownloadedAsync(db, saved, absolutePath, finalPath, item.Size, ct);
        _logger.LogInformation("INDIGO ingest: {FileName} → {Object} ({Type})", fileName, targetName, photoType);
    }

    /// <summary>
    /// The frame type in upper case without INDIGO's decorations: "Light Frame", "FRAME_LIGHT" and
    /// "light" all give "LIGHT". Null for a blank value.
    /// </summary>
    internal static string? NormalizeImageType(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var v = value.Trim().ToUpperInvariant();
        if (v.StartsWith("FRAME_", StringComparison.Ordinal))
            v = v["FRAME_".Length..];
        if (v.EndsWith(" FRAME", StringComparison.Ordinal))
            v = v[..^" FRAME".Length];
        return v.Trim();
    }

    private static double? ParseDouble(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static DateTime? ParseDate(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { _logger.LogDebug(ex, "INDIGO ingest: could not clean up {Path}", path); }
    }
}
