using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace IxvoRia.Api.Services;

/// <summary>
/// Batches are picked newest-discovered first, five per ten-second tick; only photos that are
/// downloaded, have metadata and have no thumbnail status yet are eligible.
/// </summary>
public class ThumbnailGenerationService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    private const int BatchSize = 5;
    internal const int MissingFileDeferrals = 3;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<ThumbnailGenerationService> _logger;
    /// <summary>
    /// Miss counts live only in memory and this service runs as a singleton, so they reset on
    /// restart and need no locking.
    /// </summary>
    private readonly Dictionary<Guid, int> _missingFileDeferrals = new();

    public ThumbnailGenerationService(IServiceScopeFactory scopeFactory, IHubContext<IxvoRiaHub> hubContext, IStoragePathResolver pathResolver, ILogger<ThumbnailGenerationService> logger)
    {
        _scopeFactory = scopeFactory;
        _hubContext = hubContext;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ThumbnailGenerationService started");

        // Startup sweep: reset Failed thumbnails whose file IS reachable on
        // disk back to ThumbnailStatus.None so the regular batch retries
        // them. Captures the transient SMB-mount state where the file was
        // mid-write at thumbnail time (or the mount was in a half-attached
        // state); as soon as the mount comes back the file exists again and
        // the next batch regenerates.
        //
        // Intentionally does NOT touch Failed entries whose file is still
        // missing — those are diagnostic signal worth keeping in the
        // dashboard so a genuinely-missing file doesn't silently disappear.
        try { await RetryRecoverableFailedThumbnailsAsync(stoppingToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
            { _logger.LogWarning(ex, "Startup retry-of-failed-thumbnails sweep failed"); }

        using var timer = new PeriodicTimer(Interval);
        // Batch errors are logged and the loop carries on, so one bad batch never stops the
        // service; cancellation alone ends it.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try { await ProcessBatchAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
                { _logger.LogError(ex, "Error in thumbnail generation batch"); }
        }
    }

    private async Task RetryRecoverableFailedThumbnailsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Pull just the columns we need to keep the startup sweep cheap on
        // large libraries. Failed rows with a null LocalPath can't be
        // recovered by file checks and stay as-is.
        var failedCandidates = await db.Photos
            .Where(p => p.ThumbnailStatus == ThumbnailStatus.Failed && p.LocalPath != null)
            .Select(p => new { p.Id, p.LocalPath })
            .ToListAsync(ct);
        // Only Failed rows whose file now resolves and exists are reset; Failed rows whose file is
        // still missing keep their status.
        if (failedCandidates.Count == 0) return;

        var resetIds = new List<Guid>();
        foreach (var p in failedCandidates)
        {
            var absolute = _pathResolver.ToAbsolute(p.LocalPath);
            if (!string.IsNullOrEmpty(absolute) && File.Exists(absolute))
                resetIds.Add(p.Id);
        }
        if (resetIds.Count == 0) return;

        // A set-based update bypasses change tracking, which is fine because the scope ends right
        // after.
        await db.Photos
            .Where(p => resetIds.Contains(p.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.ThumbnailStatus, ThumbnailStatus.None), ct);
        _logger.LogInformation("Reset {Count} failed thumbnail(s) to None for retry (file exists on disk)", resetIds.Count);
    }

    private async Task ProcessBatchAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var photos = await db.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded && p.ThumbnailStatus == ThumbnailStatus.None && p.LocalPath != null && p.MetadataStatus != MetadataStatus.None)
            .OrderByDescending(p => p.DiscoveredAt)
            .Take(BatchSize)
            .ToListAsync(ct);

        if (photos.Count == 0) return;

        _logger.LogDebug("Processing {Count} thumbnails", photos.Count);

        // Mark as generating
        foreach (var p in photos)
            p.ThumbnailStatus = ThumbnailStatus.Generating;
        // Generating is committed before any file work so the claim is stored before the slow
        // per-photo work starts.
        await db.SaveChangesAsync(ct);

        var thumbnailDir = Path.Combine(_pathResolver.BasePath, ".thumbnails");

        foreach (var photo in photos)
        {
            try
            {
                var resolvedPath = _pathResolver.ToAbsolute(photo.LocalPath);
                if (string.IsNullOrEmpty(resolvedPath) || !File.Exists(resolvedPath))
                {
                    // File may be mid-write or the mount may be momentarily offline —
                    // defer for a few batches before giving up.
                    var miss = _missingFileDeferrals.GetValueOrDefault(photo.Id) + 1;
                    // With MissingFileDeferrals at 3, misses 1 and 2 send the photo back to None
                    // for a later batch, and the third consecutive miss marks it Failed.
                    if (miss < MissingFileDeferrals)
                    {
                        _missingFileDeferrals[photo.Id] = miss;
                        _logger.LogInformation("Photo {Id} local file missing at {Path}; deferring to next batch ({Miss}/{Max})",
                            photo.Id, photo.LocalPath, miss, MissingFileDeferrals);
                        photo.ThumbnailStatus = ThumbnailStatus.None;
                    }
                    else
                    {
                        _missingFileDeferrals.Remove(photo.Id);
                        _logger.LogWarning("Photo {Id} local file still missing at {Path} after {Max} batches; marking its thumbnail Failed",
                            photo.Id, photo.LocalPath, MissingFileDeferrals);
                        photo.ThumbnailStatus = ThumbnailStatus.Failed;
                    }
                    // Each photo is saved on its own so a later failure in the batch cannot roll
                    // back or hold up this photo's result.
                    await db.SaveChangesAsync(ct);
                    continue;
                }
                // A found file clears earlier misses, so a later disappearance starts counting
                // from zero again.
                _missingFileDeferrals.Remove(photo.Id);

                var thumbnailPath = Path.Combine(thumbnailDir, $"{photo.Id}.jpg");

                var fits = FitsReader.Read(resolvedPath);
                ThumbnailGenerator.Generate(fits, thumbnailPath);

                // Store the workspace-relative path — the API resolves on read.
                photo.ThumbnailPath = $".thumbnails/{photo.Id}.jpg";
                photo.ThumbnailStatus = ThumbnailStatus.Generated;
                await db.SaveChangesAsync(ct);

                _logger.LogDebug("Thumbnail generated for photo {Id}", photo.Id);

                // The notice is sent only after the Generated status is saved, so a client
                // fetching the thumbnail sees the finished row.
                await _hubContext.Clients.Group("all").SendAsync("ThumbnailReady",
                    new { photoId = photo.Id, thumbnailUrl = $"/api/photos/{photo.Id}/thumbnail" }, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate thumbnail for photo {Id}", photo.Id);
                // Any read, generate or save error marks only this photo Failed and the loop moves
                // on; if that save or the notice throws too, the rest of the batch is dropped and
                // stays Generating.
                photo.ThumbnailStatus = ThumbnailStatus.Failed;
                await db.SaveChangesAsync(ct);

                await _hubContext.Clients.Group("all").SendAsync("ThumbnailFailed",
                    new { photoId = photo.Id, error = ex.Message }, ct);
            }
        }
    }
}
