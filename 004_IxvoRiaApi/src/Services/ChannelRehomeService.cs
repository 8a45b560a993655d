/*
 * Runs a background worker that, every five seconds, takes the oldest pending channel re-home
 * request for a telescope and raw filter and moves the matching Light and Flat photos into buckets
 * of the channel that filter now resolves to. It works one session at a time while holding that
 * session's lock: it finds or creates target buckets, saves, moves downloaded files, deletes
 * source buckets left empty after repointing their references, then deduplicates buckets. After
 * the move it deletes the request, runs project frame assessments on every matched photo, and
 * sends a SignalR event when any bucket changed.
 */
using System.Linq.Expressions;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.SignalR;

namespace IxvoRia.Api.Services;

/// <summary>Processes channel re-home requests: moves the photos of a raw filter into the buckets of
/// their new channel, relocates the already-downloaded files and repoints their DB rows.</summary>
public class ChannelRehomeService : BackgroundService
{
    /// <summary>
    /// Each tick handles at most one request, so a backlog of N requests needs at least N ticks.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<AppSettings> _settings;
    private readonly FileDownloadService _fileDownloader;
    private readonly SessionLockManager _sessionLocks;
    private readonly IChannelCatalog _channelCatalog;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly ILogger<ChannelRehomeService> _logger;
    /// <summary>
    /// Optional dependency: when it is null, the assessment step after each request is skipped.
    /// </summary>
    private readonly Projects.ProjectFrameAssessmentCoordinator? _projectAssessments;

    public ChannelRehomeService(
        IServiceScopeFactory scopeFactory,
        IOptions<AppSettings> settings,
        FileDownloadService fileDownloader,
        SessionLockManager sessionLocks,
        IChannelCatalog channelCatalog,
        IHubContext<IxvoRiaHub> hubContext,
        ILogger<ChannelRehomeService> logger,
        Projects.ProjectFrameAssessmentCoordinator? projectAssessments = null)
    {
        _scopeFactory = scopeFactory;
        _settings = settings;
        _fileDownloader = fileDownloader;
        _sessionLocks = sessionLocks;
        _channelCatalog = channelCatalog;
        _hubContext = hubContext;
        _logger = logger;
        _projectAssessments = projectAssessments;
    }

