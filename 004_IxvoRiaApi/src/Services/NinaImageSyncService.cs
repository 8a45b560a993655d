using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Nina;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using PhotoBucket = IxvoRia.Api.Models.PhotoBucket;
using Session = IxvoRia.Api.Models.Session;
using Telescope = IxvoRia.Api.Models.Telescope;
using Channel = System.Threading.Channels.Channel;

namespace IxvoRia.Api.Services;

/// <summary>
/// Pulls every NINA image the instant NINA announces it, ending at the same library rows the SMB scan
/// produces, so the two ingestion paths are interchangeable.
/// <para>
/// The subscription answers two different questions at once, and only one of them is streaming: the
/// event names the capture (object, type, exposure, filter, gain, temperature, target, file name), and
/// the subscription itself is what replays saves NINA wrote while IxvoRia was not listening.
/// </para>
/// <para>
/// NINA's ImageSave event carries no image index, so the exact image comes from
/// <c>api/v2/image-history/{index}/statistics</c>: the file name cannot name the index (fixed images rename
/// to "<c>fixed</c>", NINA 3 adds blueprint and batch segments), and matching the timestamp against an
/// rfc3339 formatted twice diverged on a daytime timezone glyph.
/// </para>
/// <para>
/// One worker per instance drains that instance's queue, and every download passes through the shared
/// download throttle.
/// </para>
/// </summary>
public sealed class NinaImageSyncService : BackgroundService, INinaImageIngestQueue
{
    /// <summary>NINA calls this image type after every kind of frame it writes; these are the ones a session holds.</summary>
    private static readonly HashSet<string> IngestibleTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LIGHT", "DARK", "FLAT", "BIAS"
    };

    /// <summary>
    /// Window in which a history entry may match a replayed event. This is about event staleness and
    /// guessing which session, never about file identity: a match selects the image and the download
    /// always takes the file by the index it was found at. History is read before the save and the
    /// index recorded after it, with a download between those, so entries written while the image sits
    /// idle legitimately land outside it; two minutes still rejects an unrelated image.
    /// </summary>
    private static readonly TimeSpan HistoryMatchWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// NINA formats its save clock from the host wall clock in local time without a UTC offset, and the
    /// header clock is only one second finer. A grace this wide therefore compares seconds to seconds, so
    /// it never turns seconds of clock skew into a rejection.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long after its exposure a frame may take to reach the queue. NINA writes the image first and
    /// then runs the post-save script that sends this event, and the subscription delivers events
    /// strictly one at a time, so a frame can wait behind the previous image's script.
    /// </summary>
    private static readonly TimeSpan SaveGrace = TimeSpan.FromMinutes(10);

    private readonly AppSettings _settings;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPhotoIngestionService _ingestionService;
    private readonly FileDownloadService _fileDownloader;
    private readonly IStoragePathResolver _pathResolver;
    private readonly FrameDownloadThrottle _throttle;
    private readonly ILogger<NinaImageSyncService> _logger;

    private readonly ConcurrentDictionary<Guid, Channel<NinaImageSaveItem>> _queues = new();
    private readonly ConcurrentDictionary<Guid, Task> _workers = new();
    private CancellationToken _stopping = CancellationToken.None;

    /// <summary>The metadata NINA announced with an image, in NINA's own vocabulary.</summary>
    /// <param name="Index">The image's history index when the event carried one; recovered through an index-free read otherwise.</param>
    /// <param name="ImageType">NINA's image type, for example "LIGHT" or "SNAPSHOT".</param>
    /// <param name="Filter">The filter or band the exposure ran under.</param>
    /// <param name="ExposureTime">Nominal shutter length in seconds, as the event reported it.</param>
    /// <param name="Gain">Sensor gain.</param>
    /// <param name="Temperature">Sensor temperature in degrees Celsius.</param>
    /// <param name="TargetName">The framed object.</param>
    /// <param name="FileName">The name NINA saved the image under; its directory is discarded.</param>
    /// <param name="Date">When the shutter finished, UTC.</param>
    internal sealed record NinaImageEventStats(
        int? Index,
        string? ImageType,
        string? Filter,
        double? ExposureTime,
        int? Gain,
        int? Temperature,
        string? TargetName,
        string? FileName,
        DateTime? Date);

    public NinaImageSyncService(
        IServiceScopeFactory scopeFactory,
        IPhotoIngestionService ingestionService,
        FileDownloadService fileDownloader,
        IStoragePathResolver pathResolver,
        FrameDownloadThrottle throttle,
        IOptions<AppSettings> settings,
        ILogger<NinaImageSyncService> logger)
    {
        _scopeFactory = scopeFactory;
        _ingestionService = ingestionService;
        _fileDownloader = fileDownloader;
        _pathResolver = pathResolver;
        _throttle = throttle;
        _logger = logger;
        _settings = settings.Value;
    }

    /// <inheritdoc />
    public void Enqueue(NinaImageSaveItem item)
    {
        // One queue per controller, created on its first save. SingleReader holds because exactly
        // one worker, started below, ever reads a given channel.
        var channel = _queues.GetOrAdd(item.ControllerId,
            _ => Channel.CreateUnbounded<NinaImageSaveItem>(new UnboundedChannelOptions { SingleReader = true }));

        // An unbounded channel refuses a write only once its writer is completed, and nothing here
        // completes it, so a rejection is logged and the item is dropped rather than retried.
        if (!channel.Writer.TryWrite(item))
        {
            _logger.LogWarning("NINA ingest queue for controller {Controller} rejected an item", item.ControllerId);
            return;
        }

        // GetOrAdd starts the worker only for the first item of a controller. Later items land in
        // the same channel and wait for that worker, so one controller's frames are ingested one
        // at a time and in arrival order. The worker captures whatever stopping token is set when
        // it is created.
        _workers.GetOrAdd(item.ControllerId, id => Task.Run(() => DrainAsync(id, channel, _stopping)));
    }

    /// <summary>
    /// Passes the host's stopping token to every worker, including ones that start later. Per-controller
    /// workers are created on the first save after this service has begun, which is past this method.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returning at once is intended. The work happens in the per-controller workers, and this
        // method only has to hand them the token.
        _stopping = stoppingToken;
        return Task.CompletedTask;
    }

    private async Task DrainAsync(Guid controllerId, Channel<NinaImageSaveItem> channel, CancellationToken ct)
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
                _logger.LogWarning(ex, "NINA ingest failed for controller {Controller}", controllerId);
            }
        }
    }

    /// <summary>Ingests one announced image, or leaves it where NINA wrote it and says why.</summary>
    private async Task IngestAsync(NinaImageSaveItem item, CancellationToken ct)
    {
        if (!_settings.AutoSyncEnabled)
        {
            _logger.LogDebug("NINA ingest skipped: auto-sync disabled");
            return;
        }

        // A controller with a configured SMB share provides the same frames through the share scan, and
        // scanning is the only path there that also ingests flats and darks.
        if (await ControllerHasShareAsync(item.ControllerId, ct))
        {
            _logger.LogDebug("NINA ingest skipped: controller {Controller} has an SMB share, so its frames are ingested by the share scan instead",
                item.ControllerId);
            return;
        }

        // The event is enough to keep or reject a frame, so history is only read when the event carries
        // no image type.
        var stats = ReadStatistics(item.Payload);
        var imageType = stats.ImageType;
        // A null type is let through on purpose. It means the event carried no statistics, and the
        // history lookup below supplies them.
        if (imageType is not null && !IngestibleTypes.Contains(imageType))
        {
            _logger.LogDebug("NINA ingest skipped: image type {Type} is not part of a session", imageType);
            return;
        }

        // The client lives only for this one frame. The five-minute timeout leaves room for a full
        // FITS transfer, which runs under the throttle.
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var api = new NinaApiClient(http, item.Host, item.ApiPort, _logger, "v2");

        var index = stats.Index;
        if (imageType is null)
        {
            var entry = await FindHistoryEntryAsync(api, item.ReceivedAt, ct);
            if (entry is null)
            {
                _logger.LogWarning("NINA ingest skipped: the event carried no image statistics and no history entry matches {Time:o}. The frame remains on the NINA machine.",
                    item.ReceivedAt);
                return;
            }

            index = entry.Value.Index;
            stats = FromHistory(entry.Value.Stats);
            imageType = stats.ImageType;
            // Unlike the event check, a type that is still missing after recovery is rejected,
            // because nothing is left to decide it.
            if (imageType is null || !IngestibleTypes.Contains(imageType))
            {
                _logger.LogDebug("NINA ingest skipped: recovered image type {Type} is not part of a session", imageType);
                return;
            }
        }

        if (index is null)
        {
            var count = await api.GetImageCountAsync(ct: ct);
            if (count <= 0)
            {
                _logger.LogWarning("NINA ingest skipped: no image index in the event and an empty history");
                return;
            }

            // With no index anywhere, the newest history entry is taken. For example, a count of 5
            // gives index 4. The continuity check in IngestStagedAsync catches this when it picks
            // a different frame.
            index = count - 1;
        }

        // One download per file: a frame already in the library holds its local file, so re-reading its
        // header over the wire to learn the same name is pure waste. An unrecognised file is left to the
        // normal path below, because that is where the duplicate is recognised by its content hash.
        var fileName = SafeFileName(stats.FileName);
        if (fileName is not null)
        {
            // This must be built exactly like sourcePath in IngestStagedAsync, or frames already
            // in the library would be downloaded again.
            var knownSourcePath = $"nina://{item.ControllerId}/{fileName}";

            using var dedupScope = _scopeFactory.CreateScope();
            var dedupDb = dedupScope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // IgnoreQueryFilters makes rows hidden by global filters count as already ingested
            // too, so they are not brought back.
            var exists = await dedupDb.Photos.IgnoreQueryFilters()
                .AnyAsync(p => p.SourcePath == knownSourcePath, ct);
            if (exists)
            {
                _logger.LogDebug("NINA ingest skipped: {SourcePath} already ingested (before download)", knownSourcePath);
                return;
            }
        }

        // The file is taken by its index, exactly as the event or the history named it, rather than by
        // matching the name or the save clock against a re-listed history.
        var staged = Path.Combine(Path.GetTempPath(), $"nina-{Guid.NewGuid():N}.fits");
        try
        {
            // The throttle slot is held only for the transfer. The staging stream is disposed
            // inside the try, so the file is complete and closed before its header is read.
            using (await _throttle.EnterAsync(ct))
            await using (var staging = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                await api.DownloadImageFitsAsync(index.Value, staging, ct: ct);
        }
        catch (NinaApiException ex)
        {
            // A failed transfer can leave a partial file, so it is removed before returning.
            TryDelete(staged);
            _logger.LogWarning("NINA ingest skipped: image {Index} could not be downloaded ({Message}). The frame remains on the NINA machine.",
                index, ex.Message);
            return;
        }
        catch
        {
            TryDelete(staged);
            throw;
        }

        try
        {
            await IngestStagedAsync(item, staged, new FileInfo(staged).Length, stats, ct);
        }
        finally
        {
            // On success the staged file has been moved into the library and no longer exists
            // here. It remains only when ingestion stopped early or threw.
            if (File.Exists(staged))
                TryDelete(staged);
        }
    }

    /// <summary>
    /// Ingests a downloaded file. The header comes off the local copy, and header values outrank the
    /// event for the photo type, capture date and object.
    /// </summary>
    private async Task IngestStagedAsync(NinaImageSaveItem item, string stagedPath, long size, NinaImageEventStats stats, CancellationToken ct)
    {
        List<FitsReader.FitsHeader> headers;
        try
        {
            headers = FitsReader.ReadHeadersOnly(stagedPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NINA ingest skipped: downloaded file is not readable FITS");
            return;
        }

        string? stagedHeader(string key) => FitsReader.FindHeader(headers, key)?.Value;

        var typeValue = stagedHeader("IMAGETYP") ?? stats.ImageType;
        var photoType = ParsePhotoType(typeValue);
        // The header clock wins over the event's. The current time is the last resort, so a frame
        // is never left without a capture date.
        var captureDate = ParseDateObs(stagedHeader("DATE-OBS")) ?? stats.Date ?? DateTime.UtcNow;

        // Exposure continuity: the announced save time and the header's shutter time of one exposure lie
        // at most the exposure plus the grace apart, so a different frame under the same index is caught.
        if (stats.Date is { } announcedAt && ParseDateObs(stagedHeader("DATE-OBS")) is { } measuredAt)
        {
            // Exposure comes from the event first, then EXPTIME, and otherwise 0, which narrows
            // the window to the grace alone.
            var exposure = TimeSpan.FromSeconds(
                stats.ExposureTime ?? ParseDouble(stagedHeader("EXPTIME")) ?? 0);
            var skew = announcedAt - measuredAt;
            // Accepted range is announced minus measured from -1 min to exposure + 10 min. For a
            // 300 s frame, a save announced at 22:10:00 matches a header time from 21:55:00 to
            // 22:11:00; anything outside is treated as a different frame behind the same index.
            if (skew < -ClockTolerance || skew > exposure + SaveGrace)
            {
                _logger.LogWarning("NINA ingest skipped: the download for {File} returned a different exposure — it was announced as saved {Announced:o} but the file says the shutter opened {Opened:o} ({Exposure:0}s exposure). The image index went stale (NINA restarted, or the queue fell behind). The frame stays on the NINA machine.",
                    SafeFileName(stats.FileName) ?? "(unnamed)", announcedAt, measuredAt, exposure.TotalSeconds);
                return;
            }
        }

        var targetName = stagedHeader("OBJECT")
                         ?? (photoType == PhotoType.Light ? stats.TargetName : null)
                         ?? "Unknown";
        var savedFileName = SafeFileName(stats.FileName)
                            ?? $"nina_{captureDate:yyyyMMdd_HHmmss}_{photoType}.fits";
        var fingerprint = PhotoFingerprint.Compute(savedFileName, headers);
        // One source path per saved frame, whichever route reaches it first.
        var sourcePath = $"nina://{item.ControllerId}/{savedFileName}";

        using var scope = _scopeFactory.CreateScope();

        var preDb = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // This repeats the pre-download check because the name may only now be known (the
        // fallback), and another route may have filed the frame during the download.
        if (await preDb.Photos.IgnoreQueryFilters()
                .AnyAsync(p => p.SourcePath == sourcePath, ct))
        {
            _logger.LogDebug("NINA ingest skipped: {SourcePath} already ingested", sourcePath);
            return;
        }

        var photo = await _ingestionService.IngestPhotoAsync(
                sourcePath,
                savedFileName,
                size,
                item.ControllerId,
                targetName,
                photoType,
                captureDate,
                null,
                DownloadStatus.Downloaded,
                item.TelescopeId == Guid.Empty ? null : item.TelescopeId,
                null,
                fingerprint,
                new KnownCaptureMetadata(
                    stats.Filter ?? stagedHeader("FILTER"),
                    stats.ExposureTime ?? ParseDouble(stagedHeader("EXPTIME")),
                    stats.Gain ?? (ParseDouble(stagedHeader("GAIN")) is { } g ? (int)g : null),
                    stats.Temperature ?? (ParseDouble(stagedHeader("CCD-TEMP")) is { } t ? (int)t : null)),
                ct);

        // A null photo means the ingestion service recognised the frame as a duplicate, for
        // example by its fingerprint. The staged file is then deleted by the caller.
        if (photo is null)
        {
            _logger.LogDebug("NINA ingest skipped by dedup: {FileName}", savedFileName);
            return;
        }

        var postDb = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // The session, telescope, controller and object are loaded because the local path is built
        // from them.
        var savedPhoto = await postDb.Photos
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session)
                    .ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session)
                    .ThenInclude(s => s.TelescopeController)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session)
                    .ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == photo.Id, ct);
        if (savedPhoto is null)
        {
            _logger.LogWarning("NINA ingest: photo {Id} disappeared after ingestion", photo.Id);
            return;
        }

        var finalPath = await _fileDownloader.EnsureUniqueLocalPathAsync(
            postDb, savedPhoto, _fileDownloader.BuildLocalPath(savedPhoto), ct);
        var absolutePath = _pathResolver.ToAbsolute(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        // File.Move without overwrite throws when the target exists, so any file already at the
        // chosen path is removed first.
        if (File.Exists(absolutePath))
            File.Delete(absolutePath);
        File.Move(stagedPath, absolutePath);

        await _fileDownloader.MarkDownloadedAsync(postDb, savedPhoto, absolutePath, finalPath, size, ct);
        _logger.LogInformation("NINA ingest: {FileName} → {Object} ({Type}, {Exposure}s {Filter})",
            savedFileName, targetName, photoType, stats.ExposureTime, stats.Filter);
    }

    /// <summary>Whether this controller has an SMB share, whose durable scan ingests its frames.</summary>
    private async Task<bool> ControllerHasShareAsync(Guid controllerId, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // An unknown controller yields false, so its frames are still ingested through this path.
        return await db.TelescopeControllers.AsNoTracking()
            .Where(c => c.Id == controllerId)
            .Select(c => c.SmbShareConfigured)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Recovers the index and statistics of an image the event could not name, from the history
    /// entry whose acquisition time is closest to it within <see cref="HistoryMatchWindow"/>. Returns null when
    /// history is unreadable or holds no such entry, which the caller records as a skip.
    /// </summary>
    private async Task<(int Index, NinaImageStatistics Stats)?> FindHistoryEntryAsync(
        NinaApiClient api, DateTimeOffset eventTime, CancellationToken ct)
    {
        IReadOnlyList<NinaImageStatistics> history;
        try
        {
            history = await api.GetImageHistoryAsync(ct: ct);
        }
        catch (NinaApiException ex)
        {
            _logger.LogDebug(ex, "NINA image history unavailable while recovering a replayed event");
            return null;
        }

        (int Index, NinaImageStatistics Stats)? best = null;
        var bestSpan = TimeSpan.MaxValue;
        for (var i = 0; i < history.Count; i++)
        {
            var date = ParseDateObs(history[i].Date);
            if (date is null)
                continue;

            // History dates without an offset are read as UTC. Duration makes frames before and
            // after the event count alike.
            var span = (eventTime - new DateTimeOffset(date.Value, TimeSpan.Zero)).Duration();
            // Using >= keeps the earliest index among entries equally close to the event.
            if (span > HistoryMatchWindow || span >= bestSpan)
                continue;

            bestSpan = span;
            best = (i, history[i]);
        }

        return best;
    }

    /// <summary>
    /// Maps image-history statistics onto the vocabulary a live save event uses.
    /// </summary>
    internal static NinaImageEventStats FromHistory(NinaImageStatistics h)
        => new(
            Index: null,
            ImageType: h.ImageType,
            Filter: h.Filter,
            ExposureTime: h.ExposureTime,
            Gain: h.Gain,
            Temperature: null,
            TargetName: h.TargetName,
            FileName: h.Filename,
            Date: ParseDateObs(h.Date));

    /// <summary>
    /// Reads the announced metadata out of an ImageSave payload. NINA 3 envelopes it as
    /// {"ImageStatistics": {...}, "PixelData": [...]}, which decoding the whole payload as the
    /// statistics object silently turns into all-null — and with it into metadata-less sessions.
    /// </summary>
    internal static NinaImageEventStats ReadStatistics(JsonElement payload)
    {
        // The NINA 3 envelope is detected by its ImageStatistics object. Any other payload,
        // including a non-object, is read as the statistics itself and yields nulls where
        // properties are absent.
        var stats = payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("ImageStatistics", out var nested)
                    && nested.ValueKind == JsonValueKind.Object
            ? nested
            : payload;

        return new NinaImageEventStats(
            Index: ReadInt(stats, "Index"),
            ImageType: ReadString(stats, "ImageType") ?? ReadString(stats, "Type"),
            Filter: ReadString(stats, "Filter"),
            ExposureTime: ReadDouble(stats, "ExposureTime"),
            Gain: ReadInt(stats, "Gain"),
            Temperature: ReadInt(stats, "Temperature"),
            TargetName: ReadString(stats, "TargetName"),
            FileName: ReadString(stats, "Filename") ?? ReadString(stats, "FileName"),
            Date: ParseDateObs(ReadString(stats, "Date")));
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value))
            return null;
        // Blank strings count as missing, so the ?? fallbacks above reach their alternatives.
        return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
    }

    private static int? ReadInt(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d))
            return (int)Math.Round(d);
        if (value.ValueKind == JsonValueKind.String && ParseDouble(value.GetString()) is { } parsed)
            return (int)Math.Round(parsed);
        return null;
    }

    private static double? ReadDouble(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d))
            return d;
        if (value.ValueKind == JsonValueKind.String)
            return ParseDouble(value.GetString());
        return null;
    }

    private static double? ParseDouble(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// NINA's DATE-OBS is a round-trip formatted timestamp that may carry a UTC offset; InvariantCulture
    /// keeps the comparison stable regardless of the host's culture.
    /// </summary>
    private static DateTime? ParseDateObs(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    private static PhotoType ParsePhotoType(string? value)
        => value?.ToUpperInvariant() switch
        {
            "DARK" => PhotoType.Dark,
            "FLAT" => PhotoType.Flat,
            "BIAS" => PhotoType.Bias,
            _ => PhotoType.Light
        };

    /// <summary>
    /// NINA's imagePattern $$FILENAME$$ is the full path of the saved image; only the file name is
    /// kept, and only when it cannot escape the directory it is joined to.
    /// </summary>
    private static string? SafeFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Both separators are normalised, so "C:\imgs\M31.fits" gives "M31.fits". A path ending in
        // a separator leaves an empty name and returns null.
        var name = path.Replace('\\', '/').Split('/')[^1].Trim();
        return name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? name : null;
    }

    private void TryDelete(string path)
    {
        // A leftover temp file only costs disk space, so a failed cleanup is logged and never
        // fails the ingest.
        try { File.Delete(path); }
        catch (Exception ex) { _logger.LogDebug(ex, "NINA ingest: could not clean up {Path}", path); }
    }
}
