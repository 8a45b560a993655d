using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Derives the MasterInfo DTO from the raw PhotoBucket columns. Returns null
/// when the master isn't actually on disk (cleared from disk + DB column lost
/// sync, etc.) so the UI doesn't show "Master Calibrated" when there's no file.
///
/// isMasterStale is computed here (from the bucket's Photos + Session column)
/// rather than denormalized onto the bucket row, so any mutation to photo
/// approval/download state can't desync the flag — the next read recomputes.
/// </summary>
public static class MasterInfoMapper
{
    public static MasterInfo? Map(PhotoBucket bucket, IStoragePathResolver pathResolver)
    {
        // This loads and filters the full photo collection, so callers holding a count should use
        // the overload below.
        var approvedDownloadedCount = bucket.Photos.Count(p =>
            p.IsApproved && p.DownloadStatus == DownloadStatus.Downloaded);
        return Map(bucket, approvedDownloadedCount, pathResolver);
    }

    /// <param name="approvedDownloadedCount">
    /// Count of (IsApproved && DownloadStatus == Downloaded) photos in the
    /// bucket — exactly the set MasterFrameService.BuildAsync stacks. Passed
    /// in rather than computed here so the caller can use a cheap DB CountAsync
    /// on the list endpoint instead of materializing the photo list per bucket.
    /// </param>
    public static MasterInfo? Map(PhotoBucket bucket, int approvedDownloadedCount, IStoragePathResolver pathResolver)
    {
        // Both columns must be set; a path without a recorded count is reported as no master.
        if (string.IsNullOrEmpty(bucket.MasterPath) || !bucket.MasterPhotoCount.HasValue)
        {
            return null;
        }
        var abs = pathResolver.ToAbsolute(bucket.MasterPath);
        // A relative path that does not resolve is treated the same as a missing file.
        if (abs is null || !File.Exists(abs))
        {
            return null;
        }
        // Any count difference marks the master stale, including more photos approved than were
        // stacked.
        var isStale = bucket.MasterPhotoCount.Value != approvedDownloadedCount;

        // Flat-only second signal: if the tree's preferred bias has moved off
        // whatever the master was subtracted with at build time, the
        // subtraction is stale even when photo count is unchanged.
        // bucket.Session — never bucket.Scene.Galaxy.Project.Session, which
        // would bypass the session query filter and miss stacks reached via
        // soft-deleted intermediate rows.
        if (!isStale && bucket.PhotoType == PhotoType.Flat)
        {
            // A missing Session yields null here, so a flat master built against any bias is then
            // reported stale.
            var preferredBias = bucket.Session?.DefaultBiasBucketId;
            // Nullable comparison: a master built without bias while the session now prefers one,
            // or the reverse, counts as stale too.
            if (bucket.MasterBiasBucketId != preferredBias)
            {
                isStale = true;
            }
        }

        return new MasterInfo(
            PhotoCount: bucket.MasterPhotoCount.Value,
            IsBiasCalibrated: bucket.IsMasterBiasCalibrated,
            BiasBucketId: bucket.MasterBiasBucketId,
            IsStale: isStale
        );
    }
}
