/*
 * Turns photo buckets and sessions into their response views. MapSession builds one summary per
 * bucket, and MapBucket builds the detailed bucket view, resolving its default dark and flat
 * buckets through MapBookmark and MapBookmarkFromBucket. Temperatures come from the photos when
 * every photo has an automatic reading. Otherwise the bucket's own stored value is used.
 */
using IxvoRia.Api.Controllers;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

// ==================== Session view mapping ====================
// Shared mappers for the SessionResponse / PhotoBucketResponse / CalibrationBookmark views.

public static class SessionViewMapper
{
    public static PhotoBucketResponse MapBucket(PhotoBucket b, Guid? sessionTelescopeId, Dictionary<Guid, PhotoBucket> bookmarkBuckets, IReadOnlyDictionary<Guid, ChannelInfo> channels, IStoragePathResolver pathResolver)
    {
        // The average is used only when the bucket has photos and none lacks a reading or is
        // marked manual. Math.Round rounds to even, so readings of -10 and -11 average to -10.5
        // and give -10.
        var bucketSummaryTemperature = b.Photos.Count > 0 && b.Photos.All(p => p.Temperature.HasValue && !p.IsTemperatureManual)
            ? (int)Math.Round(b.Photos.Average(p => p.Temperature!.Value))
            : b.Temperature;
        var bucketTemperatureManual = b.Photos.Count > 0 && b.Photos.All(p => p.Gain.HasValue && !p.IsGainManual);
        // Photos without a capture time are dropped, so the first and last entries give the
        // bucket's capture span; with no timed photos both ends are null.
        var timedPhotos = b.Photos.Where(p => p.CapturedAt.HasValue).OrderBy(p => p.CapturedAt).ToList();
        // Photos are listed by file name. The in-progress count groups Pending, Queued and
        // Downloading. A dark or flat bucket id missing from bookmarkBuckets maps to a null
        // bookmark.
        return new PhotoBucketResponse(
            b.Id,
            b.SessionId,
            b.PhotoType.ToString(),
            b.Filter,
            b.ExposureSeconds,
            bucketSummaryTemperature,
            b.Photos.Count > 0 && b.Photos.All(p => p.Temperature.HasValue && !p.IsTemperatureManual),
            b.Gain,
            bucketTemperatureManual,
            b.TargetPhotos,
            b.Photos.Count,
            b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
            b.Photos.Count(p => p.IsApproved),
            b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Pending || p.DownloadStatus == DownloadStatus.Queued || p.DownloadStatus == DownloadStatus.Downloading),
            b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Failed),
            b.Photos.OrderBy(p => p.FileName).Select(PhotosController.MapPhotoResponse).ToList(),
            MapBookmark(b.DefaultDarkBucketId, bookmarkBuckets, channels, pathResolver),
            MapBookmark(b.DefaultFlatBucketId, bookmarkBuckets, channels, pathResolver),
            timedPhotos.FirstOrDefault()?.CapturedAt,
            timedPhotos.LastOrDefault()?.CapturedAt,
            sessionTelescopeId,
            channels.ChannelFor(b),
            b.ChannelId);
    }

    /// <summary>
    /// b.Session must be loaded, since it is read without a null check; a missing Telescope falls
    /// back to "Unknown telescope".
    /// </summary>
    public static CalibrationBookmark? MapBookmarkFromBucket(
        PhotoBucket b,
        ChannelInfo channel,
        IStoragePathResolver pathResolver)
    {
        // Nullable capture times sort first, so photos without a time come before timed ones. The
        // last entry is therefore the latest capture, and the first timed entry is the earliest.
        var timedPhotos = b.Photos.OrderBy(p => p.CapturedAt).ToList();
        // Uses the same temperature rule as MapBucket and the session summary: it averages the
        // photos' readings only when all of them are automatic.
        var bookmarkTemperature = b.Photos.Count > 0 && b.Photos.All(p => p.Temperature.HasValue && !p.IsTemperatureManual)
            ? (int)Math.Round(b.Photos.Average(p => p.Temperature!.Value))
            : b.Temperature;
        // The sample photo is the first downloaded one with a generated thumbnail.
        var sample = timedPhotos.FirstOrDefault(p =>
            p.DownloadStatus == DownloadStatus.Downloaded && p.ThumbnailStatus == ThumbnailStatus.Generated);
        // sample?.Id is null when no photo is both downloaded and has a generated thumbnail.
        return new CalibrationBookmark(
            b.Id,
            b.PhotoType.ToString(),
            b.Filter,
            b.ExposureSeconds,
            bookmarkTemperature,
            b.Gain,
            b.Photos.Count,
            b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
            b.Session.Telescope?.Name ?? "Unknown telescope",
            timedPhotos.FirstOrDefault(p => p.CapturedAt.HasValue)?.CapturedAt,
            timedPhotos.LastOrDefault()?.CapturedAt,
            sample?.Id,
            MasterInfoMapper.Map(b, pathResolver),
            b.Session.TelescopeId,
            channel);
    }

    // Resolves a calibration bookmark from its photo-bucket id; a missing or unknown id
    // yields null.
    public static CalibrationBookmark? MapBookmark(Guid? bucketId, Dictionary<Guid, PhotoBucket> lookup, IReadOnlyDictionary<Guid, ChannelInfo> channels, IStoragePathResolver pathResolver)
    {
        // The HasValue check runs first, so a null id never reaches the dictionary lookup.
        if (!bucketId.HasValue || !lookup.TryGetValue(bucketId.Value, out var bucket))
        {
            return null;
        }
        return MapBookmarkFromBucket(bucket, channels.ChannelFor(bucket), pathResolver);
    }

    /// <summary>
    /// Photo totals are summed across every bucket. An omitted bias list becomes an empty list, so
    /// the response never carries a null list.
    /// </summary>
    public static SessionResponse MapSession(Session s, IReadOnlyDictionary<Guid, ChannelInfo> channels, CalibrationBookmark? biasBm = null, List<SessionBiasAssignmentDto>? biasAssignments = null)
    {
        // The flag after TelescopeControllerId is true when the session has no telescope. The last
        // flag is true once a reindex has been requested.
        return new SessionResponse(
                s.Id,
                s.SpaceObjectId,
                s.SpaceObject?.Name,
                s.TelescopeId,
                s.Telescope?.Name,
                s.TelescopeControllerId,
                !s.TelescopeId.HasValue,
                s.Status,
                s.StartedAt,
                s.CompletedAt,
                s.Notes,
                s.PhotoBuckets.SelectMany(b => b.Photos).Count(),
                s.PhotoBuckets.SelectMany(b => b.Photos).Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
                s.PhotoBuckets.SelectMany(b => b.Photos).Count(p => p.IsApproved),
                s.PhotoBuckets.Select(b => new PhotoBucketSummary(
                    b.Id,
                    b.PhotoType.ToString(),
                    b.Filter,
                    b.ExposureSeconds,
                    b.Photos.Count > 0 && b.Photos.All(p => p.Temperature.HasValue && !p.IsTemperatureManual) ? (int)Math.Round(b.Photos.Average(p => p.Temperature!.Value)) : b.Temperature,
                    b.Gain,
                    b.TargetPhotos,
                    b.Photos.Count,
                    b.Photos.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
                    b.Photos.Count(p => p.IsApproved),
                    channels.ChannelFor(b))).ToList(),
                biasBm,
                biasAssignments ?? new List<SessionBiasAssignmentDto>(),
                s.ReindexRequestedAt.HasValue);
    }
}
