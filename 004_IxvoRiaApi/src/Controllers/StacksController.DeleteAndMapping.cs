/*
 * Deletes a stack and maps stack entities to list, detail and bucket DTOs. Delete loads the stack
 * with its result and processed photos, removes each processed photo's files from disk, cleans the
 * stack's work directory through SirilProcessingService, and then removes the row and saves. The
 * mappers share _pathResolver to turn stored relative paths into absolute ones. MapDetail builds a
 * BucketRef for every light, flat, dark and bias bucket through MapBucket, using precomputed
 * per-bucket stats and channel info.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class StacksController : ControllerBase
{
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // The related collections are included so they are loaded and tracked together with the
        // stack when it is removed below.
        var stack = await _db.Stacks
            .Include(s => s.ResultPhotos).ThenInclude(p => p.Metadata)
            .Include(s => s.ResultPhotos).ThenInclude(p => p.Shares)
            .Include(s => s.ProcessedPhotos)
            .FirstOrDefaultAsync(s => s.Id == id);
        // An unknown id returns 404 before any file or folder is touched.
        if (stack is null) return NotFound();

        foreach (var pp in stack.ProcessedPhotos)
        {
            // Each processed photo can have up to four stored files; a path that ToAbsolute
            // resolves to null, or a file already gone, is skipped.
            foreach (var rel in new[] { pp.FitsPath, pp.FullResPngPath, pp.HdPngPath, pp.ThumbnailPath })
            {
                var abs = _pathResolver.ToAbsolute(rel);
                if (abs is not null && System.IO.File.Exists(abs))
                    System.IO.File.Delete(abs);
            }
        }

        DeleteStackFolder(id);

        _db.Stacks.Remove(stack);
        await _db.SaveChangesAsync();
        return NoContent();
    }

    private void DeleteStackFolder(Guid stackId)
    {
        // The folder itself is kept (keepResults: true); only its work contents are cleaned up.
        SirilProcessingService.CleanUpStackWorkDir(_pathResolver.BasePath, stackId,
            _logger, keepResults: true);
    }

    /// <summary>
    /// Three warning flags: any light entry without a dark bucket, bias missing when there are no
    /// assignments or any assignment lacks a bucket, and any light entry without a flat bucket. The
    /// telescope name comes from the first light entry's session, or null if any link is missing.
    /// </summary>
    private static StackListItem MapListItem(Stack s) => new(
        s.Id,
        s.Name,
        s.CreatedAt,
        s.LightEntries.Count,
        s.LightEntries.Any(e => e.DarkBucketId == null),
        s.BiasAssignments.Count == 0 || s.BiasAssignments.Any(a => a.BiasBucketId == null),
        s.LightEntries.Any(e => e.FlatBucketId == null),
        s.LightEntries.FirstOrDefault()?.LightBucket?.Session?.Telescope?.Name,
        s.ProcessingStatus);

    /// <summary>
    /// Bias assignments are listed in session start order.
    /// </summary>
    private StackDetail MapDetail(
        Stack s,
        Dictionary<Guid, BucketPhotoStats> stats,
        IReadOnlyDictionary<Guid, ChannelInfo> channels,
        List<StackContributorDto>? contributors = null)
    {
        var resultAbs = _pathResolver.ToAbsolute(s.ResultPath);
        // Result availability is true only when ResultPath resolves to a non-empty path and the
        // file exists on disk.
        return new StackDetail(
        s.Id,
        s.Name,
        s.CreatedAt,
        s.LightEntries.Select(e => new StackLightEntryDetail(
            e.Id,
            MapBucket(e.LightBucket, stats, channels),
            e.FlatBucket is not null ? MapBucket(e.FlatBucket, stats, channels) : null,
            e.DarkBucket is not null ? MapBucket(e.DarkBucket, stats, channels) : null,
            e.AutoAcceptNewPhotos,
            e.EntryPhotos.Count(p => p.IsApproved),
            e.EntryPhotos.Count(p => !p.IsApproved),
            e.IsIncluded)).ToList(),
        s.BiasAssignments
            .OrderBy(a => a.Session.StartedAt)
            .Select(a => new BiasAssignmentDetail(
                a.SessionId,
                a.Session.SpaceObject?.Name ?? "Calibration",
                a.Session.Telescope?.Name ?? "Unknown",
                a.Session.StartedAt,
                a.BiasBucket is not null ? MapBucket(a.BiasBucket, stats, channels) : null))
            .ToList(),
        s.ProcessingStatus,
        s.ProcessingStartedAt,
        s.ProcessingCompletedAt,
        s.ProcessingError,
        s.ProcessingStage,
        s.RegistrationWarning,
        !string.IsNullOrEmpty(resultAbs) && System.IO.File.Exists(resultAbs),
        // Per-filter stats are only computed once the stack has completed.
        s.ProcessingStatus == "Completed"
            ? SirilProcessingService.ComputeFilterStats(
                SirilProcessingService.LoadProcessingLog(s.Id, s.ProcessingLog, _pathResolver.BasePath),
                s.LightEntries)
            : null,
        s.EdgeCropping,
        s.CollaborationProjectId,
        contributors);
    }

    private BucketRef MapBucket(
        PhotoBucket b,
        Dictionary<Guid, BucketPhotoStats> stats,
        IReadOnlyDictionary<Guid, ChannelInfo> channels)
    {
        // A bucket missing from stats leaves stat null, so every count becomes 0. For example, a
        // bucket with Temperature -10 and no stats entry maps with temp -10 and 0 photos.
        stats.TryGetValue(b.Id, out var stat);
        // Fall back to the bucket's own recorded temperature when the stats
        // carry no effective value.
        var temp = stat?.EffectiveTemp ?? b.Temperature;
        var downloaded = stat?.ApprovedDownloadedPhotos ?? 0;
        var info = IxvoRia.Api.Services.ChannelLookupExtensions.ChannelFor(channels, b);
        return new BucketRef(
            b.Id,
            b.SessionId,
            b.PhotoType.ToString(),
            b.Filter,
            b.ExposureSeconds,
            temp,
            b.Gain,
            stat?.TotalPhotos ?? 0,
            stat?.DownloadedPhotos ?? 0,
            b.Session.SpaceObject?.Name,
            b.Session.StartedAt.ToString("yyyy-MM-dd"),
            b.Session.Telescope?.Name ?? "Unknown telescope",
            b.StartedAt,
            b.EndedAt,
            stat?.FirstPhotoId,
            IxvoRia.Api.Services.MasterInfoMapper.Map(b, downloaded, _pathResolver),
            b.Session.TelescopeId,
            b.ChannelId,
            info);
    }

    // Picks the bias bucket for a session: the row whose gain matches the
    // requested gain, else a row recorded without a gain, else legacyDefault.
    // Rows are read dynamically by member name (SessionId, Gain, BiasBucketId).
    private static Guid? ResolveSessionBias<T>(
        Guid sessionId, int? gain,
        IEnumerable<T> rows, Guid? legacyDefault)
        where T : class
    {
        // Rows are bound at runtime, so a row type lacking SessionId, Gain or BiasBucketId fails
        // only when this runs.
        var matching = rows
            .Cast<dynamic>()
            .Where(r => (Guid)r.SessionId == sessionId)
            .ToList();

        // When the requested gain is null, this clause already matches a gainless row. For
        // example, rows with gain 100 and no gain, asked for gain 120, fall through to the
        // gainless row.
        var gainMatched = matching.FirstOrDefault(r => (int?)r.Gain == gain);
        if (gainMatched != null) return (Guid?)gainMatched.BiasBucketId;

        var gainless = matching.FirstOrDefault(r => !((int?)r.Gain).HasValue);
        if (gainless != null) return (Guid?)gainless.BiasBucketId;

        // With no rows for the session, or none matching, the legacy default is returned even when
        // it is null.
        return legacyDefault;
    }

    private partial record BucketPhotoStats(
        Guid BucketId,
        int TotalPhotos,
        int DownloadedPhotos,
        int ApprovedDownloadedPhotos,
        int? EffectiveTemp,
        Guid? FirstPhotoId);
}