    /// <summary>
    /// WaitForNextTickAsync throws when stopping is requested, and that ends the loop. Any other
    /// exception from a tick is logged and the loop carries on to the next tick.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ChannelRehomeService started");
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Error in channel re-home tick");
            }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // A new scope is created on each tick, so each request gets a fresh DbContext and no
        // tracked entities carry over from earlier ticks.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var pending = await db.ChannelRehomeRequests
            .Select(r => new { r.Id, r.TelescopeId, r.FilterName, r.RequestedAt })
            .ToListAsync(ct);
        if (pending.Count == 0) return;

        // The oldest request is picked in memory. OrderBy is stable, so if two requests have the
        // same RequestedAt, the one loaded first wins.
        var req = pending.OrderBy(p => p.RequestedAt).First();
        var result = await RehomeAsync(db, req.TelescopeId, req.FilterName, ct);
        // The request is deleted only after RehomeAsync returns. If re-homing throws, the request
        // stays in the table and is tried again on a later tick.
        await db.ChannelRehomeRequests.Where(r => r.Id == req.Id).ExecuteDeleteAsync(ct);

        if (_projectAssessments is not null)
            await _projectAssessments.EvaluatePhotosAsync(result.PhotoIds, ct);

        if (result.Changed)
        {
            // The event carries an empty payload and only signals that bucket metadata changed.
            await _hubContext.Clients.Group("all").SendAsync("BucketMetadataChanged", new Api.DTOs.BucketMetadataChangedEvent(), ct);
        }
    }

    /// <summary>
    /// Changed is true when a photo moved bucket or deduplication merged buckets. PhotoIds holds
    /// every photo the query matched, including photos that did not move.
    /// </summary>
    private sealed record RehomeResult(bool Changed, IReadOnlyList<Guid> PhotoIds);

    private async Task<RehomeResult> RehomeAsync(IxvoRiaDbContext db, Guid telescopeId, string filterName, CancellationToken ct)
    {
        // An explicit mapping for the filter takes precedence over both the OSC default and the
        // placeholder channel.
        var explicitChannelId = await _channelCatalog.ResolveExplicitMappingAsync(telescopeId, filterName, ct);
        Guid? placeholderChannelId = null;
        var placeholderResolved = false;
        // Resolves the placeholder channel lazily, at most once per request, and only when a
        // non-OSC photo needs it. The flag caches the answer even when it is null, so the catalog
        // is not asked again.
        async Task<Guid?> Placeholder()
        {
            if (!placeholderResolved)
            {
                placeholderChannelId = await _channelCatalog.ResolveOrCreateChannelIdAsync(telescopeId, filterName, PhotoType.Light, ct);
                placeholderResolved = true;
            }
            return placeholderChannelId;
        }

        // Photos with a manual channel override are excluded, as are photos in externally managed
        // buckets. Only Light and Flat buckets of this telescope's sessions are considered.
        var photos = await db.Photos
            .Where(p => p.RawFilter == filterName
                && p.ManualChannelId == null
                && p.PhotoBucket != null
                && p.PhotoBucket.IsExternallyManaged == false
                && p.PhotoBucket.Session.TelescopeId == telescopeId
                && (p.PhotoBucket.PhotoType == PhotoType.Light || p.PhotoBucket.PhotoType == PhotoType.Flat))
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session)
            .ToListAsync(ct);

        var affected = new List<(Photo Photo, Guid? NewChannelId)>();
        foreach (var p in photos)
        {
            var bucket = p.PhotoBucket!;
            // Example: with no explicit mapping, a photo in an OSC bucket goes to OscChannelId and
            // a photo in a mono bucket goes to the placeholder. A photo whose bucket already has
            // that channel is left alone.
            var newChannelId = explicitChannelId ?? (bucket.IsOsc ? _channelCatalog.OscChannelId : await Placeholder());
            if (bucket.ChannelId != newChannelId)
            {
                affected.Add((p, newChannelId));
            }
        }

        var affectedPhotoIds = photos.Select(x => x.Id).ToArray();
        if (affected.Count == 0)
        {
            return new RehomeResult(false, affectedPhotoIds);
        }

        var tolerance = _settings.Value.TemperatureToleranceCelsius;
        var changed = false;

        // Photos are grouped by session so that each session's lock is held only while that
        // session is processed. The lock is released at the end of each iteration.
        foreach (var group in affected.GroupBy(w => w.Photo.PhotoBucket!.SessionId))
        {
            var sessionId = group.Key;
            var sourceBucketIds = group.Select(w => w.Photo.PhotoBucket!.Id).Distinct().ToHashSet();
            var targetChannelIds = group.Select(w => w.NewChannelId).Distinct().ToList();

            using var _ = await _sessionLocks.AcquireAsync(sessionId, ct);

            foreach (var (photo, channelId) in group)
            {
                var src = photo.PhotoBucket!;
                var newBucket = await FindOrCreateTargetAsync(db, src, channelId, photo, tolerance, ct);
                if (newBucket.Id != src.Id)
                {
                    photo.PhotoBucketId = newBucket.Id;
                    photo.PhotoBucket = newBucket;
                    changed = true;
                }
            }
            // The photo moves are saved before the database queries that follow. Without this,
            // DeleteEmptiedAsync would not see the source buckets as empty.
            await db.SaveChangesAsync(ct);

            // Relocation covers every downloaded photo in the session, not only the photos that
            // just moved.
            await RelocateAsync(db, sessionId, ct);
            await DeleteEmptiedAsync(db, sessionId, sourceBucketIds, targetChannelIds, ct);
            if (await BucketDeduplicator.DedupAsync(db, sessionId, ct)) changed = true;
        }

        _logger.LogInformation("Re-homed raw filter '{Filter}' on telescope {Telescope} → {Target}",
            filterName, telescopeId, explicitChannelId is not null ? $"channel {explicitChannelId}" : "OSC default / unmapped placeholder");
        return new RehomeResult(changed, affectedPhotoIds);
    }

    /// <summary>
    /// Builds the bucket key from the source bucket and the photo. Lights with a temperature go to
    /// the sibling bucket whose temperature band fits within the tolerance. Flats match on channel
    /// and gain and ignore exposure. Other photos need an exact match on exposure, temperature and
    /// gain. A matched bucket has its time range widened to include the photo.
    /// </summary>
    private async Task<PhotoBucket> FindOrCreateTargetAsync(
        IxvoRiaDbContext db, PhotoBucket src, Guid? targetChannelId, Photo photo, int tolerance, CancellationToken ct)
    {
        var photoType = src.PhotoType;
        var exposure = src.ExposureSeconds;
        // The photo's own gain is preferred, and the source bucket's gain is the fallback.
        var gain = photo.Gain ?? src.Gain;
        // Flat buckets never carry a temperature.
        var bucketTemp = photoType != PhotoType.Flat ? photo.Temperature : null;

        if (bucketTemp is not null && photoType == PhotoType.Light)
        {
            var siblings = await db.PhotoBuckets
                .Where(b => b.SessionId == src.SessionId
                            && b.PhotoType == photoType
                            && b.ChannelId == targetChannelId
                            && b.ExposureSeconds == exposure
                            && b.Gain == gain
                            && b.Temperature != null)
                .Include(b => b.Photos)
                .ToListAsync(ct);

            var selected = TemperatureBucketing.SelectBand(siblings, bucketTemp.Value, tolerance);
            // Example: if the selected bucket spans 22:00 to 23:00 and the photo was captured at
            // 21:30, StartedAt becomes 21:30 and EndedAt stays 23:00.
            if (selected is not null) { if (selected.StartedAt is null || photo.CapturedAt < selected.StartedAt) selected.StartedAt = photo.CapturedAt; if (selected.EndedAt is null || photo.CapturedAt > selected.EndedAt) selected.EndedAt = photo.CapturedAt; return selected; }
        }
        else if (photoType == PhotoType.Flat)
        {
            var existing = await db.PhotoBuckets
                .FirstOrDefaultAsync(b => b.SessionId == src.SessionId
                                          && b.PhotoType == photoType
                                          && b.ChannelId == targetChannelId
                                          && b.Temperature == bucketTemp
                                          && b.Gain == gain, ct);
            if (existing is not null) { if (existing.StartedAt is null || photo.CapturedAt < existing.StartedAt) existing.StartedAt = photo.CapturedAt; if (existing.EndedAt is null || photo.CapturedAt > existing.EndedAt) existing.EndedAt = photo.CapturedAt; return existing; }
        }
        else
        {
            var existing = await db.PhotoBuckets.FirstOrDefaultAsync(b =>
                b.SessionId == src.SessionId && b.PhotoType == photoType && b.ChannelId == targetChannelId
                && b.ExposureSeconds == exposure && b.Temperature == bucketTemp && b.Gain == gain, ct);
            if (existing is not null) { if (existing.StartedAt is null || photo.CapturedAt < existing.StartedAt) existing.StartedAt = photo.CapturedAt; if (existing.EndedAt is null || photo.CapturedAt > existing.EndedAt) existing.EndedAt = photo.CapturedAt; return existing; }
        }

        var created = new PhotoBucket
        {
            SessionId = src.SessionId,
            PhotoType = photoType,
            ChannelId = targetChannelId,
            Filter = photo.RawFilter ?? src.Filter,
            ExposureSeconds = exposure,
            Temperature = bucketTemp,
            Gain = gain,
            IsOsc = src.IsOsc,
            StartedAt = photo.CapturedAt,
            EndedAt = photo.CapturedAt,
        };
        db.PhotoBuckets.Add(created);
        // The new bucket is saved at once so that the next photo in the same group finds it and
        // does not create a duplicate.
        await db.SaveChangesAsync(ct);
        return created;
    }

    /// <summary>
    /// A failed file move is logged and skipped so that the other photos still move. The final save
    /// persists whatever RelocatePhotoFile changed on the tracked photos.
    /// </summary>
    private async Task RelocateAsync(IxvoRiaDbContext db, Guid sessionId, CancellationToken ct)
    {
        var photos = await db.Photos
            .Where(p => p.PhotoBucket != null && p.PhotoBucket.SessionId == sessionId
                && p.LocalPath != null && p.DownloadStatus == DownloadStatus.Downloaded)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.TelescopeController)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.SpaceObject)
            .ToListAsync(ct);

        int relocated = 0;
        foreach (var photo in photos)
        {
            try
            {
                if (_fileDownloader.RelocatePhotoFile(photo)) relocated++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Re-home relocate failed for photo {Id}", photo.Id);
            }
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Deletes source buckets that have no photos left. Before each one is removed, its references
    /// are repointed to a non-empty bucket in the same session that has one of the target channels
    /// and the same photo type.
    /// </summary>
    private async Task DeleteEmptiedAsync(IxvoRiaDbContext db, Guid sessionId, HashSet<Guid> sourceBucketIds, List<Guid?> targetChannelIds, CancellationToken ct)
    {
        var empties = await db.PhotoBuckets
            .Where(b => sourceBucketIds.Contains(b.Id) && !b.Photos.Any())
            .ToListAsync(ct);
        if (empties.Count == 0) return;

        var survivors = await db.PhotoBuckets
            .Where(b => b.SessionId == sessionId
                && targetChannelIds.Contains(b.ChannelId)
                && b.Photos.Any())
            .ToListAsync(ct);

        bool any = false;
        foreach (var bucket in empties)
        {
            // The closest temperature wins, and Id breaks ties. Example: for an empty bucket at
            // -10, survivors at -8 and -15 have distances 2 and 5, so the bucket at -8 is chosen.
            var mergeTarget = survivors
                .Where(b => b.Id != bucket.Id && b.PhotoType == bucket.PhotoType)
                .OrderBy(b => Math.Abs((b.Temperature ?? int.MaxValue) - (bucket.Temperature ?? 0)))
                .ThenBy(b => b.Id)
                .FirstOrDefault();
            // If no survivor qualifies, the bucket is removed without any references being
            // repointed.
            if (mergeTarget is not null)
                await BucketReferenceRepointer.RepointAsync(db, bucket.Id, mergeTarget.Id, ct);
            db.PhotoBuckets.Remove(bucket);
            any = true;
        }
        // All removals are written in a single save, and only when something was removed.
        if (any) await db.SaveChangesAsync(ct);
    }
}
