/*
 * Serves calibration frames (Dark, Flat and Bias buckets) in two ways. The read path loads every
 * session holding any calibration bucket, splits its buckets by frame type and maps each session
 * and bucket into response records. It attaches the session's default Bias bucket as a bookmark
 * when that bucket is among the loaded ones. The write path marks one calibration type's Pending
 * or Failed photos in a session as Queued, saves them, and then passes their IDs to the download
 * service. CalibrationTypes both filters the query and limits which photoType values are accepted.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Handles Dark/Flat/Bias photo types and exposes a queue-download endpoint so the UI
/// can fetch calibration frames without navigating to each session individually.
/// </summary>
[ApiController]
[Route("api/calibration")]
public class CalibrationController(
    IxvoRiaDbContext db,
    IFileDownloadService downloadService,
    IStoragePathResolver pathResolver) : ControllerBase
{
    /// <summary>
    /// Shared by the GetAll filter and the QueueDownload check, so both agree on which photo types
    /// count as calibration.
    /// </summary>
    private static readonly PhotoType[] CalibrationTypes =
        [PhotoType.Dark, PhotoType.Flat, PhotoType.Bias];

    /// <summary>Lists the sessions holding calibration frames, once per frame type with that type's buckets.</summary>
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Each session loads all of its buckets and photos, not just the calibration ones. ListOf
        // filters by type later, so a session with darks and flats appears in both lists, newest
        // first.
        var sessions = await db.Sessions
            .Include(s => s.Telescope)
            .Include(s => s.SpaceObject)
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .Where(s => s.PhotoBuckets.Any(b => CalibrationTypes.Contains(b.PhotoType)))
            .OrderByDescending(s => s.StartedAt)
            .ToListAsync();
        // Channel info is loaded once here and then looked up for each bucket, rather than queried
        // per bucket.
        var channels = await db.LoadChannelInfoMapAsync();
        // Bucket lookup by Id covers only buckets of the loaded sessions, so a default Bias bucket
        // outside them yields no bookmark.
        var buckets = sessions.SelectMany(s => s.PhotoBuckets).ToDictionary(b => b.Id);
        ChannelInfo Channel(PhotoBucket b) => channels.ChannelFor(b)!;
        List<CalibrationSessionResponse> ListOf(PhotoType type) => sessions
            .Select(s => (Session: s, Buckets: s.PhotoBuckets.Where(b => b.PhotoType == type).ToList()))
            .Where(x => x.Buckets.Count > 0)
            .Select(x => MapSession(x.Session, x.Buckets,
                x.Session.DefaultBiasBucketId is Guid id && buckets.TryGetValue(id, out var bias) ? MapBookmark(bias, Channel(bias)) : null,
                Channel))
            .ToList();
        return Ok(new CalibrationResponse(ListOf(PhotoType.Dark), ListOf(PhotoType.Flat), ListOf(PhotoType.Bias)));
    }

    /// <summary>Queues all Pending/Failed photos in a session's calibration buckets for download.</summary>
    [HttpPost("sessions/{sessionId:guid}/queue-download")]
    public async Task<IActionResult> QueueDownload(Guid sessionId, [FromQuery] string photoType)
    {
        // Parsing ignores case, so "dark" is accepted; any parsed type outside CalibrationTypes is
        // still rejected.
        if (!Enum.TryParse<PhotoType>(photoType, ignoreCase: true, out var type) ||
            !CalibrationTypes.Contains(type))
            return BadRequest(new { message = "Invalid or non-calibration photo type" });

        var buckets = await db.PhotoBuckets
            .Include(b => b.Photos)
            .Where(b => b.SessionId == sessionId && b.PhotoType == type)
            .ToListAsync();

        // NotFound only when the session has no bucket of this type; buckets with nothing pending
        // return Ok with queued 0.
        if (buckets.Count == 0) return NotFound();

        var photos = buckets.SelectMany(b => b.Photos)
            .Where(p => p.DownloadStatus is DownloadStatus.Pending or DownloadStatus.Failed)
            .ToList();

        foreach (var p in photos)
        {
            p.DownloadStatus = DownloadStatus.Queued;
            p.ErrorMessage = null;
        }
        // Saving before enqueueing means the stored status already reads Queued, with the old
        // error cleared, when the IDs reach the download service.
        await db.SaveChangesAsync();

        foreach (var p in photos)
            downloadService.Enqueue(p.Id);

        return Ok(new { queued = photos.Count });
    }

    /// <summary>
    /// Totals cover only the buckets passed in, which are those of one frame type, not the whole
    /// session.
    /// </summary>
    private CalibrationSessionResponse MapSession(Session session,
        List<PhotoBucket> buckets, CalibrationBookmark? biasBookmark,
        Func<PhotoBucket, ChannelInfo> getChannel) =>
        new(
            Id:                   session.Id,
            TelescopeName:        session.Telescope?.Name ?? "Unknown telescope",
            SpaceObjectName:      session.SpaceObject?.Name,
            Status:               session.Status,
            StartedAt:            session.StartedAt,
            CompletedAt:          session.CompletedAt,
            TotalPhotos:          buckets.Sum(b => b.Photos.Count),
            DownloadedPhotos:     buckets.Sum(b => b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded)),
            DefaultBiasBucket:    biasBookmark,
            Buckets:              buckets.Select(b => MapBucket(b, getChannel(b))).ToList(),
            TelescopeId:          session.TelescopeId);

    private CalibrationBucketResponse MapBucket(PhotoBucket b, ChannelInfo channel)
    {
        // Averages photo temperatures only when every photo has a non-manual reading. For example,
        // -9 and -10 average -9.5, and Math.Round's round-half-to-even gives -10. Otherwise,
        // including when there are no photos, the bucket's stored temperature is used.
        int? computedTemp = b.Photos.Count > 0 && b.Photos.All(p => p.Temperature.HasValue && !p.IsTemperatureManual)
            ? (int)Math.Round(b.Photos.Average(p => (double)p.Temperature!.Value))
            : b.Temperature;

        // Same test as the average above, so IsTemperatureLocked is true exactly when the
        // temperature was computed from photos.
        bool computedTemperatureUniform = b.Photos.Count > 0 && b.Photos.All(p => p.Temperature.HasValue && !p.IsTemperatureManual);

        // Only sets the lock flag; the reported Gain stays the bucket's own value and is not
        // averaged from photos.
        bool computedGainUniform = b.Photos.Count > 0 && b.Photos.All(p => p.Gain.HasValue && !p.IsGainManual);

        return new CalibrationBucketResponse(
            Id:                     b.Id,
            Filter:                 b.Filter,
            ExposureSeconds:        b.ExposureSeconds,
            Temperature:            computedTemp,
            IsTemperatureLocked:    computedTemperatureUniform,
            Gain:                   b.Gain,
            IsGainLocked:           computedGainUniform,
            TotalPhotos:            b.Photos.Count,
            DownloadedPhotos:       b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
            PendingPhotos:          b.Photos.Count(p => p.DownloadStatus is DownloadStatus.Pending or DownloadStatus.Queued or DownloadStatus.Downloading),
            FailedPhotos:           b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Failed),
            ApprovedPhotos:         b.Photos.Count(p => p.IsApproved),
            RejectedPhotos:         b.Photos.Count(p => !p.IsApproved),
            Master:                 MasterInfoMapper.Map(b, pathResolver),
            Channel:                channel);
    }

    /// <summary>
    /// b.Session and its Telescope are reachable because GetAll passes buckets taken from sessions
    /// loaded with Telescope included.
    /// </summary>
    private CalibrationBookmark MapBookmark(PhotoBucket b, ChannelInfo channel)
    {
        // The Bias-bookmark tile shows the same thumbnail grid as the main tiles. Pick the first photo
        // whose thumbnail is ready — null when nothing is generated yet, in which case the UI falls
        // back to its placeholder rather than crashing on a missing reference.
        var firstThumbnailedPhoto = b.Photos
            .Where(p => p.ThumbnailStatus == ThumbnailStatus.Generated)
            .OrderBy(p => p.CapturedAt)
            .FirstOrDefault();

        // Temperature here is the bucket's stored value, unlike MapBucket, which may replace it
        // with the photo average.
        return new CalibrationBookmark(
            Id:                    b.Id,
            PhotoType:             b.PhotoType.ToString(),
            Filter:                b.Filter,
            ExposureSeconds:       b.ExposureSeconds,
            Temperature:           b.Temperature,
            Gain:                  b.Gain,
            TotalPhotos:           b.Photos.Count,
            DownloadedPhotos:      b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
            TelescopeName:         b.Session.Telescope?.Name ?? "Unknown telescope",
            FirstCapturedAt:       b.StartedAt,
            LastCapturedAt:        b.EndedAt,
            FirstPhotoId:          firstThumbnailedPhoto?.Id,
            Master:                 MasterInfoMapper.Map(b, pathResolver),
            TelescopeId:           b.Session.TelescopeId,
            Channel:               channel);
    }
}
